/*
 * Sets up a GPU lyrics renderer: it creates its own Direct3D 11 device with Direct2D and
 * DirectWrite on top, the shaders, blend, raster and sampler states, and the constant buffers
 * every page draws with, and it holds the tuning constants and per-style caches for the many lyric
 * layouts. Pixel shader variants are compiled lazily, the first time a style or effect asks for
 * them, and then kept in fixed arrays. Uniforms reach the GPU by mapping a dynamic constant buffer
 * with WriteDiscard and writing one struct into it. Cover artwork becomes a capped, mip-mapped
 * picture plus a small blurred opaque copy; at most three covers stay cached, and evicting one
 * also takes its view out of needsMips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Needle.Diagnostics;
using Needle.Lyrics;
using Map = System.Collections.Generic.Dictionary<string, Needle.Rendering.Lyrics.LyricsEngine.Glyph>;
using States = System.Collections.Generic.IReadOnlyList<Needle.Lyrics.LyricWord>;
using Unquantized = System.Collections.Generic.Dictionary<string, float>;
using static Needle.Rendering.Lyrics.LyricsEngine;
using LyricsStyle = Needle.Lyrics.LyricsStyle;
using Style = Needle.Lyrics.LyricsStyle;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine : IDisposable
{
    private readonly ID3D11Device device;
    readonly ID3D11DeviceContext context;
    readonly ID2D1Factory1 d2dFactory;
    readonly ID2D1Device d2d;
    readonly ID2D1DeviceContext dc;
    readonly IDWriteFactory dwrite;
    readonly Fonts fonts;
    /// <summary>
    /// True only when the constructor made the Fonts instance itself because none was passed in.
    /// </summary>
    readonly bool ownFonts;
    readonly ID3D11VertexShader fullscreen, wordV;
    readonly ID3D11PixelShader backF;
    /// <summary>
    /// Indexed by the variant number that LyricsFx.Variant returns; a slot stays null until
    /// WordShader first compiles it.
    /// </summary>
    readonly ID3D11PixelShader[] wordF;
    readonly ID3D11PixelShader[] frontF;
    readonly ID3D11BlendState backBlend, wordBlend, frontBlend;
    readonly ID3D11RasterizerState raster;
    readonly ID3D11SamplerState sampler;
    readonly ID3D11Buffer wordBuffer, backBuffer, frontBuffer;
    readonly ID3D11Texture2D blankTexture;
    readonly ID3D11ShaderResourceView blank;
    readonly Glyph lineGlyph;
    readonly Map glyphs;
    readonly List<string> glyphOrder;
    readonly Unquantized widths;
    /// <summary>
    /// Picture views of covers made by MakeCover; Cover removes an entry when it evicts that cover.
    /// </summary>
    readonly List<ID3D11ShaderResourceView> needsMips;
    /// <summary>
    /// Insertion-ordered cache of at most three covers; index 0 is the oldest and is the one
    /// evicted.
    /// </summary>
    readonly List<CoverTexture> covers;
    /// <summary>
    /// Longest side, in pixels, that MakeCover keeps; larger artwork is resampled down to it.
    /// </summary>
    const int CoverSide = 1600;
    int makeLeft;
    double pixelTicks;
    const double WeighedPixels = 262144;
    bool learned;
    long makeBy, coverageBy;
    bool makeHeld;
    int makingPixels;
    long heldLeast, makeFloor;
    const int GlyphCount = 64;
    /// <summary>
    /// 160 &lt;&lt; 20 is 167,772,160.
    /// </summary>
    const long GlyphBudget = 160 << 20;
    long glyphPass, renderPass, glyphBytes;
    (double, int, StarMap)? starMap;

    const int Columns = 8, Rows = 3;
    const double Shutter = .03;
    const int PreparePasses = 64;
    PrepareKey prepareFor;
    int prepareStep;
    bool prepareHeld;
    bool latestFirst;

    const float BreathRest = 400f, BreathTurn = .5f;
    const float BreathPreviewScale = .44f, BreathPreviewAlpha = .3f, BreathGap = .29f;
    States breathSong;
    float[][] breathEm;
    readonly List<BreathPlan> breathPlans;

    const float ChromeGlideHz = 2.3f, ChromeGlideDamping = .5f;
    const float ChromePopHz = 2.6f, ChromePopDamping = .42f;
    const float ChromeSwayHz = 1.7f, ChromeSwayDamping = .34f;
    const float ChromeNextScale = .36f, ChromePastScale = .42f;
    const double ChromeCycle = 60;
    const Weight ChromeWeight = Weight.Black;
    const float ChromeRound = .045f;
    readonly ConditionalWeakTable<Glyph, Vector2[]> chromeTops;

    const int CollageSerifItalic = 1, CollageCaption = 4, CollageTape = 5;
    readonly Dictionary<string, CollageMeasure> collageMeasures;
    readonly float[] collageCap, collageX;
    const int CollagePage = 12;
    readonly List<CollagePlan> collagePlans;
    const float CollageFall = .15f, CollageBounceTime = .1f, CollageBounce = .07f, CollageNear = .17f,
        CollageAppear = .05f, CollagePerspective = .25f, CollageExit = .13f, CollageExitStagger = .008f, CollageExitSpread = .04f;
    const double CollageLongPause = 1.8, CollageShutter = .03;

    const double FlyStep = 1.12, FlyLineGap = .8, FlyCreep = .035, FlyGlide = .46, FlyShutter = .035, FlyCalm = .5;
    const double FlyLead = 1.9200000000000002;
    const float FlyFar = 4.4f, FlyNear = .14f, FlyFollow = .62f;
    const int FlySpecks = 60;
    const float FlySpeckDepth = 5f;
    readonly Dictionary<int, Vector2> flySpots;
    readonly Dictionary<int, (float, float, string)> flySizes;
    readonly List<(float sort, int id, Draw draw)> flyPlaced;
    (double, int, double[])? flyDepths;

    const float GlassLead = .42f, GlassTurn = .6f,
        GlassSize = .122f, GlassSizeOfWidth = .118f;
    const float GlassDome = .045f, GlassTracking = .012f, GlassSpace = .31f;
    const double GlassSweepPeriod = 9;
    readonly Unquantized glassWidths;

    #region globe map
    const LyricsEngine.Face GlobeFace = LyricsEngine.Face.Word;
    const float GlobeEye = 3.4f;
    const float GlobeRadius = .45f;
    const float GlobeRadiusNarrow = .44f;
    const double GlobeEm = .14;
    const double GlobeWordArc = 1.25, GlobeRowArc = 5.5,
        GlobeGap = .6, GlobeCloseGap = .1,
        GlobeLineGap = 1.7;
    const double GlobeBand = 1.8, GlobeBandScatter = .9;
    const double GlobeWander = .32;
    const int GlobeBands = 4;
    const float GlobeIcon = .62f, GlobeIconGap = .3f;
    const double GlobeGlide = .5, GlobeCreep = .025;
    const double GlobeCentred = .8;
    const double GlobeLead = .5;
    const float GlobeSwell = .1f, GlobeLight = .22f;
    const float GlobeSwellTime = .34f;
    const double GlobeShutter = .004;
    const int GlobeCopies = 5;
    const int GlobeMostWords = 40;
    const float GlobeNextAlpha = .5f, GlobePastAlpha = .62f;
    const float GlobeOtherLine = .55f;
    const double GlobePause = 1.8;
    GlobeMap globeMap;
    (States words, float reference, bool reads) globeMapFor;
    readonly List<(float sort, int id, Draw draw)> globePlaced;
    readonly List<(int word, float dot)> globeNear;
    readonly Vector2[] globeOutline;
    const int GlobeAhead = 160;
    #endregion
    #region glow map
    const LyricsEngine.Face GlowFace = LyricsEngine.Face.W700;
    const double GlowAhead = .22, GlowRise = .55;
    const double GlowLongPause = 1.8;
    const double GlowPreroll = .75, GlowFadeIn = .55;
    const float GlowHint = .5f, GlowHintDefocus = .3f, GlowGone = .62f;
    readonly Dictionary<int, GlowSet> glowSets;
    (States words, float location, float reference) glowSetsFor;
    /// <summary>
    /// One full turn in radians.
    /// </summary>
    const double GlowTau = Math.PI * 2;
    ((Ink, Ink, LyricsBackdrop, string), (Vector3, Vector3, Vector3))? glowPalette;
    (string, float[])? glowHues;
    #endregion
    #region holo map
    const LyricsEngine.Face HoloFace = LyricsEngine.Face.W700;
    const int StyleGlyphCache = 64, StyleGlyphBudget = 56;
    readonly HashSet<(Face face, float size, string text)> styleBudgetSpent;
    readonly HashSet<(Face face, float size, string text)> styleBudgetTrying;
    readonly Dictionary<int, HoloSet> holoSets;
    (States words, float location, float reference, bool reads) holoSetsFor;
    const float HoloRowHeight = 1.2f, HoloIcon = .62f, HoloIconGap = .3f;
    const double HoloLead = .26, HoloTravel = .62, HoloPause = 1.8;
    const float HoloBack = .5f, HoloPastAlpha = .42f, HoloNextAlpha = .3f;
    #endregion
    #region lines map
    const float LinesSizeOfHeight = .084f, LinesSizeOfWidth = .066f, LinesRoom = .84f, LinesRoomEms = 22f;
    const float LinesRowPitch = 1.17f, LinesGap = .5f, LinesAbove = .08f, LinesEdge = .17f, LinesSoft = .2f, LinesGlow = .32f;
    const float LinesColumnSize = .0671875f, LinesColumnGap = 1.45f, LinesColumnInset = .05f;
    readonly Dictionary<(int size, float location, bool hints, float), LinesSet> linesSet;
    States linesWords;
    (double word, double row)[] linesLift;
    float[] linesGrow, linesShift;
    #endregion
    #region metro map
    const float MetroHalfLine = .17f, MetroDot = .36f, MetroDotRing = .115f, MetroHub = .47f, MetroHubRing = .13f,
        MetroTrain = .2f, MetroBendRadius = 1.15f;
    const float MetroGap = .74f, MetroBelow = .66f, MetroSung = 1.16f,
        MetroStep = 1.62f,
        MetroLead = 1.8f;
    const float MetroZoomLeast = .8f, MetroFrameW = .84f, MetroFrameH = .6f;
    const double MetroCameraRate = 8.5, MetroCameraEnd = 12, MetroLongPause = 1.8;
    const float MetroFaceChange = .03f;
    readonly List<MetroPlan> metroPlans;
    readonly List<(int, int, float, float)> metroNames;
    #endregion
    #region particles
    readonly Dictionary<(int, string), ParticleGrid> particleGrids;
    readonly List<Draw> particleDraws;
    float particleLineEm;
    const float PtSweep = .1f, PtJitter = .08f, PtFlight = .3f, PtFlashFade = .12f;
    const float PtGathered = .48000002f, PtSettled = .84000003f;
    const float PtDissolveSweep = .3f, PtDissolveJitter = .15f, PtLifeMin = .55f, PtLifeRange = .6f, PtDissolveLongest = 1.6f;
    const float PtReach = 2.4f, PtShutter = .016f, PtCloudShare = .3f, PtCloudAlpha = .2f;
    const int PtMotes = 46;
    const float PtBudget = 900f;
    readonly ParticleLaidOut[] particleLines;
    int particleOlder;
    #endregion
    #region poster map
    readonly Dictionary<string, PosterMeasure> posterMeasures;
    float posterCap, posterAscent;
    const float PosterWordGap = .2f, PosterSmallGap = .07f;
    readonly List<PosterPlan> posterPlans;
    const double PosterExit = .16;
    const float PosterLate = .08f;
    const double PosterLongPause = 1.8, PosterShutter = .03;
    const float PosterRim = 1.5f, PosterRise = .26f, PosterSlam = .24f;
    #endregion
    #region reveal map
    const float RevealRoom = .84f, RevealSizeOfHeight = .11f, RevealSizeOfWidth = .085f, RevealSpace = .3f;
    const float RevealRowPitch = 1.16f, RevealLineGap = .62f, RevealHaze = .2f, RevealHazeAlpha = .34f;
    const float RevealPreview = .58f, RevealPreviewBlur = .1f, RevealPreviewShrink = .06f, RevealAway = .36f;
    const float RevealPastAlpha = .72f, RevealPastAlphaOverPicture = .82f, RevealPastSoft = .008f;
    const float RevealLift = .03f, RevealGlow = .24f, RevealSettleBlur = .018f, RevealEdgeResting = .06f, RevealEdgeSweeping = .45f;
    const double RevealGlide = .75, RevealHold = .06, RevealSettle = .6;
    const float RevealThin = 300, RevealBold = 700, RevealPast = 500;
    States revealWords;
    int revealCount;
    double revealFirst;
    int[] revealLineOf;
    readonly List<(int first, int count)> revealLines;
    readonly Dictionary<(int size, float width, float reference), RevealLine> revealSet;
    int revealWarm;
    #endregion
    #region shatter map
    const double ShatterSilence = 1.8;
    const float ShatterCrack = .05f, ShatterFly = .5f, ShatterGather = .22f, ShatterStagger = .07f, ShatterFuse = .16f;
    const float ShatterGathered = .45f, ShatterCrumble = 1.05f, ShatterAboveFaster = 1.7f, ShatterBreaking = .617647f;
    readonly List<ShardCut> shardCuts;
    #endregion
    #region slot map
    const LyricsEngine.Face SlotFace = LyricsEngine.Face.W800;
    const float SlotRadius = 1.6f;
    const float SlotPitch = 1.3f, SlotEye = 4f,
        SlotPadding = .22f, SlotGapX = .13f,
        SlotMinWord = 1.1f, SlotRowGap = .3f, SlotCorner = .16f, SlotWindow = .96f;
    const double SlotSetLead = .62, SlotSetDelay = .2, SlotSweep = .24, SlotSpinMost = .38, SlotSpinLeast = .12;
    const double SlotOutAccel = 80, SlotOut = .24, SlotShutter = .03, SlotLand = 6.5;
    const double SlotSpringHz = 5.2, SlotSpringDamping = .42, SlotLongPause = 1.8;
    readonly Dictionary<int, SlotSet> slotSets;
    (States words, float, float) slotSetsFor;
    readonly Dictionary<int, Glyph> slotGlyphs;
    readonly List<(int first, int count)> slotLines;
    #endregion
    #region spiral map
    const LyricsEngine.Face SpiralFace = LyricsEngine.Face.W700;
    const double SpiralGlide = .5;
    const float SpiralNext = .46f, SpiralAhead = .87f, SpiralBehind = .8f,
        SpiralSpace = .42f;
    const float SpiralLineGap = 1.1f, SpiralReach = 10f, SpiralGone = 1.6f;
    const int SpiralGlyphs = 48;
    readonly Dictionary<int, SpiralSet> spiralSets;
    States spiralSetsFor;
    float[] spiralLength, spiralX, spiralY, spiralTurn;
    (float, float, float) spiralFor;
    float spiralAx, spiralAy, spiralGx, spiralGy;
    const int SpiralSamples = 900;
    const float SpiralTurns = 3.4f, SpiralInner = -2.0707965f;
    readonly List<(int glyph, float x, float y, float tilt, float width)> spiralPlaced;
    readonly HashSet<string> spiralPieces;
    readonly Dictionary<string, Glyph> spiralGlyphs;
    #endregion
    #region split map
    const LyricsEngine.Face SplitFace = LyricsEngine.Face.W800;
    const LyricsEngine.Face SplitSmallFace = LyricsEngine.Face.W500;
    const double SplitSettle = .36, SplitShutter = 1 / 120.0, SplitOutPace = 1.8;
    const float SplitPastAlpha = .62f, SplitNextAlpha = .44f, SplitPreviewAlpha = .26f;
    float splitCap;
    readonly Dictionary<int, (string, float, float)> splitBig;
    States splitBigFor;
    const double SplitQuick = .3, SplitFastest = 2.2;
    readonly Dictionary<int, SplitRows> splitRows;
    (States Words, float W, float H) splitRowsFor;
    #endregion
    #region tunnel map
    const double TunnelStep = .7, TunnelLineGap = .6,
        TunnelGlide = .52,
        TunnelLeadIn = .12,
        TunnelCreep = .04;
    const double TunnelShutter = .02, TunnelCalm = .5;
    const float TunnelFar = 5.6f, TunnelNear = .26f, TunnelWall = .46f, TunnelFont = .14f, TunnelInset = .66f, TunnelArc = 1.35f;
    readonly List<(float sort, int id, Draw draw)> tunnelPlaced;
    (object texts, double location, int mode, double[] heights)? tunnelDepths;
    const double TunnelGlideMost = 1.45;
    const float TunnelIcon = .56f, TunnelIconGap = .2f;
    (object, bool, float[], string[])? tunnelWords;
    #endregion
    #region wall map
    const Weight WallWeight = Weight.Semibold;
    const float WallTracking = .025f, WallLeading = 1.2f;
    readonly Unquantized wallUnits;
    float wallBox;
    readonly List<WallPlan> wallPlans;
    const float WallLiftMost = 2f, WallLiftLeast = 1.2f, WallReach = 1.2f, WallGape = 3.2f;
    const int WallSlab = 3;
    const float WallScrollRate = 10f, WallSettleRate = 14f, WallRestRate = 8f;
    const double WallLongPause = 1.8, WallRestAfter = .6;
    readonly List<(float, float, WallLook)> wallParts;
    readonly List<(int, float)> wallLifted;
    float[] wallGrowLeft, wallGrowRight, wallDx;
    const float WallGive = .4f, WallAir = .3f, WallHandover = .06f;
    #endregion
    #region waves map
    const LyricsEngine.Face WaveFace = LyricsEngine.Face.W700;
    const double WaveRunBass = .95, WaveRunMid = -1.55, WaveRunTop = 3.3;
    const float WaveTopOnMain = .35f;
    const float WaveSmall = .056f, WaveBig = .128f, WaveLift = .05f,
        WaveRestBelow = .045f;
    const double WavePause = 1.8, WaveLead = .06,
    WaveGlide = .46, WaveLineGlide = .5,
    WaveRiseTime = .4, WaveSettleTime = .34,
    WaveShutter = .016;
    readonly List<WaveWord> waveNow, waveThen, waveScratch;
    readonly List<List<WaveWord>> waveCopies;
    WaveSong waveSong;
    float waveBaseline;
    #endregion
    #region zoom map
    const LyricsEngine.Face ZoomFace = LyricsEngine.Face.W700;
    const double ZoomGlide = .45,
        ZoomCreepShare = .05, ZoomCreepTime = 3,
        ZoomShutter = .03, ZoomLead = .05;
    /// <summary>
    /// A float copy of ZoomCreepShare, so float math can use it without a cast.
    /// </summary>
    const float ZoomCreepShareF = (float)ZoomCreepShare;
    const double ZoomLeadIn = .6,
        ZoomPause = 1.8;
    const float ZoomBreak = 9f, ZoomOpen = .35f;
    const double ZoomBlendSpeed = .1;
    readonly ZoomChain zoomChain;
    States zoomSong;
    readonly Dictionary<int, float> zoomBetas;
    #endregion
    #region shapes
    const float ZoomShapeSize = 96;
    const int ZoomShapesKept = 24;
    readonly Dictionary<string, ZoomShape> zoomShapes;
    readonly List<string> zoomShapeOrder;
    readonly Dictionary<(string, string), ZoomHoleFit> zoomHoles;
    const float ZoomLeastFit = .035f, ZoomLeastHole = .035f;
    #endregion

    public ID3D11Device Device => device;

    /// <summary>
    /// True for "sparkle" and for any name that has an entry in WordPictureGlyphs.Map; every other
    /// symbol has no picture.
    /// </summary>
    public static bool HasPicture(string sfSymbol) => sfSymbol == "sparkle" || WordPictureGlyphs.Map.ContainsKey(sfSymbol);

    /// <summary>
    /// Makes the engine's own Direct3D 11 device with Direct2D and DirectWrite on it, the shaders every
    /// page draws with, the blend, raster and sampler states, the constant buffers, the blank texture
    /// and the line glyph. Without fonts it makes and owns its own.
    /// </summary>
    public LyricsEngine(Fonts? fonts)
    {
        // BgraSupport is required for Direct2D to share this device. Feature level 11.1 is tried
        // before 11.0, and CheckError throws if neither can be created, which TryCreate catches.
        D3D11.D3D11CreateDevice(nint.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out device, out context).CheckError();
        d2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>();
        // The DXGI interface is needed only to create the Direct2D device, so it is released right
        // after.
        using (var dxgi = device.QueryInterface<IDXGIDevice>()) d2d = d2dFactory.CreateDevice(dxgi);
        dc = d2d.CreateDeviceContext(DeviceContextOptions.None);
        dwrite = DWrite.DWriteCreateFactory<IDWriteFactory>();
        ownFonts = fonts == null;
        // A Fonts instance passed in is used as is; otherwise one is built on this engine's
        // DirectWrite factory.
        this.fonts = fonts ?? new Fonts(dwrite);

        // Shader model 5 profiles match the feature level 11 floor requested above.
        fullscreen = device.CreateVertexShader(LyricsShaders.Bytecode("fullscreen", "vs_5_0"));
        wordV = device.CreateVertexShader(LyricsShaders.Bytecode("word_v", "vs_5_0"));
        backF = device.CreatePixelShader(LyricsShaders.Bytecode("back_f", "ps_5_0"));
        // One word shader per style id 0 to 21 and two front shaders, made on first use.
        wordF = new ID3D11PixelShader[22];
        frontF = new ID3D11PixelShader[2];

        // The backdrop is drawn with straight alpha; the words and the front pass are premultiplied.
        backBlend = device.CreateBlendState(Over(Blend.SourceAlpha));
        wordBlend = device.CreateBlendState(Over(Blend.One));
        frontBlend = device.CreateBlendState(Over(Blend.One));
        // With no culling, both windings are drawn, so mirrored or flipped quads still show.
        raster = device.CreateRasterizerState(RasterizerDescription.CullNone);
        // Trilinear filtering uses the cover mips, and clamping on every axis keeps edge texels
        // from wrapping to the opposite side.
        sampler = device.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear,
            TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp));
        // Each buffer is sized for its own uniform struct and must be filled with Set using that
        // same struct type.
        wordBuffer = Constants<WordUniforms>();
        backBuffer = Constants<BackUniforms>();
        frontBuffer = Constants<FrontUniforms>();

        // Transparent black where no cover is bound; the line glyph is one white pixel the shapes stretch.
        blankTexture = device.CreateTexture2D<byte>(new byte[4], Format.B8G8R8A8_UNorm, 1, 1, 1, 1, BindFlags.ShaderResource);
        blank = device.CreateShaderResourceView(blankTexture);
        var white = device.CreateTexture2D<byte>([255, 255, 255, 255], Format.B8G8R8A8_UNorm, 1, 1, 1, 1, BindFlags.ShaderResource);
        lineGlyph = new Glyph(white, device.CreateShaderResourceView(white), new Vector2(0.5f), new Vector4(0f, 0f, 1f, 1f));

        glyphs = []; glyphOrder = []; widths = []; needsMips = []; covers = [];
        // collageCap and collageX hold one slot per entry of CollageVoices.
        breathPlans = []; chromeTops = new(); collageMeasures = []; collageCap = new float[CollageVoices.Length]; collageX = new float[CollageVoices.Length]; collagePlans = [];
        flySpots = []; flySizes = []; flyPlaced = []; glassWidths = [];
        globePlaced = []; globeNear = []; globeOutline = new Vector2[21];
        glowSets = []; styleBudgetSpent = []; styleBudgetTrying = []; holoSets = []; linesSet = [];
        metroPlans = []; metroNames = []; particleGrids = []; particleDraws = [];
        // Two laid-out particle lines are kept side by side.
        particleLines = [new ParticleLaidOut(), new ParticleLaidOut()];
        posterMeasures = []; posterPlans = []; revealLines = []; revealSet = []; shardCuts = [];
        slotSets = []; slotGlyphs = []; slotLines = []; spiralSets = []; spiralPlaced = []; spiralPieces = []; spiralGlyphs = [];
        splitBig = []; splitRows = []; tunnelPlaced = []; wallUnits = []; wallPlans = []; wallParts = []; wallLifted = [];
        waveNow = []; waveThen = []; waveScratch = []; waveCopies = [];
        zoomChain = new(); zoomBetas = []; zoomShapes = []; zoomShapeOrder = []; zoomHoles = [];

        // Only the colour source factor differs between callers; the destination always keeps (1 −
        // source alpha) of what is there. With SourceAlpha, a half-transparent red over blue gives
        // 0.5·red + 0.5·blue; with One, the red must already be premultiplied to 0.5 or it would
        // add at full strength.
        static BlendDescription Over(Blend source)
        {
            var blend = new BlendDescription();
            blend.RenderTarget[0] = new()
            {
                BlendEnable = true,
                SourceBlend = source, DestinationBlend = Blend.InverseSourceAlpha, BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = Blend.One, DestinationBlendAlpha = Blend.InverseSourceAlpha, BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.All,
            };
            return blend;
        }
    }

    // null when the lyrics renderer isn't compatible with this GPU (the engine is best effort)
    public static LyricsEngine? TryCreate(Fonts? fonts = null)
    {
        // Any exception from device or resource creation is logged and turned into null, so
        // callers must handle having no engine.
        try { return new LyricsEngine(fonts); }
        catch (Exception e) { Log.Error("lyrics engine", e); return null; }
    }

    ID3D11PixelShader WordShader(float effect)
    {
        // The variant must fall within 0 to 21, the length of wordF; a shader compiled once is
        // reused for every later word with the same variant.
        int variant = LyricsFx.Variant(effect);
        return wordF[variant] ??= device.CreatePixelShader(LyricsShaders.Bytecode("word_f", "ps_5_0", variant));
    }

    ID3D11PixelShader FrontShader(LyricsStyle style)
    {
        // Glass is the only style with its own front shader; every other style uses variant 0.
        int variant = style == LyricsStyle.Glass ? 1 : 0;
        return frontF[variant] ??= device.CreatePixelShader(LyricsShaders.Bytecode("front_f", "ps_5_0", variant));
    }

    public static void WarmShaders() => LyricsShaders.Warm();

    /// <summary>
    /// Direct3D 11 requires a constant buffer's byte width to be a multiple of 16, so the struct
    /// size is rounded up. For example, a 20-byte struct gives (20 + 15) / 16 · 16 = 32 bytes.
    /// Dynamic usage with CPU write access is what lets Set map it with WriteDiscard.
    /// </summary>
    ID3D11Buffer Constants<T>() where T : unmanaged
    {
        BufferDescription desc = new((uint)((Marshal.SizeOf<T>() + 15) / 16 * 16),
            BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write);
        return device.CreateBuffer(desc);
    }

    unsafe void Set<T>(ID3D11Buffer buffer, in T value) where T : unmanaged
    {
        // WriteDiscard hands back fresh memory, so the whole struct must be written each time; the
        // buffer's earlier contents are not kept.
        MappedSubresource m = context.Map(buffer, MapMode.WriteDiscard);
        *(T*)m.DataPointer = value;
        context.Unmap(buffer);
    }

    internal CoverTexture? Cover(Artwork? artwork)
    {
        // Having no artwork means no cover, so nothing is created or cached.
        if (artwork == null) return null;
        // Covers are matched by artwork Key with a linear scan, which is cheap for a list that
        // never holds more than three entries.
        CoverTexture? c = covers.FirstOrDefault(c => c.Key == artwork.Key);
        if (c != null) return c;
        CoverTexture made = MakeCover(artwork);
        covers.Add(made);
        // The new cover is added first, and then the oldest entry is dropped once there are four.
        // A lookup does not move a cover to the end, so eviction follows creation order: with A, B
        // and C cached, asking for D evicts A even if A was used just before. The evicted view is
        // taken out of needsMips before the cover is disposed.
        if (covers.Count > 3) { needsMips.Remove(covers[0].Picture); covers[0].Dispose(); covers.RemoveAt(0); }
        return made;
    }

    // the source scaled down to at most 1600 on its longer side, with mips, plus a small blurred copy
    CoverTexture MakeCover(Artwork art)
    {
        // The scale is capped at 1, so artwork is only ever shrunk. For example, 3000×2000 gives
        // min(1600 / 3000, 1) ≈ 0.533, which yields 1600×1066.
        double shrink = Math.Min(CoverSide / (double)Math.Max(art.Width, art.Height), 1);
        // Truncation could round a very thin side down to zero, so each side is kept at least 1
        // pixel. For example, 4000×1 scales its height to 0.4, which becomes 1.
        int w = Math.Max((int)(art.Width * shrink), 1), h = Math.Max((int)(art.Height * shrink), 1);
        // When no shrinking is needed, the artwork's own pixel array is uploaded without copying.
        byte[] pixels = shrink < 1 ? Resample(art.Pixels, art.Width, art.Height, w, h) : art.Pixels;
        // A mip count of 0 asks for the full chain. GenerateMips requires the texture to be
        // bindable as both a render target and a shader resource, which is why both flags are set.
        var picture = device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1,
            0, BindFlags.ShaderResource | BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.GenerateMips));
        // Only the top level is uploaded; the row pitch is w·4 because B8G8R8A8 uses four bytes
        // per pixel.
        context.UpdateSubresource(pixels, picture, 0, (uint)(w * 4));
        var pictureView = device.CreateShaderResourceView(picture);
        // The view is queued here, and Cover takes it back out when the cover is evicted.
        needsMips.Add(pictureView);
        // The blurred copy is made from the full original artwork, not from the shrunk pixels, and
        // is always 256×256.
        byte[] softPixels = SoftCopy(art, 256);
        var softTexture = device.CreateTexture2D<byte>(softPixels, Format.B8G8R8A8_UNorm, 256, 256, 1, 1,
            BindFlags.ShaderResource);
        return new CoverTexture(art.Key, picture, pictureView, softTexture, device.CreateShaderResourceView(softTexture));
    }

    /// <summary>
    /// The artwork is squeezed to a side×side square whatever its aspect ratio, then each colour
    /// channel is blurred as floats and written back as bytes.
    /// </summary>
    static byte[] SoftCopy(Artwork art, int side)
    {
        // The resampled buffer is reused as the output, so no second byte array is needed.
        byte[] src = Resample(art.Pixels, art.Width, art.Height, side, side);
        float[][] channel = new float[3][];
        for (int c = 0; c < 3; c++)
        {
            channel[c] = new float[side * side];
            // With B8G8R8A8 byte order, c = 0, 1 and 2 are blue, green and red; alpha is never
            // blurred.
            for (int i = 0; i < side * side; i++) channel[c][i] = src[i * 4 + c];
            // Repeating a box blur four times gives a smooth, nearly Gaussian falloff instead of
            // the hard edges of a single box.
            for (int pass = 0; pass < 4; pass++) BoxBlur(channel[c], side, side, 36);
        }
        for (int i = 0; i < side * side; i++)
        {
            // Blurred floats are rounded and clamped so rounding can never wrap a value past 255
            // or below 0.
            for (int c = 0; c < 3; c++) src[i * 4 + c] = (byte)Math.Clamp(Math.Round(channel[c][i]), 0, 255);
            // Alpha is forced to 255, so the soft copy is always fully opaque, whatever
            // transparency the artwork had.
            src[i * 4 + 3] = 255;
        }
        return src;
    }
}
