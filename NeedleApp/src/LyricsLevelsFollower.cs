using Needle.Live;
using Needle.Rendering.Lyrics;

namespace Needle.App;

/// The heard levels as the lyrics' waveform follows them: each band rises fast and falls
/// slowly, a new beat kicks, and the share heard fades in with sound and out in silence.
sealed class LyricsLevelsFollower
	{
	private LyricsLevels now = LyricsLevels.Silence;
	private int beats = -1;

	public LyricsLevels Follow(LiveLevels heard, double dt)
		{
		float Ease(float from, float to, double tau) =>
			from + (to - from) * (float)(1 - Math.Exp(-dt / tau));
		float Band(float from, float to) => Ease(from, to, to > from ? 0.03 : 0.25);

		var kick = beats >= 0 && heard.Beats != beats
			? Math.Max(now.Kick, heard.BeatStrength)
			: Ease(now.Kick, 0, 0.15);
		beats = heard.Beats;
		var sound = heard.Bass + heard.Mid + heard.Treble > 0.01f ? 1f : 0f;
		now = new LyricsLevels(Band(now.Bass, heard.Bass), Band(now.Mid, heard.Mid),
			Band(now.Treble, heard.Treble), kick, Ease(now.Heard, sound, 0.5));
		return now;
		}
	}
