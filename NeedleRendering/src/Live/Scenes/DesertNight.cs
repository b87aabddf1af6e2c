namespace Needle.Rendering.Live.Scenes;

using System.Text.Json;
using Needle.Live;
using Vortice.Direct3D11;
using static Vortice.Direct3D11.ResourceUsage;

/// <summary>The desert at night: low ridges under the star band, its stars twinkling and now and then a meteor,
/// and the windward slope of the nearest dune with sand drifting up it; the sand in the air is blown off the
/// crests by a wind that swells with the music and gusts on its beats.</summary>
public sealed class DesertNight : LivePainting {
  public static LiveScene Make(LiveGpu gpu) => new DesertNight(gpu);

  public DesertNight(LiveGpu gpu) : base(gpu, "desert", "LiveDesert.jpg", Source, "desert_fragment") {
    // The constant buffer is laid out as Uniforms, and its float4s match DesertU in the shader in
    // order.
    uniforms = gpu.Constants<Uniforms>();
    grainVertex = gpu.Vertex("desert", Source, "grain_vertex");
    grainPixel  = gpu.Pixel("desert", Source, "grain_fragment");
    BlendDescription blend = default;
    // The sand is premultiplied by its alpha, so it is added over the picture scaled by 1 − alpha.
    // The target's own alpha is kept as it is.
    blend.RenderTarget[0] = new RenderTargetBlendDescription {
      BlendEnable = true, SourceBlend = Blend.One, DestinationBlend = Blend.InverseSourceAlpha, BlendOperation = BlendOperation.Add,
      SourceBlendAlpha = Blend.Zero, DestinationBlendAlpha = Blend.One, BlendOperationAlpha = BlendOperation.Add,
      RenderTargetWriteMask = ColorWriteEnable.All };
    over = gpu.Device.CreateBlendState(blend);
    (grains, grainView) = gpu.StructuredBuffer(Scatter(), 16);   // a float4 each, four to a grain
    // the air starts as a light breeze, and its history with it
    air = 0.2f;
    // The shader reads all 128 slots from the first frame, so each starts at the light breeze
    // rather than at zero.
    Array.Fill(history, air);
  }

  /// <summary>How many grains of sand are in the air, dealt over the crests.</summary>
  const int Grains = 32 * 1024;

  /// <summary>The air's history: how many slots it is kept in, 16 a wind-second (eight wind-seconds in all).</summary>
  const int Slots = 128;

  /// <summary>The picture's width for its height.</summary>
  const float Aspect = 2688f / 1520f;

  readonly ID3D11Buffer uniforms, grains;
  readonly ID3D11ShaderResourceView grainView;
  readonly ID3D11VertexShader grainVertex;
  readonly ID3D11PixelShader grainPixel;
  readonly ID3D11BlendState over;        // the sand over the picture (premultiplied alpha)

  /// <summary>
  /// A fixed seed makes the meteors' timing and paths repeat from run to run.
  /// </summary>
  readonly System.Random random = new(26112026);     // the meteors' chances
  double clock;                          // the desert's clock (seconds, wrapping a turn of 4096 s)
  double wind;                           // the wind's own clock, running at its pace (wrapping at 4096)
  float windRate = 1f;                   // this frame's pace: Speed, and how strong the wind is
  double ground;                         // how far the ground's drift has moved
  float bass, bassAverage, middle, top;  // the music's levels, smoothed
  float flare, gustPeak, gust;           // a swell's flare, where the current push is heading, how far it has got
  float breeze;                          // a slow wind that follows the music's loudness
  float air;                             // how strong the wind is this moment (the sand in the air reads it)
  readonly float[] history = new float[Slots];   // its strength by the wind's clock, a slot each sixteenth of a wind-second
  int lastSlot;                          // the slot of the last the wind's clock has reached
  int beats;

  /// <summary>
  /// A software device draws 8 K grains. After the shuffle in Scatter these still spread over all
  /// the crests.
  /// </summary>
  int Drawn => Gpu.Software ? 8 * 1024 : Grains;     // a software device draws a quarter of them

  /// <summary>The wind on the picture: to the right and a little up.</summary>
  static readonly System.Numerics.Vector2 Wind = new(0.9996f, -0.03f);

  /// <summary>The crests the wind lifts sand from: how much of the sand each gets, how strong and how large its
  /// wisps are, which side of the line they leave it on, whether they hide behind it, how they are lit, how far
  /// they lean downwind and their pace; the line in the picture's width and height (0…1).</summary>
  static readonly Crest[] Crests = {
    // the skyline's ridge, from its peak down to the right
    new Crest(1f, 1f, 1f, 1f, true, 0.85f, 6f, 1f, new System.Numerics.Vector2[] {
      new(0.24f, 0.5215f), new(0.25f, 0.522f), new(0.27f, 0.532f), new(0.3f, 0.549f), new(0.33f, 0.568f),
      new(0.36f, 0.592f), new(0.4f, 0.618f), new(0.45f, 0.646f), new(0.5f, 0.662f) }),
    // the skyline to the left of the peak
    new Crest(0.3f, 0.55f, 0.8f, 1f, true, 0.6f, 3f, 0.8f, new System.Numerics.Vector2[] {
      new(0f, 0.601f), new(0.05f, 0.585f), new(0.1f, 0.575f), new(0.15f, 0.557f), new(0.2f, 0.537f), new(0.236f, 0.523f) }),
    // the near dune's crest, up to the slip face
    new Crest(0.9f, 0.55f, 1.15f, 1f, true, 0.7f, 2.5f, 0.7f, new System.Numerics.Vector2[] {
      new(0f, 0.727f), new(0.05f, 0.707f), new(0.1f, 0.69f), new(0.15f, 0.673f), new(0.2f, 0.657f),
      new(0.25f, 0.641f), new(0.28f, 0.633f), new(0.298f, 0.628f) }),
    // the slip face's edge, from the near crest up to the peak
    new Crest(0.4f, 0.7f, 0.9f, -1f, false, 0.9f, 2f, 0.8f, new System.Numerics.Vector2[] {
      new(0.2995f, 0.626f), new(0.296f, 0.617f), new(0.29f, 0.607f), new(0.282f, 0.599f), new(0.272f, 0.592f),
      new(0.261f, 0.584f), new(0.25f, 0.576f), new(0.241f, 0.566f), new(0.235f, 0.551f), new(0.235f, 0.54f),
      new(0.236f, 0.528f), new(0.24f, 0.522f) }),
    // round the S and along the near dune's long crest
    new Crest(0.3f, 0.45f, 1f, 1f, true, 0.85f, 2.5f, 0.7f, new System.Numerics.Vector2[] {
      new(0.298f, 0.629f), new(0.289f, 0.632f), new(0.277f, 0.641f), new(0.27f, 0.652f), new(0.2665f, 0.666f),
      new(0.2665f, 0.68f), new(0.269f, 0.691f), new(0.275f, 0.7f), new(0.3f, 0.716f), new(0.35f, 0.726f),
      new(0.4f, 0.74f), new(0.5f, 0.756f), new(0.58f, 0.778f) }),
    // short ridges further off
    new Crest(0.35f, 0.8f, 0.35f, 1f, true, 0.75f, 2.5f, 1f, new System.Numerics.Vector2[] {
      new(0.6247f, 0.7144f), new(0.64f, 0.7105f), new(0.66f, 0.709f), new(0.68f, 0.714f) }),
    new Crest(0.35f, 0.8f, 0.35f, 1f, true, 0.75f, 2.5f, 1f, new System.Numerics.Vector2[] {
      new(0.6635f, 0.7265f), new(0.679f, 0.718f), new(0.7f, 0.7191f), new(0.72f, 0.722f), new(0.7409f, 0.7209f),
      new(0.7709f, 0.7333f), new(0.7913f, 0.7421f) }),
    new Crest(0.35f, 0.8f, 0.3f, 1f, true, 0.75f, 2.5f, 1f, new System.Numerics.Vector2[] {
      new(0.5551f, 0.6843f), new(0.5802f, 0.6796f), new(0.5996f, 0.6829f), new(0.62f, 0.6817f) }),
  };

  /// <summary>
  /// Side is ±1 and flips the normal across the line. Points are in 0…1 of the picture's width and
  /// height.
  /// </summary>
  sealed record Crest(float Weight, float Strength, float Scale, float Side, bool Hides, float Light, float Lean, float Pace, System.Numerics.Vector2[] Points);

  unsafe struct Uniforms {
    public System.Numerics.Vector4 View, Music, Air, Screen, MeteorA, MeteorB, MeteorT;
    /// <summary>
    /// Seven float4s come first, then 128 floats. These line up with the cbuffer's hist[32]
    /// float4s, four floats each, read as hist[i &gt;&gt; 2][i &amp; 3]. The struct is 624 bytes, a
    /// multiple of 16 as a constant buffer needs.
    /// </summary>
    public fixed float History[Slots];
  }

  /// <summary>Where each grain is born: spread along the crests by their length and weight, a little off their
  /// line. Each carries where it is born and where along the crests, which side it leaves on and whether it hides
  /// behind the crest, how often it leaves, how strong and how large it is, where the wind carries it, how it is
  /// lit and its pace: four float4s a grain, shuffled.</summary>
  static System.Numerics.Vector4[] Scatter() {
    // This is a fixed seed in its own Random, so the grains are laid out the same way on every
    // run, whatever the meteors draw.
    System.Random random = new(26112026);
    // the crests' shares follow their length on the picture (in picture heights) and their weight
    float[] lengths = Crests.Select(c => Length(c.Points)).ToArray();
    // This is the weighted length of all the crests; each crest's share of Grains is its own
    // weighted length divided by it.
    float total = Crests.Select((c, k) => lengths[k] * c.Weight).Sum();
    System.Numerics.Vector4[] grains = new System.Numerics.Vector4[Grains * 4];
    int at = 0;
    float born = 0f;
    for (int c = 0; c < Crests.Length; c++) {
      Crest crest = Crests[c];
      // x is scaled by Aspect so lengths and normals are measured in picture heights. The shader
      // divides by Aspect to get back to 0…1.
      System.Numerics.Vector2[] line = crest.Points.Select(p => new System.Numerics.Vector2(p.X * Aspect, p.Y)).ToArray();
      System.Numerics.Vector2[] across = new System.Numerics.Vector2[line.Length];
      for (int s = 0; s < line.Length; s++) {
        // The tangent comes from the two neighbouring points; at the ends it uses the one point
        // there is. Rotating it gives the normal, and Side picks which side of the line that
        // normal faces.
        System.Numerics.Vector2 tangent = System.Numerics.Vector2.Normalize(line[System.Math.Min(s + 1, line.Length - 1)] - line[System.Math.Max(s - 1, 0)]);
        across[s] = new System.Numerics.Vector2(tangent.Y, -tangent.X) * crest.Side;
      }
      // The last crest takes whatever is left, so the buffer always holds exactly Grains grains.
      int count = c == Crests.Length - 1 ? Grains - at : (int)System.MathF.Round(Grains * lengths[c] * crest.Weight / total);
      for (int i = 0; i < count; i++) {
        // One grain falls in each equal share of the length, at a random place within it. This
        // spreads grains evenly without clumping.
        float distance = (i + random.NextSingle()) / count * lengths[c];
        int segment = 0;
        float ran = distance;
        // The segment stops at Length − 2, so segment + 1 is always a valid point. A crest needs
        // at least two points.
        while (segment < line.Length - 2 && ran > System.Numerics.Vector2.Distance(line[segment], line[segment + 1])) {
          ran -= System.Numerics.Vector2.Distance(line[segment], line[segment + 1]);
          segment++;
        }
        // Rounding in the summed distances can leave ran a little past the last segment; clamping
        // keeps the grain on the line.
        float fraction = System.Math.Clamp(ran / System.Numerics.Vector2.Distance(line[segment], line[segment + 1]), 0f, 1f);
        System.Numerics.Vector2 place = System.Numerics.Vector2.Lerp(line[segment], line[segment + 1], fraction);
        System.Numerics.Vector2 side = System.Numerics.Vector2.Normalize(System.Numerics.Vector2.Lerp(across[segment], across[segment + 1], fraction));
        // A hiding crest offsets a grain by (r − 0.7) · 0.004, from −0.0028 to +0.0012. Most
        // grains sit just behind its line. Other crests only place grains outward, from 0 to
        // 0.003.
        place += side * (crest.Hides ? (random.NextSingle() - 0.7f) * 0.004f : random.NextSingle() * 0.003f);
        // The shader takes phase = frac(wind clock * breadth / 4096 + seed), so a grain leaves
        // every 4096 / breadth wind-seconds. Rounding to a whole number keeps the phase continuous
        // when the wind's clock wraps at 4096. For example, a draw of 0.5 gives 4096 / 1.4 =
        // 2925.7, which rounds to 2926, a period of about 1.4 s.
        float breadth = System.MathF.Round(4096 / (0.9f + random.NextSingle() * 1f));   // whole turns of the clock: it leaves its crest every 0.9 to 1.9 wind-seconds
        // z is the grain's place along all the crests laid end to end, with a gap of 3 between
        // crests (see below). The shader's sway and streamer noise read it, so neighbouring crests
        // don't share cells. x is in picture heights, and the shader delays the gust by x / Front
        // so a gust sweeps in from the left.
        grains[at * 4]     = new System.Numerics.Vector4(place.X, place.Y, born + distance, random.NextSingle());
        // The shader treats z > 0.5 as "hides behind its crest". w is a per-grain random, used as
        // h1 in grain_at.
        grains[at * 4 + 1] = new System.Numerics.Vector4(side.X, side.Y, crest.Hides ? 1 : 0, random.NextSingle());
        // y is the grain's strength. w is its lift threshold, so a weak wind lifts only the grains
        // with a low w.
        grains[at * 4 + 2] = new System.Numerics.Vector4(breadth, crest.Strength * (0.6f + 0.8f * random.NextSingle()), crest.Scale, random.NextSingle());
        // where the wind carries it: off the crest, leaning downwind
        System.Numerics.Vector2 drift = System.Numerics.Vector2.Normalize(side + Wind * crest.Lean);
        // z scales the grain's light and w its pace, taken straight from its crest.
        grains[at * 4 + 3] = new System.Numerics.Vector4(drift.X, drift.Y, crest.Light, crest.Pace);
        at++;
      }
      // The gap of 3 picture heights keeps the end of one crest and the start of the next in
      // different noise cells.
      born += lengths[c] + 3f;
    }
    // shuffled, so that any run of them spreads over all the crests
    for (int i = Grains - 1; i > 0; i--) {
      // This is a Fisher–Yates shuffle over groups of four float4s, one group per grain. A
      // software device draws only the first 8 K grains, and after the shuffle those still cover
      // every crest.
      int j = random.Next(i + 1);
      for (int k = 0; k < 4; k++) (grains[i * 4 + k], grains[j * 4 + k]) = (grains[j * 4 + k], grains[i * 4 + k]);
    }
    return grains;
  }

  // a line's length on the picture, in picture heights
  static float Length(System.Numerics.Vector2[] points) {
    float total = 0;
    // x is scaled by Aspect, as in Scatter, so this length matches the distances measured there.
    for (int i = 1; i < points.Length; i++) total += System.Numerics.Vector2.Distance(new System.Numerics.Vector2(points[i - 1].X * Aspect, points[i - 1].Y), new System.Numerics.Vector2(points[i].X * Aspect, points[i].Y));
    return total;
  }

  // the music's levels, the gusts they push, the wind's strength and its history, and the meteors
  public override void Step(LiveLevels levels, float dt) {
    float frames = LiveScene.Frames(dt);
    LiveMath.Follow(ref bass,   System.MathF.Min(levels.Bass, 1.3f),   0.95f, frames);
    LiveMath.Follow(ref middle, System.MathF.Min(levels.Mid, 1.3f),    0.96f, frames);
    LiveMath.Follow(ref top,    System.MathF.Min(levels.Treble, 1.3f), 0.90f, frames);
    float lift = 0f;
    // A change in the beat counter is taken as a new beat, even if frames were skipped. lift
    // carries that beat's strength for this frame only.
    if (levels.Beats != beats) { lift = levels.BeatStrength; beats = levels.Beats; }
    // This is a slow running mean, at about 2 % a frame. A rise in bass counts only against it.
    bassAverage += (bass - bassAverage) * System.MathF.Min(1f, 0.02f * frames);
    // Only bass more than 5 % above its mean pushes. For example, bass 0.8 over a mean of 0.5
    // gives (0.8 − 0.525) · 2.4 = 0.66, and 0.66^1.2 ≈ 0.61. The impulse is capped at 1.3.
    float impulse = System.MathF.Min(1.3f, System.MathF.Pow(System.MathF.Max(0f, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + lift * 0.5f);
    // a beat, or the flare rising past its threshold, pushes a gust
    float was = flare;
    // The flare falls by 0.88 a frame unit unless a stronger impulse replaces it.
    flare = System.MathF.Max(flare * System.MathF.Pow(0.88f, frames), impulse);
    // Only a rise through the 0.3 threshold counts, not the time spent above it, so a loud passage
    // gives a single push.
    bool impulsed = lift > 0f || (flare * Reaction > 0.3f && was * Reaction <= 0.3f);

    float seconds = dt * Speed;
    // The clock wraps at 4096 s. Every rate in the shaders is a whole number of turns of this
    // clock, so nothing jumps at the wrap.
    clock = (clock + seconds) % 4096;
    Time = (float)clock;
    // A new push never lowers a peak already under way. The peak is at most 1.3 · Reaction.
    if (impulsed) gustPeak = System.MathF.Max(gustPeak, System.MathF.Min(1.3f, 0.3f + 0.75f * System.MathF.Max(flare, lift)) * Reaction);
    gustPeak *= System.MathF.Exp(-seconds * 1.6f);
    // A gust rises with rate 9 and falls back with rate 2.2.
    gust += (gustPeak - gust) * System.MathF.Min(1f, seconds * (gustPeak > gust ? 9f : 2.2f));   // strong push, sinking back slower
    float breath = System.MathF.Min(1f, 0.7f * bassAverage + 0.4f * middle) * Reaction;         // the music's loudness
    breeze += (breath - breeze) * System.MathF.Min(1f, seconds * 0.4f);

    // the wind's breath: it swells and runs down over tens of seconds, at whole turns of the clock
    double cycleW = 0.0015339807878856412 * Time;   // one turn of the clock's 4096 s, in radians
    // The swell stays between 0.26 and 0.44. Breeze and gust add to it.
    float swell = 0.26f + 0.18f * (float)((0.5 + 0.5 * System.Math.Sin(cycleW * 131.0 + 1.3)) * (0.6 + 0.4 * System.Math.Sin(cycleW * 307.0 + 0.4)));
    air = swell + 0.22f * breeze + gust;
    // At air 0.2 the pace is 0.89 × Speed; at air 1 it is 1.25 × Speed.
    windRate = Speed * (0.8f + 0.45f * air);   // a wind's pace ties to its strength (the ground and the sand's stride move at it)
    // the wind's own clock: a stronger wind runs it faster
    wind = (wind + dt * windRate) % 4096d;
    // the air's history by the wind's clock, 16 slots a wind-second: the slots it has passed take the air of now
    int slot = ((int)System.Math.Floor(wind * 16)) & (Slots - 1);
    // A frame can pass several sixteenths of a wind-second, so every slot stepped over gets the
    // air of now. Without this, those slots would keep the air from one full turn of the ring
    // earlier, eight wind-seconds old. On the first frame lastSlot starts at 0.
    while (lastSlot != slot) { lastSlot = (lastSlot + 1) % Slots; history[lastSlot] = air; }
    history[slot] = air;
    // The shader's air_at blends slot i with slot (i + 1) % 128. Writing the next slot as well
    // means the current moment never blends towards an eight-second-old value.
    history[(slot + 1) % Slots] = air;   // and the next, which the shader reads between them
    // The ground's drift wraps at 1024.
    ground = (ground + dt * windRate * 0.55) % 1024;
    sinceMeteor += seconds; untilMeteor -= seconds;
    // A hard beat can fire a meteor no sooner than 12 s after the last one, with a 3 % chance
    // scaled by Reaction.
    bool struck = lift >= 0.65f && sinceMeteor > 12f && random.NextSingle() < 0.03f * Reaction;
    if (untilMeteor <= 0f || struck) Launch(System.MathF.Max(lift, 0.5f));
    // Age is capped at 10 s. Ages start at 10 and lives are at most 0.6 s, so an idle meteor stays
    // well past its end.
    for (int i = 0; i < 2; i++) meteorAge[i] = System.MathF.Min(10f, meteorAge[i] + seconds);
  }

  // the meteors, two at most: now and then one on a hard beat, otherwise one every 40 to 120 seconds
  readonly System.Numerics.Vector4[] meteorPath = new System.Numerics.Vector4[2];   // their paths on the picture (x0, y0, x1, y1)
  /// <summary>
  /// Both slots start aged 10 with a life of 1, so neither shows until one is launched.
  /// </summary>
  readonly float[] meteorAge = { 10, 10 }, meteorLife = { 1, 1 }, meteorBright = new float[2];
  float untilMeteor = 7.6f, sinceMeteor = 100f;

  void Launch(float strength) {
    float R() => random.NextSingle();
    // The slot with the larger age, the one finished longer ago, is reused. On a tie slot 0 is
    // reused.
    int slot = meteorAge[0] >= meteorAge[1] ? 0 : 1;   // the longer-spent one makes room
    // The head is placed in picture heights: x between 0.38 and 0.90 of the width, y between 0.07
    // and 0.27 of the height.
    System.Numerics.Vector2 head = new System.Numerics.Vector2((0.38f + 0.52f * R()) * Aspect, 0.07f + 0.20f * R());   // over the dunes, the star band
    // The angle runs from 0.30 to 1.05 rad, and its mirror keeps the same fall. sin stays positive
    // either way, so direction.Y is never zero in the division below.
    float theta = 0.30f + 0.75f * R();                 // falling, below horizontal
    if (R() < 0.5f) theta = MathF.PI - theta;          // half of them to the left
    System.Numerics.Vector2 direction = new(System.MathF.Cos(theta), System.MathF.Sin(theta));
    float length = 0.12f + 0.18f * R();
    // A tail that would reach past 0.44 of the picture's height is shortened to end there.
    if (head.Y + direction.Y * length > 0.44f) length = (0.44f - head.Y) / direction.Y;   // kept above 0.44 of the picture's height
    // The reach runs to 0.97 of the width going right, or to 0.32 going left.
    float reach = direction.X > 0 ? (0.97f * Aspect - head.X) / direction.X : (0.32f * Aspect - head.X) / direction.X;
    // The path is never shorter than 0.05, even where that floor would pass the limits above.
    length = System.MathF.Max(0.05f, System.MathF.Min(length, reach));   // and between 0.32 and 0.97 of its width
    System.Numerics.Vector2 tail = head + direction * length;
    // The path is stored back in 0…1 of the picture's width, as the shader's path.xy * (aspect, 1)
    // expects.
    meteorPath[slot] = new System.Numerics.Vector4(head.X / Aspect, head.Y, tail.X / Aspect, tail.Y);
    meteorAge[slot] = 0f;
    // A meteor lasts 0.25 to 0.6 s.
    meteorLife[slot] = 0.25f + 0.35f * R();
    // Brightness runs from 0.9 to 1.9, scaled from 0.8 to 1.2 by the beat's strength, clamped to
    // 0…1.
    meteorBright[slot] = (0.9f + 1.0f * R()) * (0.8f + 0.4f * System.Math.Clamp(strength, 0f, 1f));
    sinceMeteor = 0f; untilMeteor = 40f + 80f * R();
  }

  /// <summary>
  /// The value goes past 1 once the meteor is spent; the shader's life factor is zero from 1 on.
  /// </summary>
  float tc(int k) => meteorAge[k] / meteorLife[k]; // how far through itself each meteor is: 0 to 1

  public override unsafe void Draw(in LiveDraw d) {
    // The field order must match the shader's DesertU cbuffer: view, music, air, screen, the two meteors, their
    // times, then the air's history.
    var u = new Uniforms {
      View = new System.Numerics.Vector4(d.Aspect, PictureAspect, Time, Reaction),
      Music = new System.Numerics.Vector4(flare, bass, middle, top),
      Air = new System.Numerics.Vector4((float)wind, air, (float)ground, windRate / 60f),
      Screen = new System.Numerics.Vector4(d.Width, d.Height, (float)Grains / Drawn, 0),
      MeteorA = meteorPath[0], MeteorB = meteorPath[1],
      MeteorT = new System.Numerics.Vector4(tc(0), meteorBright[0], tc(1), meteorBright[1]) };
    for (int i = 0; i < Slots; i++) u.History[i] = history[i];
    Gpu.Set(uniforms, in u);
    // The picture goes first and opaque; the sand is laid over it.
    DrawPicture(d, uniforms);
    var ctx = d.Context;
    ctx.OMSetBlendState(over);
    ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleStrip);
    ctx.VSSetShader(grainVertex);
    ctx.VSSetConstantBuffer(0, uniforms);
    ctx.VSSetShaderResource(1, grainView);
    ctx.PSSetShader(grainPixel);
    ctx.PSSetConstantBuffer(0, uniforms);
    // Each grain is a four-vertex strip.
    ctx.DrawInstanced(4, (uint)Drawn, 0, 0);
    ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
    ctx.OMSetBlendState(Gpu.Opaque);
  }

  public override void Dispose() {
    // The scene's own resources are released before the base class releases its share.
    over.Dispose(); grainView.Dispose(); grains.Dispose(); uniforms.Dispose();
    base.Dispose();
  }

  // ---- the scene's shaders: the picture with its stars, meteors and drifting sand; the sand in the air as streaks ----
  const string Source = @"struct FilmOut { float4 position : SV_Position; float2 uv : TEXCOORD0; };

FilmOut film_fullscreen(uint vid : SV_VertexID) {
    float2 p = float2((vid << 1) & 2, vid & 2);
    FilmOut o;
    o.position = float4(p * 2.0 - 1.0, 0.0, 1.0);
    o.uv = float2(p.x, 1.0 - p.y);
    return o;
}
float hash21(float2 p) {
    p = frac(p * float2(123.34, 456.21));
    p += dot(p, p + 45.32);
    return frac(p.x * p.y);
}
float liveHash(int2 c) {
    uint2 q = asuint(c) * uint2(1597334673u, 3812015801u);
    uint n = (q.x ^ q.y) * 1597334673u;
    return float(n) * (1.0 / 4294967295.0);
}
float noise(float2 p) {
    float2 i = floor(p), f = p - i;
    int2 c = int2(i);
    float2 u = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(liveHash(c), liveHash(c + int2(1, 0)), u.x),
                lerp(liveHash(c + int2(0, 1)), liveHash(c + int2(1, 1)), u.x), u.y);
}
float fbm(float2 p) {
    float v = 0.0, a = 0.5;
    [unroll] for (int i = 0; i < 4; i++) { v += a * noise(p); p = p * 2.03 + 17.1; a *= 0.5; }
    return v;
}
float2 liveDrift(float t, float k, float heading) {
    float a = t * (6.2831853 / 4096.0) + heading;
    float r = k * 4096.0 / 6.2831853;
    return (float2(cos(a), sin(a)) - float2(cos(heading), sin(heading))) * r;
}
Texture2D pic : register(t0);
SamplerState ps : register(s0);

// the screen's uv (0…1 from the top left) to the picture's: the picture fills the screen (aspect: the
// screen's width for its height; picture: the picture's), cut at the sides or at the top and bottom round
// its middle — moved only as far as it takes to keep `subject` (its corners: left, top, right, bottom) on
// the screen, never past the picture's edges (25.11.2026, review: cut round the middle, a portrait monitor
// lost the moon and half the black hole; on a usual monitor the painting stays as it was composed)
void painting_window(float aspect, float picture, float4 subject, out float2 middle, out float2 size) {
    size = aspect > picture ? float2(1.0, picture / aspect) : float2(aspect / picture, 1.0);
    middle = max(0.5, subject.zw - size * 0.5);
    middle = min(middle, subject.xy + size * 0.5);
    // a subject bigger than the screen: its middle
    middle = (subject.zw - subject.xy > size) ? (subject.xy + subject.zw) * 0.5 : middle;
    middle = clamp(middle, size * 0.5, 1.0 - size * 0.5);
}
float2 painting_cover(float2 uv, float aspect, float picture, float4 subject) {
    float2 middle, size;
    painting_window(aspect, picture, subject, middle, size);
    return middle + (uv - 0.5) * size;
}
// and back: where a place on the picture is on the screen (for what a scene draws over its picture)
float2 painting_uncover(float2 at, float aspect, float picture, float4 subject) {
    float2 middle, size;
    painting_window(aspect, picture, subject, middle, size);
    return (at - middle) / size + 0.5;
}

// the film's ACES curve (LiveShaders.Film, `aces`) run backwards: the value the film turns into `c` on the
// screen, so the picture comes out as it was painted (what is added after this is light past it: it glows)
float3 painting_unfilm(float3 c) {
    c = clamp(c, 0.0, 0.985);
    const float a = 2.51, b = 0.03, cc = 2.43, d = 0.59, e = 0.14;
    float3 qa = a - cc * c, qb = b - d * c, qc = -e * c;
    return (-qb + sqrt(qb * qb - 4.0 * qa * qc)) / (2.0 * qa);
}

float painting_luma(float3 c) { return dot(c, float3(0.2126, 0.7152, 0.0722)); }

// the picture's stars: small points brighter than what is round them (the mip four steps down is the
// picture 16 times smaller — a star is gone from it), each twinkling at its own pace. Its rates are whole
// turns in the clock's 4096 s, so it doesn't jump when the clock comes round. `where`: 0…1, where to look
// for them; `lively`: how much they twinkle.
float3 painting_stars(float3 c, float2 at, float clock, float where, float lively) {
    float blur = painting_luma(pic.SampleLevel(ps, at, 4.0).rgb);
    float star = saturate((painting_luma(c) - blur - 0.05) * 5.0) * where;
    if (star <= 0.0) return c;
    float2 size = float2(2688.0, 1520.0) / 3.0;
    float h = liveHash(int2(floor(at * size)));
    float rate = (6.2831853 / 4096.0) * (600.0 + floor(h * 1400.0));
    float twinkle = 0.5 + 0.5 * sin(clock * rate + h * 40.0);
    return c * (1.0 + star * (twinkle * 1.7 - 0.75) * lively);
}
cbuffer DesertU : register(b0) {
    float4 view, music, air, screen, meteorA, meteorB, meteorT;
    float4 hist[32];
};
StructuredBuffer<float4> grains : register(t1);

// one turn of the clock's 4096 s, in radians: every rate below is a whole number of these
static const float Turn = 6.2831853 / 4096.0;
// the picture's width for its height
static const float Aspect = 2688.0 / 1520.0;
// what a screen of another shape keeps: the peak and its crests, the Milky Way's heart
static const float4 Subject = float4(0.18, 0.30, 0.90, 0.88);
// the wind on the picture: to the right and a little up; how fast a gust sweeps along the crests from the
// left (picture heights a wind-second)
static const float2 Wind = float2(0.9996, -0.03);
static const float Front = 1.6;
// the middle of the lit slip face, whose light the sand in the air takes
static const float2 LitSand = float2(0.34, 0.64);
// how much one wisp hides of what is behind it, at its middle (a fine grain a little more)
static const float Opacity = 0.3;

// the sky's lower edge: the dunes' skyline across the picture
static const float2 Skyline[21] = {
    float2(0.0, 0.601), float2(0.05, 0.585), float2(0.10, 0.575), float2(0.15, 0.557), float2(0.20, 0.537),
    float2(0.240, 0.5215), float2(0.25, 0.522), float2(0.27, 0.532), float2(0.30, 0.549), float2(0.33, 0.568),
    float2(0.36, 0.592), float2(0.40, 0.617), float2(0.45, 0.641), float2(0.50, 0.660), float2(0.55, 0.668),
    float2(0.60, 0.672), float2(0.65, 0.684), float2(0.70, 0.690), float2(0.80, 0.704), float2(0.90, 0.707),
    float2(1.0, 0.710) };
// the windward slope's upper edge: its crest, round the S where the slip face comes down, along the long crest
static const float2 Slope[17] = {
    float2(0.0, 0.727), float2(0.05, 0.707), float2(0.10, 0.690), float2(0.15, 0.673), float2(0.20, 0.657),
    float2(0.25, 0.641), float2(0.262, 0.640), float2(0.2665, 0.672), float2(0.269, 0.691), float2(0.275, 0.700),
    float2(0.30, 0.716), float2(0.35, 0.726), float2(0.40, 0.740), float2(0.50, 0.756), float2(0.60, 0.786),
    float2(0.80, 0.818), float2(1.0, 0.846) };

float skyline_y(float x) {
    float y = Skyline[0].y;
    [unroll] for (int k = 1; k < 21; k++) {
        if (x >= Skyline[k - 1].x) y = lerp(Skyline[k - 1].y, Skyline[k].y, saturate((x - Skyline[k - 1].x) / (Skyline[k].x - Skyline[k - 1].x)));
    }
    return y;
}
float slope_y(float x) {
    float y = Slope[0].y;
    [unroll] for (int k = 1; k < 17; k++) {
        if (x >= Slope[k - 1].x) y = lerp(Slope[k - 1].y, Slope[k].y, saturate((x - Slope[k - 1].x) / (Slope[k].x - Slope[k - 1].x)));
    }
    return y;
}

// value noise whose y repeats every `period` cells (a clock that comes round runs along it)
float noise_wrap(float2 p, int period) {
    float2 i = floor(p), f = p - i;
    int2 c = int2(i);
    float2 u = f * f * (3.0 - 2.0 * f);
    int y0 = ((c.y % period) + period) % period, y1 = (y0 + 1) % period;
    return lerp(lerp(liveHash(int2(c.x, y0)), liveHash(int2(c.x + 1, y0)), u.x),
                lerp(liveHash(int2(c.x, y1)), liveHash(int2(c.x + 1, y1)), u.x), u.y);
}

// The small stars twinkle: a point brighter than the sky round it, not a big bright star (still bright half
// the picture's size) nor the Milky Way's glow; each star as one (the brightest texel near it, half the
// picture's size, is its name), flickering at three paces of its own between about one and five a second,
// more in the thicker air low over the dunes, where it also flashes a little colour.
float3 desert_stars(float3 c, float2 uv, float clock, float above) {
    float blur = painting_luma(pic.SampleLevel(ps, uv, 3.0).rgb);
    float star = saturate((painting_luma(c) - blur - 0.035) * 7.0);
    float big = saturate((painting_luma(pic.SampleLevel(ps, uv, 1.7).rgb) - blur - 0.07) * 6.0);
    float milky = smoothstep(0.10, 0.22, painting_luma(pic.SampleLevel(ps, uv, 5.0).rgb));
    star *= smoothstep(0.002, 0.012, above) * (1.0 - big) * (1.0 - 0.75 * milky);
    if (star <= 0.002) return c;
    int2 q = int2(uv * float2(1344.0, 760.0));
    float best = -1.0;
    int2 at = q;
    [unroll] for (int j = -1; j <= 1; j++) {
        [unroll] for (int k = -1; k <= 1; k++) {
            float l = painting_luma(pic.Load(int3(q + int2(k, j), 1)).rgb);
            if (l > best) { best = l; at = q + int2(k, j); }
        }
    }
    float h1 = liveHash(at), h2 = liveHash(at + int2(577, 191)), h3 = liveHash(at + int2(1031, 733));
    float s = 0.5 * sin(clock * Turn * (3500.0 + floor(h1 * 5000.0)) + h1 * 40.0)
            + 0.32 * sin(clock * Turn * (8000.0 + floor(h2 * 7000.0)) + h2 * 40.0)
            + 0.18 * sin(clock * Turn * (14000.0 + floor(h3 * 6000.0)) + h3 * 40.0);
    float low = 1.0 - smoothstep(0.0, 0.22, above);
    float amount = star * 0.3 * (1.0 + 1.3 * low);
    float3 tint = 1.0 + low * 0.25 * float3(sin(clock * Turn * 9100.0 + h2 * 30.0), sin(clock * Turn * 7300.0 + h3 * 30.0), sin(clock * Turn * 11900.0 + h1 * 30.0));
    return c * (1.0 + amount * s) * lerp(1.0, tint, star);
}

// A meteor (its path on the picture; how far through it is, how bright): a thin streak, its head running from
// one end to the other, the last part of its path trailing behind it as a fading tail; it flares up quickly
// and dies away over its second half.
float3 desert_meteor(float2 uv, float4 path, float2 t, float pixel) {
    if (t.y <= 0.0) return 0.0;
    float2 sq = float2(view.y, 1.0);
    float2 s = path.xy * sq, e = path.zw * sq, p = uv * sq;
    float k = t.x;
    float2 head = lerp(s, e, k), tail = lerp(s, e, max(0.0, k - 0.5));
    float2 ab = head - tail;
    float f = saturate(dot(p - tail, ab) / max(dot(ab, ab), 1e-9));
    float d = length(p - tail - ab * f) / pixel;
    if (d > 12.0) return 0.0;
    float streak = exp(-d * d / 0.7) + 0.1 * exp(-d * d / 10.0);
    float dh = length(p - head) / pixel;
    float glow = f * f * f * streak + 0.8 * exp(-dh * dh / 1.6);
    float life = smoothstep(0.0, 0.1, k) * (1.0 - smoothstep(0.55, 1.0, k));
    float3 tint = lerp(float3(1.0, 0.86, 0.72), float3(0.78, 1.0, 0.88), f * f);
    return tint * glow * life * t.y;
}

// The sand drifting up the windward slope (saltating, as sand does in a wind: a low haze of grains hopping
// along the ground in long streaks): where it passes, the ripples' shading softens and the sand is a touch
// lighter. The slope is seen in perspective (its distance from how far down the picture it is), the streaks
// running up it and a little to the right, slower far off; harder in a gust. (26.11.2026: thin streams along
// the wind were tried as well — in perspective they all point to where the wind goes, and near the crest they
// drew a starburst of rays, as if a light stood behind it.)
float3 desert_drift(float3 c, float2 uv) {
    float edge = slope_y(uv.x);
    float on = smoothstep(edge + 0.004, edge + 0.035, uv.y);
    if (on <= 0.0) return c;
    float z = 1.0 / max(uv.y - 0.56, 0.02);
    float2 g = float2((uv.x - 0.35) * view.y * z, z);
    static const float2 Up = float2(0.4104, 0.9119);
    float a = dot(g, Up), b = dot(g, float2(Up.y, -Up.x));
    float n1 = noise_wrap(float2(b * 4.5, a * 0.45 - air.z), 1024);
    float n2 = noise_wrap(float2(b * 10.0 + 11.0, a * 1.1 - air.z * 2.0), 1024);
    float sheet = smoothstep(0.42, 0.85, n1 * 0.65 + n2 * 0.35);
    // (thinning out far up the slope, where its streaks would be finer than a few pixels)
    float near = smoothstep(9.0, 4.0, z);
    float strength = sheet * on * near * saturate(0.2 + 0.6 * air.y);
    float3 smooth = pic.SampleLevel(ps, uv, 3.0).rgb;
    return lerp(c, smooth * 1.12 + float3(0.01, 0.008, 0.006), strength * 0.7);
}

float4 desert_fragment(FilmOut i) : SV_Target {
    float2 uv = painting_cover(i.uv, view.x, view.y, Subject);
    float2 gx = ddx(uv), gy = ddy(uv);
    float pixel = abs(gy.y) + 1e-6;
    float3 c = pic.SampleGrad(ps, uv, gx, gy).rgb;
    float3 light = 0.0;
    float above = skyline_y(uv.x) - uv.y;
    if (above > 0.0) {
        c = desert_stars(c, uv, view.z, above);
        light += desert_meteor(uv, meteorA, meteorT.xy, pixel);
        light += desert_meteor(uv, meteorB, meteorT.zw, pixel);
    } else {
        c = desert_drift(c, uv);
    }
    return float4(painting_unfilm(c) + light, 1.0);
}

// ---- the sand in the air ----

struct GrainOut {
    float4 position : SV_Position;
    float2 q : TEXCOORD0;       // pixels from the streak's middle: along it, across it
    float4 shape : TEXCOORD1;   // half the streak's length, its softness across and at its ends (pixels), -
    float4 light : TEXCOORD2;   // its colour, how opaque
};

// how strong the air was at a moment of the wind's clock (the history's slots, 16 a wind-second)
float air_at(float w) {
    float s = w * 16.0;
    float f = floor(s);
    int i0 = ((int(f) % 128) + 128) % 128;
    int i1 = (i0 + 1) % 128;
    return lerp(hist[i0 >> 2][i0 & 3], hist[i1 >> 2][i1 & 3], s - f);
}

// Where a grain is (picture heights) `tau` wind-seconds after it left the crest at the wind's clock `born`,
// lifted by air of strength `g`: up to the wind's speed in a fifth of a second, carried downwind, skimming
// low over the crest (most grains; a few thrown higher, so the plume thickens downwind), settling a little;
// swayed as the air pulses — a stretch of crest as one, so its filaments wave as wholes — and each a little
// its own way.
float2 grain_at(float tau, float born, float g, float4 g0, float4 g1, float4 g2, float4 g3) {
    float scale = g2.z;
    float h1 = g1.w, h3 = frac(g0.w * 7.13), h4 = frac(g0.w * 13.7);
    float2 n = g1.xy;
    float speed = 0.05 * g3.w * scale * (0.65 + 0.7 * g) * (0.75 + 0.5 * h1);
    float carried = speed * (tau - 0.2 * (1.0 - exp(-tau / 0.2)));
    float up = h3 * h3 * h3;
    float rise = scale * (0.0015 + 0.008 * up) * (0.5 + 0.9 * g) * (1.0 - exp(-tau / 0.3))
               + scale * 0.008 * up * (0.4 + 0.8 * g) * tau;
    float sink = 0.003 * scale * tau * tau;
    float2 p = g0.xy + g3.xy * carried + n * rise + float2(0.0, sink);
    // (the sway's cells 1.5 a wind-second: they come round with the wind's clock)
    float sway = noise_wrap(float2(g0.z * 1.5, born * 1.5), 6144) - 0.5;
    p += n * sway * 0.015 * scale * tau * (0.6 + 0.5 * g);
    p += (float2(h4, h1) - 0.5) * float2(0.008, 0.004) * scale * sqrt(tau);
    return p;
}

GrainOut grain_vertex(uint vid : SV_VertexID, uint iid : SV_InstanceID) {
    GrainOut o;
    o.position = float4(2.0, 2.0, 0.0, 1.0);
    o.q = 0.0;
    o.shape = 0.0;
    o.light = 0.0;
    float4 g0 = grains[iid * 4], g1 = grains[iid * 4 + 1], g2 = grains[iid * 4 + 2], g3 = grains[iid * 4 + 3];
    float clockW = air.x;
    float phase = frac(clockW * (g2.x / 4096.0) + g0.w);
    float tau = phase * (4096.0 / g2.x);
    float born = clockW - tau;
    // the air when it left (the gust reaching it from the left at the wind's pace)
    float g = air_at(born - g0.x / Front);
    // how many are lifted: a few in a breath of air, all of them in a gust
    float lifted = smoothstep(g2.w - 0.12, g2.w + 0.12, 0.14 + 0.6 * g);
    float fade = smoothstep(0.0, 0.04, phase) * exp(-tau * 1.5) * (1.0 - smoothstep(0.6, 1.0, phase));
    // the crest smokes in streamers: places along it where more sand is lifted, coming and going (3 cells a
    // wind-second, so they come round with its clock)
    float streamer = noise_wrap(float2(g0.z * 55.0, born * 3.0), 12288);
    bool fine = frac(g0.w * 3.7) < 0.3;
    float alpha = g2.y * lifted * fade * (0.55 + 0.45 * saturate(g)) * (0.2 + 1.8 * smoothstep(0.45, 0.85, streamer))
                * Opacity * screen.z * (fine ? 1.6 : 1.0);
    // (one too faint to show isn't drawn: the sprites' blending is what the veils cost)
    if (alpha < 0.003) return o;
    float2 p = grain_at(tau, born, g, g0, g1, g2, g3);
    float2 was = grain_at(max(0.0, tau - air.w), born, g, g0, g1, g2, g3);
    // once it sinks below its crest it is behind it
    if (g1.z > 0.5) alpha *= smoothstep(-0.0015, 0.003, dot(p - g0.xy, g1.xy));
    if (alpha < 0.003) return o;

    float2 middle, size;
    painting_window(view.x, view.y, Subject, middle, size);
    float2 a = ((p / float2(Aspect, 1.0) - middle) / size + 0.5) * screen.xy;
    float2 b = ((was / float2(Aspect, 1.0) - middle) / size + 0.5) * screen.xy;
    // its size for the picture's size on the screen: never under most of a pixel — fainter instead where the
    // picture is drawn small (the picker's card, Performance › Light), so the veils stay as thin as on a
    // big screen
    float k = screen.y / (1080.0 * size.y);
    alpha *= min(1.0, k * k / 0.64);
    k = max(0.8, k);
    float across = (fine ? 0.55 : 0.8 + 0.4 * g1.w) * k * lerp(0.7, 1.0, g2.z);
    float ends = (fine ? 0.8 : 3.0 + 4.0 * frac(g0.w * 5.3)) * k * lerp(0.5, 1.0, g2.z);
    float2 d = a - b;
    float len = length(d);
    float2 dir = len > 1e-3 ? d / len : Wind;
    float run = 0.5 * len;
    // (the same sand spread over a longer streak is fainter in each pixel)
    alpha *= (ends + 1.0) / (ends + 1.0 + len);
    if (alpha < 0.003) return o;
    float2 corner = float2((vid & 1) ? 1.0 : -1.0, (vid & 2) ? 1.0 : -1.0);
    float2 local = corner * float2(run + ends * 2.6, across * 2.6);
    float2 pos = (a + b) * 0.5 + dir * local.x + float2(-dir.y, dir.x) * local.y;
    o.position = float4(pos.x / screen.x * 2.0 - 1.0, 1.0 - pos.y / screen.y * 2.0, 0.0, 1.0);
    o.q = local;
    o.shape = float4(run, across, ends, 0.0);
    // lit as the sand facing the light is (the slip face's), a grain in the open air lit all round, a little
    // greyer in the starlight; the crest's own share of it (the far ones dimmer in the haze)
    float3 sand = painting_unfilm(pic.SampleLevel(ps, LitSand, 5.0).rgb);
    sand = lerp(sand, painting_luma(sand) * float3(0.92, 0.95, 1.0), 0.45) * g3.z;
    o.light = float4(sand * (fine ? 1.1 : 1.0), alpha);
    return o;
}

float4 grain_fragment(GrainOut i) : SV_Target {
    float along = max(abs(i.q.x) - i.shape.x, 0.0);
    float d2 = (along * along) / (i.shape.z * i.shape.z) + (i.q.y * i.q.y) / (i.shape.y * i.shape.y);
    float a = saturate(exp(-0.5 * d2) * i.light.a);
    return float4(i.light.rgb * a, a);
}";
}
