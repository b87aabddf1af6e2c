using System.Text.Json;
using System.Text.Json.Serialization;

namespace Needle.Settings;

/// <summary>Every user-facing toggle. shape.toml [needle] section.</summary>
public sealed record NeedleSettings {
  /// <summary>
  /// Properties without an initializer start at the type default (false, 0, null), so a fresh
  /// install has the desktop clock turned off until the user enables it.
  /// </summary>
  public bool DesktopClock         { get; set; }
  /// <summary>
  /// Date and time lines default to on, so enabling DesktopClock shows both parts without any
  /// further setting.
  /// </summary>
  public bool DesktopClockDate     { get; set; } = true;
  public bool DesktopClockTime     { get; set; } = true;

  /// <summary>Opt-in accent color for the clock overlay. "accent" reuses the
  /// current album accent.</summary>
  public string  DesktopClockColor { get; set; } = "default";
  /// <summary>
  /// Nullable with no default; it stays null unless a custom color is chosen, so readers must
  /// handle a missing value.
  /// </summary>
  public string? DesktopClockCustomColor { get; set; }
  /// <summary>
  /// A multiplier on the clock size where 1.0 is the normal size. No clamp is applied here, so any
  /// double is stored as given.
  /// </summary>
  public double  DesktopClockSize  { get; set; } = 1.0;
  public bool    DesktopClockGlow  { get; set; }

  /// <summary>Remove the overlay host background while keeping the clock text.</summary>
  public bool DesktopClockTransparent { get; set; }

  /// <summary>Screen-corner position for taskbar/transparent mode. One of
  /// topleft/topright/bottomleft/bottomright.</summary>
  public string DesktopClockPosition { get; set; } = "bottomright";

  /// <summary>Which monitor the taskbar clock sits on: "primary" (the display
  /// with the Windows taskbar) or "widget" (the display the music widget is on).</summary>
  public string DesktopClockMonitor { get; set; } = "primary";

  /// <summary>
  /// Lock screen and Island are both off by default, like every other bool here that has no
  /// initializer.
  /// </summary>
  public bool LockScreen         { get; set; }
  public bool Island             { get; set; }
  /// <summary>
  /// Monster Headphones companion easter egg. Adds a small Skullcandy-inspired
  /// crossed-headphone icon to the Lock grid overlay. Lock-only and disabled by
  /// default.
  /// </summary>
  [JsonIgnore]
  public bool HeadphonesMoment   { get; set; }
  /// <summary>
  /// Levels, Focus and Charging have no default, so each stays false until the user sets it.
  /// </summary>
  public bool Levels             { get; set; }
  public bool Focus              { get; set; }
  public bool Charging           { get; set; }
  /// <summary>
  /// A free-form string; the record does not check it, so an unrecognized value is kept exactly as
  /// written.
  /// </summary>
  public string IslandLook       { get; set; } = "glassdrop";

  /// <summary>
  /// Dynamic Island container shape. "pill" = full-radius capsule,
  /// "rounded" = squarer card with gentle corners, "squarish" = angular
  /// card with tight rounding. Independent of IslandLook — every look
  /// gets the chosen shape as a clip-path inset.
  /// </summary>
  public string IslandShape      { get; set; } = "pill";
  /// <summary>
  /// The timer and notes pages are off on a fresh install.
  /// </summary>
  public bool TimerPage          { get; set; }
  public bool NotesPage          { get; set; }
  /// <summary>
  /// This sits beside BeatGlowStyle and both stay on the record. The two are stored separately, so
  /// each is read and written on its own.
  /// </summary>
  public bool BeatGlow           { get; set; }
  /// <summary>Weather accent: a soft gradient line across the Lock card that
  /// follows the current weather. Lock-only and disabled by default.</summary>
  public bool Weather            { get; set; }
  /// <summary>Idle-only weather mode: shows the weather accent line only while
  /// Lock is visible and nothing is playing. One independent toggle, cannot be
  /// combined with Weather.</summary>
  public bool IdleWeather        { get; set; }
  /// <summary>
  /// Defaults to 0.5. There is no clamp in this record, so a value outside any expected range is
  /// stored unchanged.
  /// </summary>
  public double GlassTint        { get; set; } = 0.5;
  /// <summary>
  /// The same default look string as IslandLook and MiniTheme. Each field is independent, so
  /// changing one never changes the others.
  /// </summary>
  public string LockGlass        { get; set; } = "glassdrop";

  /// <summary>Windows desktop lock / user-switch screen toggles. These include
  /// the Needle Blur Lock application background. Disabled by default.</summary>
  public bool TurningHeadphones { get; set; }
  /// <summary>
  /// Gates the Needle Lock record (vinyl+beat-glow combo). Even when Lock is
  /// installed, the record stays hidden until this is turned on.
  /// </summary>
  public bool LockRecord           { get; set; }
  /// <summary>
  /// Lock sounds and the unlock sound are separate toggles and both default to off.
  /// </summary>
  public bool LockSounds          { get; set; }
  /// <summary>
  /// Independent of LockSounds; the record does not make either one depend on the other.
  /// </summary>
  public bool UnlockSound        { get; set; }
  /// <summary>
  /// Stored separately from IslandLook and LockGlass, even though all three start at the same
  /// value.
  /// </summary>
  public string MiniTheme        { get; set; } = "glassdrop";
  /// <summary>
  /// Off by default.
  /// </summary>
  public bool BrowserVideos      { get; set; }

  /// <summary>
  /// Which beat highlight is animated behind the island / lock overlay:
  /// "glow" (a soft blur halo), "border" (a sharp white outline pulse), or
  /// "none" (off — but a pinned notification keeps its own glow ring).
  /// Replaces the old boolean BeatGlow; existing installs are migrated once.
  /// </summary>
  public string BeatGlowStyle    { get; set; } = "glow";

  /// <summary>The glow highlight's bulk (its main token --glow-thickness,
  /// read by the Lock grid, the Island and Lyrics Focus): 0 = thin,
  /// 1 = default, 2 = thick. Also scales the floating notification pin's Beat
  /// Glow ring (GlowPinController). Clamped to [0, 2].</summary>
  public double GlowThickness    { get; set; } = 1.0;

  /// <summary>The glow highlight's intensity (token --glow-brightness): 0 =
  /// dimmest, 1 = default, 2 = brighter. Clamped to [0, 2].</summary>
  public double GlowBrightness   { get; set; } = 1.0;

  /// <summary>The glow highlight's motion (token --glow-motion), distinct from
  /// the highlight's SHAPE (BeatGlowStyle): "pulse" = beat/lyric-driven, "glide"
  /// = a constant steady breathing even during silence. Default Pulse.</summary>
  public string GlowMotion       { get; set; } = "pulse";

  /// <summary>
  /// Whether surfaces may keep their own album-derived glow even while
  /// BeatGlowStyle is "none".
  /// </summary>
  public bool GlowOwnColors  {
    // Defaults to false, so surfaces keep their own album-derived glow only after the user opts
    // in.
    get; set; }

  /// <summary>
  /// When the lock screen appears, glow every Lock+Notification surface once
  /// (the album thumbnail on the card, each notification carrying cover art,
  /// and the lyric area) — a fixed capital-L "LYRIC" bounce restarted in
  /// lockstep, then settling back to the normal state, which is never
  /// interrupted. Off = standard/idle lock behavior, as if enabled then
  /// disabled, with no settling transition involved.
  /// </summary>
  public bool GlowOnLock         { get; set; } = true;

  /// <summary>The once-on-lock-appear glow's FIRST (ink) bounce's height,
  /// as a percentage of a character's own size (0-100). Falls back to
  /// GlowThickness's own value once, on the very first load, so an existing
  /// install keeps the look it had.</summary>
  public int GlowFirst           { get; set; } = 35;

  /// <summary>The once-on-lock-appear glow's SECOND (light) bounce's height,
  /// as a percentage of a character's own size (0-100). Same fallback as
  /// GlowFirst.</summary>
  public int GlowSecond          { get; set; } = 15;

  /// <summary>When a notification pop-up is rendered, MOVE its DJ's mini turntable
  /// artwork OUT of the pop-up body and UP onto the pop-up's hanger/group label.</summary>
  public bool DesktopTurntable   { get; set; }

  /// <summary>DJ decoration on the Dynamic Island: "vinyl" (spinning record,
  /// beat-glow, the original look) or "artwork" (the flat album-cover square
  /// stamped into the lab + lyrics cards). Independent of IslandLook.</summary>
  public string DesktopStyle     { get; set; } = "vinyl";

  /// <summary>The Dynamic Island band-playing label notifications ("<band>
  /// from <album>'s Shelf" / "...at the venue").</summary>
  public bool IslandBig          { get; set; }
  /// <summary>Alternative Island showcase: show a reference-style oversized
  /// vinyl behind the normal cover. Off keeps the existing standard preview.</summary>
  public bool IslandBigVinyl { get; set; }

  /// <summary>General Island proportion setting. 0.75..1.25 maps to the
  /// Java-reference size contract where 1.0 is the normal app size.</summary>
  public double IslandScale { get; set; } = 1.0;

  /// <summary>Runtime guard for settings.toml files written before this
  /// per-user Island size existed. Those values had a double-scale bug; drop
  /// them back to normal without requiring a direct toml edit.</summary>
  [JsonIgnore]
  public double IslandScaleClamped => IslandScale is < 0.75 or > 1.25 ? 1.0 : IslandScale;

  /// <summary>The Dynamic Island content source: "nowplaying" (Artist — Title)
  /// or "dj" (the current DJ commentary). Defaults to Now Playing so a fresh
  /// install only shows music info.</summary>
  public string IslandWidget     { get; set; } = "nowplaying";

  /// <summary>The Lyrics Focus page's own independent style, "studio"
  /// (cinematic backdrop + Focus card + layer cards) or "minimal" (centered
  /// typography, no card).</summary>
  public string LyricsStyle      { get; set; } = "studio";

  /// <summary>The Lyrics Focus page's own independent backdrop ("backdrop"
  /// value) or "idle" (a static solid color).</summary>
  public string LyricsBackdrop   { get; set; } = "backdrop";

  // ---- CLOCK / LOCK / ISLAND BACKDROPS ----
  // Independent of the LIVE lyrics backdrop: artists usually only change the
  // lyric backdrop for the newest lyric snapshot, so these let the taskbar
  // clock / little Lock lyrics / Island keep their own decorative treatment.
  // Values: "backdrop" (use the live backdrop) | "idle" (static color) |
  //         "none" (no decorative backdrop).
  public string DesktopClockBackdrop  { get; set; } = "none";
  /// <summary>
  /// Starts at "backdrop", while DesktopClockBackdrop starts at "none", so on a fresh install only
  /// Lock lyrics and the Island follow the live backdrop.
  /// </summary>
  public string LockLyricsBackdrop    { get; set; } = "backdrop";
  /// <summary>
  /// Set independently of LyricsBackdrop. Changing the Lyrics Focus backdrop leaves this value
  /// untouched.
  /// </summary>
  public string IslandBackdrop        { get; set; } = "backdrop";
}
