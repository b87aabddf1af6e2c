/*
 * Shows one equal-width segment per name inside a tinted rounded border, with the picked segment
 * filled and its label in a medium weight. A tap on a different segment calls Set and raises
 * Changed; Set itself repaints every segment and raises nothing. EqualSegments sizes the row from
 * the widest label, capped to the control's width.
 */
namespace Needle.Ui.Mini;

using System;
using System.Collections.Generic;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Needle.Desktop;

using Windows.Foundation;

/// <summary>A segmented control: one segment per name, the picked one raised.</summary>
public sealed class Segmented : Grid
{
	readonly Look look;
	readonly List<(Border Part, TextBlock Label)> parts = [];
	public int Picked { get; private set; }

	public event Action<int>? Changed;

	public Segmented(Look look, double width, int picked, params string[] names)
	{
		this.look = look;
		Width = width;
		Height = 20;
		// The cap leaves room for the border's 1.5-pixel padding on each side.
		var row = new EqualSegments { Cap = width - 3 };
		Children.Add(new Border
		{
			HorizontalAlignment = HorizontalAlignment.Center, CornerRadius = new(6),
			Background = look.PrimaryBrush(look.Dark ? 0.1 : 0.06), Padding = new(1.5),
			Child = row,
		});
		for (var i = 0; i < names.Length; i++)
		{
			var label = Kit.Text(names[i], 11, Kit.Regular, look.Label, false);
			label.HorizontalAlignment = HorizontalAlignment.Center;
			label.VerticalAlignment = VerticalAlignment.Center;
			// An invisible copy in the heavier Medium weight sits under the label, so each segment
			// is measured for its picked weight and keeps its width when selected.
			var fit = Kit.Text(names[i], 11, Kit.Medium, look.Label, false);
			fit.Opacity = 0;
			fit.VerticalAlignment = VerticalAlignment.Center;
			var part = new Border { CornerRadius = new(4.5), BorderThickness = new(0.5), Child = new Grid { Children = { fit, label } } };
			var index = i;
			Kit.Tap(part, () => { if (index != Picked) { Set(index); Changed?.Invoke(index); } });
			row.Children.Add(part);
			parts.Add((part, label));
		}
		Set(picked);
	}

	public void Set(int picked)
	{
		// Set has no early return and no range check: every segment is repainted, and an index
		// outside the names highlights none.
		Picked = picked;
		for (var i = 0; i < parts.Count; i++)
		{
			var on = i == picked;
			parts[i].Part.Background = on ? Look.Brush(look.Dark ? Look.White(0.24) : Colors.White) : new SolidColorBrush(Colors.Transparent);
			parts[i].Part.BorderBrush = Look.Brush(on && !look.Dark ? Look.Black(0.08) : Colors.Transparent);
			parts[i].Label.FontWeight = on ? Kit.Medium : Kit.Regular;
		}
	}

	/// <summary>Splits the available width evenly and sizes to the widest label.</summary>
	sealed class EqualSegments : Panel
	{
		const double Air = 20;
		public double Cap { get; init; } = double.PositiveInfinity;

		/// <summary>
		/// The zero check avoids dividing by zero when there are no children.
		/// </summary>
		double Share(double total) => Children.Count == 0 ? 0 : total / Children.Count;

		protected override Size MeasureOverride(Size available)
		{
			var widest = 0.0; var tallest = 0.0;
			foreach (var child in Children)
			{
				// The first pass measures at unbounded width to find each label's natural width.
				child.Measure(new(double.PositiveInfinity, available.Height));
				widest = Math.Max(widest, child.DesiredSize.Width);
				tallest = Math.Max(tallest, child.DesiredSize.Height);
			}
			// Takes the smallest of the cap, the offered width and room for every segment at the
			// widest label plus 20. Three segments with widest 40 want 180, so in a 150-wide
			// control the cap of 147 wins, giving each segment 49.
			var width = Math.Min(Math.Min(Cap, available.Width), Children.Count * (widest + Air));
			// The second pass measures each child at its equal share.
			foreach (var child in Children) child.Measure(new(Share(width), available.Height));
			return new(width, double.IsInfinity(available.Height) ? tallest : available.Height);
		}

		protected override Size ArrangeOverride(Size final)
		{
			var share = Share(final.Width);
			// Each child gets an equal slice, left to right in insertion order.
			for (var i = 0; i < Children.Count; i++) Children[i].Arrange(new(i * share, 0, share, final.Height));
			return final;
		}
	}
}
