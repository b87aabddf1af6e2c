namespace Needle.Lock;

// Where the lock screen's pieces sit for one state.
public readonly record struct LockPlacement(
  bool OutputsVisible,
  double ColumnX,
  double CardTop,
  double CardWidth,
  double CardHeight,
  double CardZoom,
  double CardOpacity,
  double PlayerOpacity,
  LockPoint CoverCenter,
  double CoverSize,
  double CoverRouteOpacity,
  LockPoint CoverCutoutCenter,
  double CoverCutoutSize,
  double FrameHide,
  bool HintVisible,
  double SharedObjectsOpacity,
  double ClockOpacity);
