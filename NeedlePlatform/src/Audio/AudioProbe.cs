/*
 * Builds a plain-text report of the audio state. It lists the outputs, marking the default with an
 * asterisk and its volume and mute state. It then lists each app session from the mixer with its
 * volume, mute, activity, routed output and peak, and ends with the master peak. The invariant
 * culture keeps the number formats the same on any machine locale.
 */
namespace Needle.Platform.Audio;

/// <summary>A text report of the audio subsystem.</summary>
public static class AudioProbe {
    public static string Describe() {
        var text = new System.Text.StringBuilder();
        var culture = System.Globalization.CultureInfo.InvariantCulture;

        // The using block disposes the outputs wrapper before the mixer is created, so the two are
        // never alive together.
        using (var coreAudio = new CoreAudioOutputs()) {
            text.AppendLine(culture, $"Outputs ({coreAudio.Outputs.Count}):");

            foreach (var output in coreAudio.Outputs) {
                var isDefault = output.Id == coreAudio.DefaultId;
                text.Append(isDefault ? "  * " : "    ").Append(culture, $"{output.Name} [{output.Kind}]");
                if (isDefault) {
                    // Volume is scaled by 100 and rounded with no decimals, so 0.456 prints as
                    // 46%.
                    text.Append(culture, $" volume {coreAudio.Volume * 100:0}%{(coreAudio.Muted ? " muted" : "")}");
                }

                text.AppendLine(culture, $"  {output.Id}");
            }

            if (coreAudio.DefaultId is null) {
                text.AppendLine("  (no default output)");
            }
        }

        using var mixer = new CoreAudioMixer();
        // The result of the wait is not checked, so after five seconds the report is built from
        // whatever the mixer holds by then.
        mixer.WaitReady(TimeSpan.FromSeconds(5));
        text.AppendLine(culture, $"Apps ({mixer.Apps.Count}), per-app output {(mixer.PerAppOutputSupported ? "supported" : "not supported")}:");

        var peaks = mixer.ReadPeaks();
        foreach (var app in mixer.Apps) {
            text.Append(culture, $"    {app.Name}: volume {app.Volume * 100:0}%{(app.Muted ? " muted" : "")}, {(app.Active ? "active" : "inactive")}");
            // GetValueOrDefault keeps an app with no entry in the peak readings from throwing.
            text.Append(culture, $", output {app.OutputId ?? "default"}, peak {peaks.GetValueOrDefault(app.Key):0.00}");
            text.AppendLine(culture, $"  [{app.Key}]{(app.IconPath is not null ? "" : " (no icon)")}");
        }

        text.AppendLine(culture, $"Master peak {mixer.ReadMasterPeak():0.00}");
        return text.ToString();
    }
}
