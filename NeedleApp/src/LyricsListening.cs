using System.Diagnostics;
using System.Threading;
using Needle.Glow;
using Needle.Lyrics;
using Needle.Rendering.Lyrics;

namespace Needle.App;

/// What the words of lyrics this body would hear bring down
/// (LyricsLevelsFollower).
sealed class LyricsListening
	{
	private Func<Live.LiveLevels>? heard;
	private static int made;
	private readonly string key;
	private readonly LyricsLevelsFollower follower;
	private readonly System.Threading.Lock gate;
	private long last;
	private bool wanting;
	private bool shown;

	public LyricsListening(string who, Func<Live.LiveLevels>? heard)
		{
		this.heard = heard;
		// The shared counter makes each key unique, so two listeners named alike keep separate
		// BeatSignal requests.
		key = $"{who} #{Interlocked.Increment(ref made)}";
		follower = new();
		gate = new();
		}

	/// What has been heard laid into the scene if it is the kind being
	/// heard.
	public LyricsScene With(LyricsScene scene, bool playing)
		{
		var showing = scene.Style is LyricsStyle.Waveform && scene.Status is LyricsStatus.Synced;
		using (gate.EnterScope())
			{
			// Listened to only while found level lyrics are playing and
			// the overlay is shown.
			Want(showing && playing && heard is not null && shown);
			if (!showing || heard is null) return scene;

			// The time since the last measurement; none while paused, so
			// the silence at the first measurement after is not followed.
			var now = Stopwatch.GetTimestamp();
			// Zero on the first frame or while paused, so the follower does not treat the gap as
			// elapsed time.
			var dt = last == 0 || !playing ? 0
				: (double)(now - last) / Stopwatch.Frequency;
			var levels = follower.Follow(heard(), dt);
			// Updated on paused frames too, so the first playing frame measures from the last
			// paused one, not across the pause.
			last = now;
			return scene with { Levels = levels };
			}
		}

	/// Whether the overlay is up.
	public void Shown(bool on)
		{
		using (gate.EnterScope())
			{
			shown = on;
			// Hiding stops listening at once instead of waiting for the next frame.
			if (!on) Want(false);
			}
		}

	private void Want(bool on)
		{
		// Only changes are passed on, so BeatSignal sees each switch once and not every frame.
		if (on == wanting) return;
		wanting = on;
		BeatSignal.Want(key, on);
		}
	}
