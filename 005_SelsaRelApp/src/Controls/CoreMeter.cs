/*
 * Draws one processor meter from a MonitorSample and an optional ProcessorHistory. PlanFor turns
 * the sample's layout, its mode and the DPI scale into a MeterPlan, and OnRender draws cell edges,
 * tracks and then the history area and line as frozen geometry. Each cache has its own key:
 * _planKey holds the plan and clears the guidelines, edges and tracks when it changes, _graphKey
 * holds the history graph, and _penKey holds the pen. A new sample always repaints, but
 * OnSampleChanged asks for a new measure only when the layout or the mode changes.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Documents;
using System.Windows.Media;
using SelsaRel.App.Services.Monitoring;

namespace SelsaRel.App.Controls;

/// <summary>One processor meter, drawn straight through a DrawingContext.
///
/// Cell edges, tracks and the history graph are cached as frozen
/// geometry, and the plan's guidelines keep edges crisp at any DPI.
/// Foreground binds straight through to the line pen.
///
/// Views, not state: redraw follows the sample and history it is given,
/// and it never touches the view model.</summary>
public sealed class CoreMeter : FrameworkElement
{
    /// <summary>
    /// AffectsRender repaints on every new sample, and OnSampleChanged adds a new measure when the
    /// layout or the mode differs.
    /// </summary>
    public static readonly DependencyProperty SampleProperty =
        DependencyProperty.Register(nameof(Sample), typeof(MonitorSample),
            typeof(CoreMeter),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSampleChanged));

    public static readonly DependencyProperty HistoryProperty =
        DependencyProperty.Register(nameof(History), typeof(ProcessorHistory),
            typeof(CoreMeter),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// This is read only while Sample is null: true reserves a 152 by 152 box and false measures to
    /// zero.
    /// </summary>
    public static readonly DependencyProperty ExpectsFiguresProperty =
        DependencyProperty.Register(nameof(ExpectsFigures), typeof(bool),
            typeof(CoreMeter),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Added as an owner of TextElement.Foreground with Inherits, so a Foreground set on an
    /// ancestor reaches the meter; LinePen uses it as the line brush.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(CoreMeter),
            new FrameworkPropertyMetadata(SystemColors.WindowTextBrush,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The three layer brushes are private and filled only through the resource references set in
    /// the constructor, so a changed resource repaints through AffectsRender.
    /// </summary>
    private static readonly DependencyProperty EdgeBrushProperty =
        DependencyProperty.Register(nameof(EdgeBrush), typeof(Brush),
            typeof(CoreMeter),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush),
            typeof(CoreMeter),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly DependencyProperty AreaBrushProperty =
        DependencyProperty.Register(nameof(AreaBrush), typeof(Brush),
            typeof(CoreMeter),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    private Brush EdgeBrush => (Brush)GetValue(EdgeBrushProperty);

    private Brush TrackBrush => (Brush)GetValue(TrackBrushProperty);

    private Brush AreaBrush => (Brush)GetValue(AreaBrushProperty);

    private MeterPlan _plan;
    /// <summary>
    /// The layout reference, mode and DPI scale that _plan was built for; a change in any one of
    /// them rebuilds the plan.
    /// </summary>
    private (ProcessorLayout, MeterMode, double) _planKey;
    /// <summary>
    /// The guidelines, edges and tracks are built lazily in OnRender and cleared by PlanFor, so
    /// they always match _plan.
    /// </summary>
    private GuidelineSet _guidelines;
    private StreamGeometry _edges;
    private StreamGeometry _tracks;
    private StreamGeometry _areas;
    private StreamGeometry _lines;
    /// <summary>
    /// The history reference, its Version and the plan the graph was traced from; any mismatch
    /// retraces _areas and _lines.
    /// </summary>
    private (ProcessorHistory, long, MeterPlan) _graphKey;
    private Pen _pen;
    /// <summary>
    /// The brush reference and thickness the cached pen was made with.
    /// </summary>
    private (Brush, double) _penKey;

    public CoreMeter()
    {
        SetResourceReference(EdgeBrushProperty, "UR.LineStrongBrush");
        SetResourceReference(TrackBrushProperty, "UR.Surface000Brush");
        SetResourceReference(AreaBrushProperty, "UR.LineBrush");
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        Focusable = false;
    }

    public MonitorSample Sample
    {
        get => (MonitorSample)GetValue(SampleProperty);
        set => SetValue(SampleProperty, value);
    }

    public ProcessorHistory History
    {
        get => (ProcessorHistory)GetValue(HistoryProperty);
        set => SetValue(HistoryProperty, value);
    }

    public bool ExpectsFigures
    {
        get => (bool)GetValue(ExpectsFiguresProperty);
        set => SetValue(ExpectsFiguresProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// The last plan built by measure or render, or null until one of them has run with a sample.
    /// </summary>
    public MeterPlan Plan => _plan;

    protected override Size MeasureOverride(Size availableSize)
    {
        var sample = Sample;
        if (sample is null) return ExpectsFigures ? new Size(152, 152) : new Size(0, 0);
        var plan = PlanFor(sample);
        return new Size(plan.Width, plan.Height);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var sample = Sample;
        if (sample is null) return;
        var plan = PlanFor(sample);
        // A plan with no cells returns before the guideline set is pushed, so there is no Pop left
        // to balance.
        if (plan.Cells.Count == 0) return;

        // The guidelines are pushed before any geometry so that every layer snaps to the plan's
        // edges; the Pop at the end closes them.
        drawingContext.PushGuidelineSet(_guidelines ??= Guidelines(plan));
        // Each layer is skipped while its resource brush is unresolved.
        if (GetValue(EdgeBrushProperty) is Brush edge)
            drawingContext.DrawGeometry(edge, null, _edges ??= Rectangles(plan, false));
        if (GetValue(TrackBrushProperty) is Brush track)
            drawingContext.DrawGeometry(track, null, _tracks ??= Rectangles(plan, true));

        var history = History;
        // The history is traced only if it has points, shares the sample's layout object and has
        // the plan's mode, so a history from another layout or mode is ignored.
        if (history is not null && history.Count > 0 && ReferenceEquals(history.Layout, sample.Layout) && history.Mode == plan.Mode)
        {
            // Example: a new sample that arrives with the same history object and Version redraws
            // the cached graph without tracing it again.
            if (_graphKey != (history, history.Version, plan)) BuildGraph(history, plan);
            if (GetValue(AreaBrushProperty) is Brush area && _areas is not null)
                drawingContext.DrawGeometry(area, null, _areas);
            // The pen is one device pixel wide: at a scale of 1.5 its thickness is 1/1.5, about
            // 0.667 DIPs.
            if (LinePen(plan.Scale) is Pen pen && _lines is not null)
                drawingContext.DrawGeometry(null, pen, _lines);
        }

        drawingContext.Pop();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        InvalidateMeasure();
        // A new DPI changes the scale in _planKey, so the next measure and render go through
        // PlanFor and get a rebuilt plan.
        InvalidateVisual();
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new CoreMeterAutomationPeer(this);

    private static void OnSampleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Measure and cached guidelines depend only on the layout and the
        // mode; any other change of the sample only repaints.
        var old = e.OldValue as MonitorSample;
        var next = e.NewValue as MonitorSample;
        // A null on either side also counts as a change, because measure switches between the
        // fallback size and the plan's size.
        if (old is null || next is null || !ReferenceEquals(old.Layout, next.Layout) ||
            MeterLayout.ModeOf(old) != MeterLayout.ModeOf(next)) ((CoreMeter)d).InvalidateMeasure();
    }

    private MeterPlan PlanFor(MonitorSample sample)
    {
        // Only the horizontal DPI scale is used, both for the plan and for the pixel unit and pen
        // thickness derived from it.
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var mode = MeterLayout.ModeOf(sample);
        // The layout is compared by reference, so an equal but new layout object still builds a
        // new plan.
        if (_plan is not null && ReferenceEquals(_planKey.Item1, sample.Layout) && _planKey.Item2 == mode && _planKey.Item3 == scale)
            return _plan;
        _plan = MeterLayout.Plan(sample.Layout, mode, scale);
        _planKey = (sample.Layout, mode, scale);
        // OnRender rebuilds these for the new plan; the history graph needs no reset here because
        // _graphKey includes the plan.
        _guidelines = null;
        _edges = null; _tracks = null;
        return _plan;
    }

    private void BuildGraph(ProcessorHistory history, MeterPlan plan)
    {
        var areas = new StreamGeometry();
        var lines = new StreamGeometry();
        using (var area = areas.Open())
        using (var line = lines.Open())
        {
            // The sink writes to both geometries at once while TraceHistory calls BeginRun, LineTo
            // and EndRun for each run of one cell's history.
            var sink = new GraphSink(area, line);
            // One device pixel in DIPs, handed to TraceHistory; at scale 2 it is 0.5.
            var unit = 1d / plan.Scale;
            foreach (var cell in plan.Cells)
                MeterLayout.TraceHistory(history, cell.Processor, cell.Inner, unit, ref sink);
        }
        // Freezing comes after both contexts are disposed at the end of the using blocks, which is
        // when their figures are committed.
        areas.Freeze(); lines.Freeze();
        _areas = areas; _lines = lines;
        // The key is stored only after both geometries are in place.
        _graphKey = (history, history.Version, plan);
    }

    private Pen LinePen(double scale)
    {
        // Without a Foreground brush no line is drawn, though the area still is.
        if (Foreground is not Brush brush) return null;
        var thickness = 1d / scale;
        if (_pen is not null && ReferenceEquals(_penKey.Item1, brush) && _penKey.Item2 == thickness) return _pen;
        var pen = new Pen(brush, thickness) { LineJoin = PenLineJoin.Bevel, StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
        // A brush that cannot be frozen leaves the pen unfrozen, but it is still cached under the
        // same key.
        if (pen.CanFreeze) pen.Freeze();
        _pen = pen;
        _penKey = (brush, thickness);
        return pen;
    }

    /// <summary>
    /// Builds one filled, closed figure per non-empty rectangle: Outer for the edges and Inner for
    /// the tracks. Because the tracks are filled after the edges, the edge brush shows only where
    /// Outer extends past Inner.
    /// </summary>
    private static StreamGeometry Rectangles(MeterPlan plan, bool inner)
    {
        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            foreach (var cell in plan.Cells)
            {
                var rectangle = inner ? cell.Inner : cell.Outer;
                if (rectangle.IsEmpty) continue;
                geometryContext.BeginFigure(new Point(rectangle.X, rectangle.Y), true, true);
                // The segments are unstroked because OnRender fills this geometry with no pen.
                geometryContext.LineTo(new Point(rectangle.Right, rectangle.Y), false, false);
                geometryContext.LineTo(new Point(rectangle.Right, rectangle.Bottom), false, false);
                geometryContext.LineTo(new Point(rectangle.X, rectangle.Bottom), false, false);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    private static GuidelineSet Guidelines(MeterPlan plan)
    {
        // The guideline positions come from the plan's X and Y lists, copied into arrays for
        // GuidelineSet.
        var guidelines = new GuidelineSet(System.Linq.Enumerable.ToArray(plan.GuidelinesX), System.Linq.Enumerable.ToArray(plan.GuidelinesY));
        guidelines.Freeze();
        return guidelines;
    }

    /// <summary>
    /// Writes each history run twice: as a filled area that is closed down to the baseline, and as
    /// an open line that is stroked only along the samples.
    /// </summary>
    private readonly struct GraphSink(StreamGeometryContext area, StreamGeometryContext line) : IHistoryGraphSink
    {
        public void BeginRun(double x, double y, double baseline)
        {
            // The area starts on the baseline and climbs to the first point; closing the figure
            // after EndRun runs the last edge back along the baseline.
            area.BeginFigure(new Point(x, baseline), true, true);
            area.LineTo(new Point(x, y), false, false);
            line.BeginFigure(new Point(x, y), false, false);
        }

        public void LineTo(double x, double y)
        {
            area.LineTo(new Point(x, y), false, false);
            // Line segments are stroked, while the area's segments are not.
            line.LineTo(new Point(x, y), true, false);
        }

        public void EndRun(double x, double baseline) => area.LineTo(new Point(x, baseline), false, false);
    }
}

/// <summary>
/// Reports the meter as a custom control; when no name is set through the base peer, its name comes
/// from MonitorText.CoreMeterName for the current sample.
/// </summary>
public sealed class CoreMeterAutomationPeer(CoreMeter owner) : FrameworkElementAutomationPeer(owner)
{
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;
    protected override string GetLocalizedControlTypeCore() => "processor meter";
    protected override string GetClassNameCore() => nameof(CoreMeter);
    protected override string GetNameCore()
    {
        var name = base.GetNameCore();
        return string.IsNullOrEmpty(name) ? MonitorText.CoreMeterName(((CoreMeter)Owner).Sample) : name;
    }
    protected override bool IsControlElementCore() => true;
    protected override bool IsContentElementCore() => true;
}
