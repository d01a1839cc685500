/*
 * Draws app lifecycle overlays on the chart and handles dragging of the highlighted time range.
 * Lifecycle drawing resolves a sorted list of Background and Foreground transitions. It pairs them
 * into shaded, hatched background sections and draws a dashed marker with a BG or FG badge at each
 * visible transition. Range dragging starts in TryBeginRangeSelectionDrag, which hit-tests the
 * handles and interior of the current highlight and stores the drag mode and offsets in fields.
 * Each later UpdateRangeSelectionDrag call rebuilds geometry from the stored highlight and writes
 * a new range through ApplyRangeSelection. CompleteRangeSelectionDrag or CancelRangeSelectionDrag
 * clears that shared drag state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melreto.Studio.Theming;
using Melreto.Studio.ViewModels;
using Melreto.Host.Rendering;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace Melreto.Studio.Controls;

internal sealed partial class MetricsChartView
{
	/// <summary>
	/// Paints are created once per call and shared by every section. Each section's time span is
	/// mapped to x and drawn full height within the bounds.
	/// </summary>
	private void DrawLifecycleBackgroundSections(
		SKCanvas canvas,
		SKRect bounds,
		IColorSet theme,
		DateTimeOffset visibleFromUtc,
		DateTimeOffset visibleToUtc)
	{
		// Returning before the paints are created skips all allocation when there is nothing to
		// draw.
		var transitions = ResolveLifecycleTransitions();

		if (transitions.Count == 0)
		{
			return;
		}

		using var backgroundPaint = new SKPaint
		{
			Style = SKPaintStyle.Fill,
			IsAntialias = true,
			Color = theme.Warning.ToSkColor().WithAlpha(34),
		};

		using var borderPaint = new SKPaint
		{
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1,
			IsAntialias = true,
			Color = theme.WarningBorder.ToSkColor().WithAlpha(120),
		};

		using var hatchPaint = new SKPaint
		{
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1,
			IsAntialias = true,
			Color = theme.Warning.ToSkColor().WithAlpha(54),
		};

		using var labelPaint = new SKPaint
		{
			IsAntialias = true,
			Color = theme.WarningForegroundStrong.ToSkColor().WithAlpha(185),
		};

		using var labelFont = new SKFont
		{
			Size = 10f,
		};

		foreach (var section in BuildLifecycleBackgroundSections(transitions, visibleFromUtc, visibleToUtc))
		{
			var left = MapToX(section.StartUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
			var right = MapToX(section.EndUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
			// Sections less than one pixel wide are skipped, such as a span that collapses to
			// almost nothing once clamped to the window.
			if (right - left < 1f)
			{
				continue;
			}

			DrawLifecycleBackgroundSection(
				canvas,
				new SKRect(left, bounds.Top, right, bounds.Bottom),
				backgroundPaint,
				borderPaint,
				hatchPaint,
				labelFont,
				labelPaint);
		}
	}

	/// <summary>
	/// One dashed line and one badge are drawn per transition, reusing the same paints across all
	/// transitions.
	/// </summary>
	private void DrawLifecycleTransitionMarkers(
		SKCanvas canvas,
		SKRect bounds,
		IColorSet theme,
		DateTimeOffset visibleFromUtc,
		DateTimeOffset visibleToUtc)
	{
		var transitions = ResolveLifecycleTransitions();

		if (transitions.Count == 0)
		{
			return;
		}

		using var borderPaint = new SKPaint
		{
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1.4f,
			IsAntialias = true,
			PathEffect = SKPathEffect.CreateDash([5f, 5f], 0),
		};

		using var badgeFillPaint = new SKPaint
		{
			Style = SKPaintStyle.Fill,
			IsAntialias = true,
			Color = theme.ChartTooltipBackground.ToSkColor(),
		};

		using var badgeBorderPaint = new SKPaint
		{
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1.2f,
			IsAntialias = true,
		};

		using var badgeTextPaint = new SKPaint
		{
			IsAntialias = true,
		};

		using var badgeTextFont = new SKFont
		{
			Size = 9.5f,
		};

		// Transitions outside the visible window, inclusive at both ends, are dropped rather than
		// pinned to the edge.
		foreach (var transition in transitions
			.Where(transition => transition.TimestampUtc >= visibleFromUtc && transition.TimestampUtc <= visibleToUtc))
		{
			var lifecycleColor = ResolveLifecycleStateColor(transition.State, theme);
			var x = MapToX(transition.TimestampUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
			// The paints are shared by every loop pass, so their colors must be reset for each
			// transition's state.
			borderPaint.Color = lifecycleColor.WithAlpha(160);
			canvas.DrawLine(x, bounds.Top, x, bounds.Bottom, borderPaint);

			badgeBorderPaint.Color = lifecycleColor.WithAlpha(215);
			badgeTextPaint.Color = lifecycleColor;
			DrawLifecycleStateBadge(
				canvas,
				bounds,
				x,
				bounds.Top + LifecycleMarkerTopInset,
				transition.State == AppLifecycleState.Background ? "BG" : "FG",
				badgeFillPaint,
				badgeBorderPaint,
				badgeTextPaint,
				badgeTextFont);
		}
	}

	/// <summary>
	/// A null list is treated as empty, and only Background and Foreground states survive the
	/// filter. OrderBy is stable, so equal timestamps keep their input order. ToArray gives each
	/// caller a fixed snapshot to iterate.
	/// </summary>
	private IReadOnlyList<SessionLifecycleTransition> ResolveLifecycleTransitions()
	{
		var transitions = LifecycleTransitions ?? [];
		if (transitions.Count == 0)
		{
			return [];
		}

		return transitions
			.Where(transition =>
				transition.State is AppLifecycleState.Background or AppLifecycleState.Foreground)
			.OrderBy(transition => transition.TimestampUtc)
			.ToArray();
	}

	/// <summary>
	/// Lazily pairs each Background with the next Foreground, clamping both ends to the window. A
	/// repeated Background while a section is open keeps the first start, and a Foreground with no
	/// open section is ignored. With a window of 10:00 to 11:00, Background at 09:50 and Foreground
	/// at 10:20 yield the section 10:00 to 10:20.
	/// </summary>
	private static IEnumerable<LifecycleBackgroundSection> BuildLifecycleBackgroundSections(
		IReadOnlyList<SessionLifecycleTransition> transitions,
		DateTimeOffset visibleFromUtc,
		DateTimeOffset visibleToUtc)
	{
		DateTimeOffset? sectionStartUtc = null;

		foreach (var transition in transitions)
		{
			switch (transition.State)
			{
				case AppLifecycleState.Background:
					if (sectionStartUtc is null)
					{
						sectionStartUtc = ClampToTimeRange(transition.TimestampUtc, visibleFromUtc, visibleToUtc);
					}
					break;

				case AppLifecycleState.Foreground:
					if (sectionStartUtc is { } startUtc)
					{
						var endUtc = ClampToTimeRange(transition.TimestampUtc, visibleFromUtc, visibleToUtc);
						// A pair lying wholly past one edge clamps to the same instant and yields
						// nothing.
						if (endUtc > startUtc)
						{
							yield return new LifecycleBackgroundSection(startUtc, endUtc);
						}

						sectionStartUtc = null;
					}
					break;
			}
		}

		// A Background with no following Foreground stays open and runs to the right edge of the
		// window, unless its start sits at that edge.
		if (sectionStartUtc is { } finalStartUtc && visibleToUtc > finalStartUtc)
		{
			yield return new LifecycleBackgroundSection(finalStartUtc, visibleToUtc);
		}
	}

	/// <summary>
	/// Draws in a fixed order: fill, then hatching, then border, then label. The border comes after
	/// the hatching so the lines do not cover it. Save and Restore limit the clip to the hatching,
	/// so the border stroke and label are not cut.
	/// </summary>
	private static void DrawLifecycleBackgroundSection(
		SKCanvas canvas,
		SKRect rect,
		SKPaint fillPaint,
		SKPaint borderPaint,
		SKPaint hatchPaint,
		SKFont labelFont,
		SKPaint labelPaint)
	{
		canvas.DrawRect(rect, fillPaint);

		canvas.Save();
		canvas.ClipRect(rect);
		// Lines rise one unit per unit across, 10 px apart. Starting a full height left of the
		// rect makes the first line end at the top-left corner, so the bottom-left corner is also
		// covered.
		for (var x = rect.Left - rect.Height; x < rect.Right; x += 10f)
		{
			canvas.DrawLine(x, rect.Bottom, x + rect.Height, rect.Top, hatchPaint);
		}
		canvas.Restore();

		canvas.DrawRect(rect, borderPaint);

		var label = "BACKGROUND";
		var labelWidth = labelFont.MeasureText(label, labelPaint);
		// The label needs 6 px of padding on each side; for example, a 60 px label needs a rect at
		// least 72 px wide.
		if (rect.Width >= labelWidth + 12f)
		{
			canvas.DrawText(
				label,
				rect.Left + 6f,
				rect.Top + labelFont.Size + 5f,
				labelFont,
				labelPaint);
		}
	}

	/// <summary>
	/// Places a 25 by 14 badge centered on x, clamped to stay 2 px inside the bounds. When the
	/// bounds are narrower than 29 px, the minimum would exceed the maximum and Math.Clamp would
	/// throw. The badge is then centered instead, or pinned at Left. For bounds from 0 to 20,
	/// maxBadgeX is -7, so badgeX becomes 0 + max(0, -2.5) = 0.
	/// </summary>
	private static void DrawLifecycleStateBadge(
		SKCanvas canvas,
		SKRect bounds,
		float x,
		float y,
		string label,
		SKPaint fillPaint,
		SKPaint borderPaint,
		SKPaint textPaint,
		SKFont textFont)
	{
		const float badgeInset = 2f;
		const float badgeWidth = 25f;
		const float badgeHeight = 14f;

		var minBadgeX = bounds.Left + badgeInset;
		var maxBadgeX = bounds.Right - badgeWidth - badgeInset;
		var badgeX = maxBadgeX >= minBadgeX
			? Math.Clamp(x - (badgeWidth / 2f), minBadgeX, maxBadgeX)
			: bounds.Left + Math.Max(0f, (bounds.Width - badgeWidth) / 2f);

		var badgeRect = new SKRect(badgeX, y, badgeX + badgeWidth, y + badgeHeight);
		canvas.DrawRoundRect(badgeRect, LifecycleMarkerCornerRadius, LifecycleMarkerCornerRadius, fillPaint);
		canvas.DrawRoundRect(badgeRect, LifecycleMarkerCornerRadius, LifecycleMarkerCornerRadius, borderPaint);

		var labelWidth = textFont.MeasureText(label, textPaint);
		var labelX = badgeRect.MidX - (labelWidth / 2f);
		// The baseline sits font size plus 1.75 below the top, which is 11.25 px into the 14 px
		// badge for the 9.5 px font.
		var labelY = badgeRect.Top + textFont.Size + 1.75f;
		canvas.DrawText(label, labelX, labelY, textFont, textPaint);
	}

	/// <summary>
	/// Background gets the warning color; every other state, Foreground included, gets the success
	/// color.
	/// </summary>
	private static SKColor ResolveLifecycleStateColor(AppLifecycleState state, IColorSet theme)
	{
		return state switch
		{
			AppLifecycleState.Background => theme.WarningForegroundStrong.ToSkColor(),
			_ => theme.SuccessForegroundStrong.ToSkColor(),
		};
	}

	private bool IsRangeSelectionDragActive => rangeSelectionDragMode != RangeSelectionDragMode.None;

	/// <summary>
	/// A right-button press never starts a drag. The drag also fails when there is no highlighted
	/// range or no visible window to build geometry from. On success, the mode and offsets are
	/// stored and the probe and annotation draft are cleared. The first update is applied at once.
	/// </summary>
	private bool TryBeginRangeSelectionDrag(SKTouchEventArgs e, SKRect bounds)
	{
		if (!IsRangeSelectionEnabled || e.MouseButton == SKMouseButton.Right)
		{
			return false;
		}

		if (!TryResolveRangeSelectionGeometry(bounds, out var geometry))
		{
			return false;
		}

		var clampedX = ClampToBounds(e.Location.X, bounds);
		var dragMode = ResolveRangeSelectionDragMode(clampedX, e.Location.Y, geometry);
		if (dragMode == RangeSelectionDragMode.None)
		{
			return false;
		}

		rangeSelectionDragMode = dragMode;
		rangeSelectionDragDuration = geometry.RangeEndUtc - geometry.RangeStartUtc;
		// The gap between the pointer and the grabbed handle line is kept, so the handle does not
		// jump under the pointer. For example, a grab 3 px right of the start line keeps that 3 px
		// gap for the whole drag.
		rangeSelectionHandleDragOffsetX = dragMode switch
		{
			RangeSelectionDragMode.Start => clampedX - geometry.RangeStartX,
			RangeSelectionDragMode.End => clampedX - geometry.RangeEndX,
			_ => 0f,
		};
		if (dragMode == RangeSelectionDragMode.Range)
		{
			var selectedRangeTimestampAtHit = MapToTimestamp(
				clampedX,
				bounds,
				geometry.VisibleFromUtc,
				geometry.VisibleToUtc);
			// The time from the range start to the grab point is stored. For a range of 10:00 to
			// 10:10 grabbed at 10:04, the offset is 4 minutes, so moving the pointer to 10:20
			// gives a start of 10:16.
			rangeSelectionDragOffset = selectedRangeTimestampAtHit - geometry.RangeStartUtc;
		}
		else
		{
			rangeSelectionDragOffset = TimeSpan.Zero;
		}
		// Clears the probe selection left by the press that began the drag.
		isPointerPressed = false;
		selectedProbeTimestampUtc = null;
		probeX = null;
		ClearAnnotationDraft();
		UpdateRangeSelectionDrag(clampedX, bounds);
		return true;
	}

	/// <summary>
	/// Geometry is rebuilt from the stored highlight on each move, so Start and End drags always
	/// pin the other edge at its latest value.
	/// </summary>
	private void UpdateRangeSelectionDrag(float x, SKRect bounds)
	{
		if (rangeSelectionDragMode == RangeSelectionDragMode.None
			|| !TryResolveRangeSelectionGeometry(bounds, out var geometry))
		{
			return;
		}

		switch (rangeSelectionDragMode)
		{
			case RangeSelectionDragMode.Start:
				UpdateRangeSelectionStartDrag(x, bounds, geometry);
				break;

			case RangeSelectionDragMode.End:
				UpdateRangeSelectionEndDrag(x, bounds, geometry);
				break;

			case RangeSelectionDragMode.Range:
				UpdateRangeSelectionRangeDrag(x, bounds, geometry);
				break;
		}
	}

	/// <summary>
	/// The release position is applied once more before the drag state is reset.
	/// </summary>
	private void CompleteRangeSelectionDrag(float x, SKRect bounds)
	{
		UpdateRangeSelectionDrag(x, bounds);
		CancelRangeSelectionDrag();
	}

	/// <summary>
	/// Only the drag fields are reset; the highlight keeps whatever range was last applied.
	/// </summary>
	private void CancelRangeSelectionDrag()
	{
		rangeSelectionDragMode = RangeSelectionDragMode.None;
		rangeSelectionDragOffset = TimeSpan.Zero;
		rangeSelectionDragDuration = TimeSpan.Zero;
		rangeSelectionHandleDragOffsetX = 0;
	}

	/// <summary>
	/// The start is capped at the minimum duration before the end. For a 30 s minimum and an end of
	/// 10:10:00, a pointer at 10:09:50 gives a start of 10:09:30.
	/// </summary>
	private void UpdateRangeSelectionStartDrag(float x, SKRect bounds, RangeSelectionGeometry geometry)
	{
		var startUtc = MapToTimestamp(
			ClampToBounds(x - rangeSelectionHandleDragOffsetX, bounds),
			bounds,
			geometry.VisibleFromUtc,
			geometry.VisibleToUtc);
		var maximumStartUtc = geometry.RangeEndUtc - minimumRangeSelectionDuration;
		if (startUtc > maximumStartUtc)
		{
			startUtc = maximumStartUtc;
		}

		ApplyRangeSelection(startUtc, geometry.RangeEndUtc, geometry.VisibleFromUtc, geometry.VisibleToUtc);
	}

	/// <summary>
	/// Mirrors the Start drag: the end is held at least the minimum duration after the fixed start.
	/// </summary>
	private void UpdateRangeSelectionEndDrag(float x, SKRect bounds, RangeSelectionGeometry geometry)
	{
		var endUtc = MapToTimestamp(
			ClampToBounds(x - rangeSelectionHandleDragOffsetX, bounds),
			bounds,
			geometry.VisibleFromUtc,
			geometry.VisibleToUtc);
		var minimumEndUtc = geometry.RangeStartUtc + minimumRangeSelectionDuration;
		if (endUtc < minimumEndUtc)
		{
			endUtc = minimumEndUtc;
		}

		ApplyRangeSelection(geometry.RangeStartUtc, endUtc, geometry.VisibleFromUtc, geometry.VisibleToUtc);
	}

	/// <summary>
	/// Uses the duration stored at drag start rather than the current geometry, so clamping at an
	/// edge does not shrink the range over successive moves. At an edge the range is shifted, not
	/// cut. With a window starting at 10:00 and a 10 minute range, a computed start of 09:55
	/// becomes 10:00 to 10:10.
	/// </summary>
	private void UpdateRangeSelectionRangeDrag(float x, SKRect bounds, RangeSelectionGeometry geometry)
	{
		var startUtc = MapToTimestamp(ClampToBounds(x, bounds), bounds, geometry.VisibleFromUtc, geometry.VisibleToUtc)
			- rangeSelectionDragOffset;
		var duration = rangeSelectionDragDuration < minimumRangeSelectionDuration
			? minimumRangeSelectionDuration
			: rangeSelectionDragDuration;
		var endUtc = startUtc + duration;

		if (startUtc < geometry.VisibleFromUtc)
		{
			startUtc = geometry.VisibleFromUtc;
			endUtc = startUtc + duration;
		}

		if (endUtc > geometry.VisibleToUtc)
		{
			endUtc = geometry.VisibleToUtc;
			startUtc = endUtc - duration;
		}

		ApplyRangeSelection(startUtc, endUtc, geometry.VisibleFromUtc, geometry.VisibleToUtc);
	}

	/// <summary>
	/// Orders the pair, then fits it into the window. A window no longer than the minimum becomes
	/// the whole selection, or a minimum-length span from its start if the window is empty or
	/// inverted. Otherwise a too-short range is widened forward, or backward when there is no room
	/// ahead. With a one minute minimum in 10:00 to 11:00, a request for 10:59:40 to 10:59:50
	/// becomes 10:58:50 to 10:59:50.
	/// </summary>
	private void ApplyRangeSelection(
		DateTimeOffset startUtc,
		DateTimeOffset endUtc,
		DateTimeOffset visibleFromUtc,
		DateTimeOffset visibleToUtc)
	{
		if (endUtc < startUtc)
		{
			(startUtc, endUtc) = (endUtc, startUtc);
		}

		var visibleDuration = visibleToUtc - visibleFromUtc;
		if (visibleDuration <= minimumRangeSelectionDuration)
		{
			startUtc = visibleFromUtc;
			endUtc = visibleToUtc > visibleFromUtc ? visibleToUtc : visibleFromUtc + minimumRangeSelectionDuration;
		}
		else
		{
			startUtc = ClampToTimeRange(startUtc, visibleFromUtc, visibleToUtc);
			endUtc = ClampToTimeRange(endUtc, visibleFromUtc, visibleToUtc);

			if (endUtc - startUtc < minimumRangeSelectionDuration)
			{
				if (startUtc + minimumRangeSelectionDuration <= visibleToUtc)
				{
					endUtc = startUtc + minimumRangeSelectionDuration;
				}
				else
				{
					startUtc = endUtc - minimumRangeSelectionDuration;
				}
			}
		}

		startUtc = startUtc.ToUniversalTime();
		endUtc = endUtc.ToUniversalTime();

		// When the start moves later, the end is written first; otherwise the start is written
		// first. If the old pair was ordered, the stored start never exceeds the stored end
		// between the two writes.
		if (HighlightedRangeStartUtc?.ToUniversalTime() is { } currentStartUtc
			&& startUtc > currentStartUtc)
		{
			HighlightedRangeEndUtc = endUtc;
			HighlightedRangeStartUtc = startUtc;
		}
		else
		{
			HighlightedRangeStartUtc = startUtc;
			HighlightedRangeEndUtc = endUtc;
		}
	}

	/// <summary>
	/// A null ChartState is read as empty, and prepared state is fetched only when there are
	/// metrics. The stored highlight is clamped into the visible window, ordered, widened to the
	/// minimum duration, and mapped to x.
	/// </summary>
	private bool TryResolveRangeSelectionGeometry(SKRect bounds, out RangeSelectionGeometry geometry)
	{
		geometry = default;

		var chartState = ChartState ?? HostMetricChartState.Empty;
		var preparedState = chartState.Metrics.Count > 0
			? GetPreparedState(chartState, bounds)
			: null;

		if (!TryResolveVisibleTimeRange(chartState, preparedState, out var visibleFromUtc, out var visibleToUtc)
			|| !HighlightedRangeStartUtc.HasValue
			|| !HighlightedRangeEndUtc.HasValue)
		{
			return false;
		}

		var minimumStartUtc = visibleFromUtc;
		var maximumEndUtc = visibleToUtc;
		var rangeStartUtc = ClampToTimeRange(HighlightedRangeStartUtc.Value.ToUniversalTime(), minimumStartUtc, maximumEndUtc);
		var rangeEndUtc = ClampToTimeRange(HighlightedRangeEndUtc.Value.ToUniversalTime(), minimumStartUtc, maximumEndUtc);
		if (rangeEndUtc < rangeStartUtc)
		{
			(rangeStartUtc, rangeEndUtc) = (rangeEndUtc, rangeStartUtc);
		}

		// Widening is skipped for a zero-length window, where no span can fit.
		if (rangeEndUtc - rangeStartUtc < minimumRangeSelectionDuration && maximumEndUtc > minimumStartUtc)
		{
			if (rangeStartUtc + minimumRangeSelectionDuration <= maximumEndUtc)
			{
				rangeEndUtc = rangeStartUtc + minimumRangeSelectionDuration;
			}
			else
			{
				rangeStartUtc = rangeEndUtc - minimumRangeSelectionDuration;
			}
		}

		var rangeStartX = MapToX(rangeStartUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
		var rangeEndX = MapToX(rangeEndUtc, visibleFromUtc, visibleToUtc, bounds.Left, bounds.Right);
		// Keeps RangeStartX no greater than RangeEndX for hit testing, whichever way MapToX runs.
		if (rangeEndX < rangeStartX)
		{
			(rangeStartX, rangeEndX) = (rangeEndX, rangeStartX);
		}

		geometry = new RangeSelectionGeometry(
			bounds,
			visibleFromUtc,
			visibleToUtc,
			rangeStartUtc,
			rangeEndUtc,
			rangeStartX,
			rangeEndX);
		return true;
	}

	/// <summary>
	/// Handle hits win over the interior. When both handle boxes contain the point, the nearer
	/// handle wins and ties go to Start. With handles at 100 and 110, a pointer at 106 is 6 away
	/// from the start and 4 from the end, so End is chosen.
	/// </summary>
	private static RangeSelectionDragMode ResolveRangeSelectionDragMode(
		float x,
		float y,
		RangeSelectionGeometry geometry)
	{
		var point = new SKPoint(x, y);
		var leftHandle = BuildRangeSelectionHandleHitRect(geometry.RangeStartX, geometry.Bounds);
		var rightHandle = BuildRangeSelectionHandleHitRect(geometry.RangeEndX, geometry.Bounds);
		var nearLeftHandle = leftHandle.Contains(point);
		var nearRightHandle = rightHandle.Contains(point);

		if (nearLeftHandle && nearRightHandle)
		{
			return Math.Abs(x - geometry.RangeStartX) <= Math.Abs(x - geometry.RangeEndX)
				? RangeSelectionDragMode.Start
				: RangeSelectionDragMode.End;
		}

		if (nearLeftHandle)
		{
			return RangeSelectionDragMode.Start;
		}

		if (nearRightHandle)
		{
			return RangeSelectionDragMode.End;
		}

		const float capsuleMinimumPartialWidth = 28f;
		// Interior dragging is offered only when the selection leaves more than 28 px uncovered at
		// either edge. A selection spanning nearly the whole chart therefore returns None for
		// interior presses.
		var hasPartialOverlay = geometry.RangeStartX > geometry.Bounds.Left + capsuleMinimumPartialWidth
			|| geometry.RangeEndX < geometry.Bounds.Right - capsuleMinimumPartialWidth;
		if (hasPartialOverlay
			&& geometry.Bounds.Contains(point)
			&& x > geometry.RangeStartX
			&& x < geometry.RangeEndX)
		{
			return RangeSelectionDragMode.Range;
		}

		return RangeSelectionDragMode.None;
	}

	/// <summary>
	/// Both boundary lines are drawn full height first, so the handles are painted over them.
	/// </summary>
	private void DrawRangeSelectionHandles(
		SKCanvas canvas,
		SKRect bounds,
		IColorSet theme,
		float selectedLeft,
		float selectedRight)
	{
		using var boundaryPaint = new SKPaint
		{
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 2.5f,
			IsAntialias = true,
			Color = theme.Accent.ToSkColor(),
		};

		using var handleFillPaint = new SKPaint
		{
			Style = SKPaintStyle.Fill,
			IsAntialias = true,
			Color = theme.PanelBackground.ToSkColor().WithAlpha(238),
		};

		using var handleStrokePaint = new SKPaint
		{
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1.5f,
			IsAntialias = true,
			Color = theme.Accent.ToSkColor(),
		};

		using var gripPaint = new SKPaint
		{
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 1.5f,
			IsAntialias = true,
			Color = theme.Accent.ToSkColor(),
			StrokeCap = SKStrokeCap.Round,
		};

		canvas.DrawLine(selectedLeft, bounds.Top, selectedLeft, bounds.Bottom, boundaryPaint);
		canvas.DrawLine(selectedRight, bounds.Top, selectedRight, bounds.Bottom, boundaryPaint);

		DrawRangeSelectionHandle(
			canvas,
			BuildRangeSelectionHandleRect(selectedLeft, bounds),
			handleFillPaint,
			handleStrokePaint,
			gripPaint);
		DrawRangeSelectionHandle(
			canvas,
			BuildRangeSelectionHandleRect(selectedRight, bounds),
			handleFillPaint,
			handleStrokePaint,
			gripPaint);
	}

	/// <summary>
	/// The grip is two vertical strokes placed RangeSelectionGripSpacing on each side of the
	/// handle's center, inset from its top and bottom.
	/// </summary>
	private static void DrawRangeSelectionHandle(
		SKCanvas canvas,
		SKRect handleRect,
		SKPaint handleFillPaint,
		SKPaint handleStrokePaint,
		SKPaint gripPaint)
	{
		const float handleRadius = 5f;

		canvas.DrawRoundRect(handleRect, handleRadius, handleRadius, handleFillPaint);
		canvas.DrawRoundRect(handleRect, handleRadius, handleRadius, handleStrokePaint);

		var gripTop = handleRect.Top + RangeSelectionGripInset;
		var gripBottom = handleRect.Bottom - RangeSelectionGripInset;
		canvas.DrawLine(handleRect.MidX - RangeSelectionGripSpacing, gripTop, handleRect.MidX - RangeSelectionGripSpacing, gripBottom, gripPaint);
		canvas.DrawLine(handleRect.MidX + RangeSelectionGripSpacing, gripTop, handleRect.MidX + RangeSelectionGripSpacing, gripBottom, gripPaint);
	}

	/// <summary>
	/// The drawn handle is 12 px wide and centered on x, but shifted to stay inside the bounds. It
	/// is inset 12 px from the top and bottom.
	/// </summary>
	private static SKRect BuildRangeSelectionHandleRect(
		float x,
		SKRect bounds)
	{
		const float handleWidth = 12f;
		const float handleInset = 12f;
		var left = ClampToRange(x - (handleWidth / 2f), bounds.Left, bounds.Right - handleWidth);
		return new SKRect(left, bounds.Top + handleInset, left + handleWidth, bounds.Bottom - handleInset);
	}

	/// <summary>
	/// The hit box is wider than the drawn handle and is not clamped. It reaches 28 px above and
	/// below the bounds, so handles at the chart edges stay easy to grab.
	/// </summary>
	private static SKRect BuildRangeSelectionHandleHitRect(
		float x,
		SKRect bounds)
	{
		const float handleHitWidth = 28f;
		const float handleHitHeight = 28f;
		return new SKRect(x - (handleHitWidth / 2f), bounds.Top - handleHitHeight, x + (handleHitWidth / 2f), bounds.Bottom + handleHitHeight);
	}
}
