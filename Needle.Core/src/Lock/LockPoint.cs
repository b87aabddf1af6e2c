namespace Needle.Lock;

// Point, size and insets of the lock screen's layout.
public readonly record struct LockPoint(double X, double Y);
public readonly record struct LockSize(double Width, double Height);
public readonly record struct LockInsets(double Top, double Leading, double Bottom, double Trailing);

// The reference geometry of the lock screen and the window it is fitted into.
public static class LockLayout
{
  public const double ScreenWidth = 1180, ScreenHeight = 738, Cx = 500;
  public static readonly LockSize Window = new(1000, 424);
  public static readonly LockSize Reference = new(1920, 1080);

  public static readonly LockPoint VinylCenter = new(500, 202);
  // The scale that fits the lock window into the screen below the clock, kept between 0.1 and
  // MaxScale, and the height the clock takes up together with its gap.
  public static (double fit, double clockBaseline) Fit(double screenWidth, double screenHeight, double clockSize = 1)
  {
    var clockBaseline = LockFace.At(clockSize).TimeBaseline;
    var below = clockBaseline + ClockGap;
    var free = screenHeight - SignInTop - below;
    // The width fit and the height fit under the clock are compared, and the smaller wins. For
    // example, on 1920 wide, 1920 / 1180 = 1.63, which is capped at 1.46.
    return (Math.Max(0.1, Math.Min(Math.Min(screenWidth / ScreenWidth, free / Window.Height), MaxScale)), below);
  }
  // The zoom for screens larger than the reference, never below 1.
  public static double Zoom(double screenWidth, double screenHeight) =>
    Math.Max(1, Math.Min(screenWidth / Reference.Width, screenHeight / Reference.Height));
  public const double ClockGap = 30, SignInTop = 164.7, MaxScale = 1.46;
  public static readonly LockSize CardBase = new(204, 87);
  public static readonly LockInsets CardPadding = new(8, 10, 7, 10);
  public static readonly LockSize BareCardBase = new(204, 103);
  public static readonly LockInsets BarePadding = new(12, 10, 15, 10);
  public const double VinylSize = 120, CardZoom = 1.1, CardCorner = 19;
  public const double BareCardScale = 1.13, BareCardTop = 273, BareCardCorner = 15, BareCoverBase = 36;
  public const double CoverBase = 34, CardTop = 286, BigCover = 220, CardScale = 0.96, CardDrop = 22,
    LyricsColumnX = 223, LyricsCover = 305, LyricsCardScale = 0.84, StageCover = 40;

  /// <summary>
  /// This is 204 × 1.243 by 103 × 1.243, or 253.572 × 128.029.
  /// </summary>
  public static LockSize BareCardSize => new(BareCardBase.Width * CardZoom * BareCardScale, BareCardBase.Height * CardZoom * BareCardScale);
  // The bare card's cover size.
  public static double BareCover => 44.748;
  public static LockPoint BareCoverCenter => new(Cx - BareCardSize.Width / 2 +
    (BarePadding.Leading + BareCoverBase / 2) * (CardZoom * BareCardScale),
    BareCardTop + (BarePadding.Top + BareCoverBase / 2) * (CardZoom * BareCardScale));

  /// <summary>
  /// 224.4 × 95.7.
  /// </summary>
  public static LockSize CardSize => new(CardBase.Width * CardZoom, CardBase.Height * CardZoom);
  public static double CoverSize => CoverBase * CardZoom;
  /// <summary>
  /// The 11 and 8 are the leading and top padding scaled by the zoom. The result is (417.5, 313.5).
  /// </summary>
  public static LockPoint CoverCenter => new(Cx - CardSize.Width / 2 + 11 + CoverSize / 2, CardTop + 8 * CardZoom + CoverSize / 2);
  // The card's cover slot once the card has dropped and shrunk for the open states.
  public static LockPoint SlotWhenEnlarged => new(Cx + (CoverCenter.X - Cx) * CardScale,
    CardTop + CardDrop + (CoverCenter.Y - CardTop) * CardScale);
  // The lyrics card sits right below the lyrics cover.
  public static double LyricsCardTop => LyricsCoverCenter.Y + LyricsCover / 2 + 19;
  public static LockPoint SlotWhenLyrics => new(LyricsColumnX + (CoverCenter.X - Cx) * LyricsCardScale,
    LyricsCardTop + (CoverCenter.Y - CardTop) * LyricsCardScale);
  public static double LyricsTop => LyricsCoverCenter.Y - LyricsCover / 2;
  /// <summary>
  /// 343 + 95.7 × 0.84 = 423.388, which stays just inside the window height of 424.
  /// </summary>
  public static double LyricsBottom => LyricsCardTop + CardSize.Height * LyricsCardScale;
  public static LockSize LyricsSize => new(320, LyricsBottom - LyricsTop);
  public static LockPoint LyricsCenter => new(516 + LyricsSize.Width / 2, (LyricsTop + LyricsBottom) / 2);
  public static readonly LockPoint LyricsCoverCenter = new(LyricsColumnX, 171.5);
  public static readonly LockPoint BigCoverCenter = new(Cx, 172);
  /// <summary>
  /// Pinned 44 in from the right edge and 30 up from the bottom, at (956, 394).
  /// </summary>
  public static LockPoint StageCoverCenter => new(Window.Width - 44, Window.Height - 30);

  public static readonly (double, double, double, double) Ease = (0.32, 0.72, 0, 1);

  // Duration of the eased transitions between states, in seconds.
  public const double EaseSeconds = 0.65;

  public static LockPlacement Place(LockMode mode, bool record, bool stage, bool showDevices)
  {
    var isOpen = mode != LockMode.Normal;
    var shown = mode == LockMode.Lyrics;
    // The bare card only shows in Normal while no track is loaded.
    var bare = !record && mode == LockMode.Normal;
    // Lyrics shrinks the card more than the other open states. Normal keeps it at 1.
    var zoom = shown ? LyricsCardScale : isOpen ? CardScale : 1;
    var cardTop = shown ? LyricsCardTop : isOpen ? CardTop + CardDrop : bare ? BareCardTop : CardTop;
    var bareZoom = bare ? BareCardScale : 1;
    var cardHeight = (bare ? BareCardSize : CardSize).Height;
    var cardWidth = (bare ? BareCardSize : CardSize).Width;
    var columnX = shown ? LyricsColumnX : Cx;
    var routeHide = isOpen ? CoverSize * zoom : VinylSize;
    // In Normal the cover route ends on the vinyl, otherwise on the card's scaled cover slot.
    var slot = shown ? SlotWhenLyrics : isOpen ? SlotWhenEnlarged : VinylCenter;
    var cover = mode switch
    {
      LockMode.Normal => bare ? BareCover : CoverSize,
      LockMode.Enlarged => BigCover,
      _ => stage ? StageCover : LyricsCover,
    };
    var coverCenter = mode switch
    {
      LockMode.Normal => bare ? BareCoverCenter : CoverCenter,
      LockMode.Enlarged => BigCoverCenter,
      _ => stage ? StageCoverCenter : LyricsCoverCenter,
    };
    // Corner radius: 9 on stage, 20 when open, 6 in Normal.
    var radius = stage ? 9 : isOpen ? 20 : 6;
    return new LockPlacement(bare, columnX, cardTop, cardWidth, cardHeight,
      zoom, bareZoom, stage ? 0 : 1,
      slot, routeHide,
      isOpen && showDevices || bare || stage ? 0 : 1,
      coverCenter, cover,
      radius,
      !isOpen,
      !isOpen && showDevices ? 0 : 1,
      shown && !stage ? 1 : 0);
  }

  // Where the hint below the card sits.
  public static double HintY(LockMode mode, LockPlacement p) =>
    mode != LockMode.Normal ? CardTop + CardDrop + CardSize.Height * CardScale + 14 : p.CardTop + p.CardHeight + 18;
}
