/*
 * Two thin bars for the mini layout. PeakBar is a level meter whose fill is scaled by ScaleX from
 * its left edge. Take multiplies the peak by the clamped volume, shows zero when muted, and lets
 * falling levels decay gradually. CapsuleBar is a slider. Pressing or moving the pointer maps its
 * x position to a value from 0 to 1 and raises Changed. Releasing the pointer or losing capture
 * ends the drag. Both of its borders animate their height between 4 and 6.
 */
namespace Needle.Ui;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Look=Needle.Ui.Mini.Look;
using ISlide=Needle.Ui.Mini.ISlide;

internal sealed class PeakBar:Grid {
	readonly ScaleTransform scale;
	double shown;
	public string Key{get;init;}=""; public double Volume{get;set;}=1; public bool Muted{get;set;}
	public PeakBar(Look look,bool compact) {
		Height=compact?2:2.5; Margin=compact?new(0):new(7.5,1,7.5,0);
		Children.Add(new Border{CornerRadius=new(1.25),Background=look.PrimaryBrush(compact?0.08:0.07)});
		// Origin (0, 0.5) makes the fill grow from the left edge.
		Children.Add(new Border{CornerRadius=new(1.25),Background=compact?look.PrimaryBrush(.55):Look.Brush(Windows.UI.Color.FromArgb(150,look.Accent.R,look.Accent.G,look.Accent.B)),RenderTransform=scale=new(),RenderTransformOrigin=new(0,.5)});
	}
	/// <summary>
	/// Rises show at once, falls drop at most 0.1 per call: shown 0.8, new level 0.3 gives 0.7.
	/// Passing at jumps straight to the level.
	/// </summary>
	public void Take(double peak,bool at=false) { var t=Muted?0:Math.Clamp(peak,0,1)*Math.Clamp(Volume,0,1); shown=at||t>=shown?t:Math.Max(t,shown-.1); scale.ScaleX=shown; }
}

// Draggable level: a thin track with a filled part up to the value, which thickens while held.
// Takes the pointer the tap put down so it never loses the drag halfway.
internal sealed class CapsuleBar:Grid,ISlide {
	readonly Border track,fill;
	public double Value{get;private set;}
	public bool Dragging{get;private set;}
	public event Action<double>? Changed;
	public CapsuleBar(Look look,double value) {
		Height=16;
		Background=new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
		track=new Border{Height=4,CornerRadius=new(3),Background=look.PrimaryBrush(.25),VerticalAlignment=VerticalAlignment.Center};
		fill=new Border{Height=4,CornerRadius=new(3),Background=look.PrimaryBrush(.9),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center};
		Children.Add(track); Children.Add(fill);
		Set(value);
		// The fill width is in pixels, so it is recomputed from the stored fraction after a
		// resize.
		SizeChanged+=(_,_)=>Set(Value);
		PointerPressed+=(_,e)=>{ Dragging=true; Thick(true); CapturePointer(e.Pointer); Drag(e.GetCurrentPoint(this).Position.X); e.Handled=true; };
		PointerMoved+=(_,e)=>{ if(Dragging) Drag(e.GetCurrentPoint(this).Position.X); };
		PointerReleased+=(_,e)=>{ Let(); ReleasePointerCaptures(); e.Handled=true; };
		PointerCaptureLost+=(_,_)=>Let();
	}
	/// <summary>
	/// Guarded because a release also ends capture, so the shrink runs only once.
	/// </summary>
	void Let(){ if(!Dragging) return; Dragging=false; Thick(false); }
	void Thick(bool held) {
		foreach(var bar in new[]{track,fill}) {
			// EnableDependentAnimation is needed for a Height animation to play at all.
			var anim=new DoubleAnimation{To=held?6:4,Duration=TimeSpan.FromSeconds(.15),EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut},EnableDependentAnimation=true};
			Storyboard.SetTarget(anim,bar); Storyboard.SetTargetProperty(anim,"Height");
			var story=new Storyboard(); story.Children.Add(anim); story.Begin();
		}
	}
	/// <summary>
	/// Zero width means no layout yet; changes under 0.001 are ignored. Example: x 150 on a
	/// 300-wide bar gives 0.5.
	/// </summary>
	void Drag(double x) { if(ActualWidth<=0) return; var v=Math.Clamp(x/ActualWidth,0,1); if(Math.Abs(v-Value)<.001) return; Set(v); Changed?.Invoke(v); }
	/// <summary>
	/// Fires Changed with the given value without moving the fill.
	/// </summary>
	internal void Raise(double v){ Changed?.Invoke(v); }
	/// <summary>
	/// Does not raise Changed; the fill is kept at least as wide as it is tall, so a value of 0
	/// still shows a small rounded cap.
	/// </summary>
	public void Set(double v) { Value=v; fill.Width=Math.Max(fill.Height,ActualWidth*v); }
}
