/*
 * Joins a header and a control in one templated field, pointing the template's PART_Label at the
 * control so that its access key focuses the control and the control's LabeledBy names the label.
 * The link is rebuilt whenever the template, content, header or Target changes, because any of
 * them can change which element the label serves. The label column width is an inherited attached
 * property, so a value set on a container reaches every field inside it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// A header and its control as one form field: the header is the visible label of the control, and the
/// control's accessible name is adopted from that labelling element.
/// The label column width is one inherited value, <see cref="LabelWidthProperty"/>, which a dialog can
/// change where longer labels want the room.
///
/// The header is a <see cref="Label"/>, and WPF synthesises the visible caption's access key from its single
/// underline. Bind <see cref="Target"/> when the labelled control is not the visual sibling associated with
/// the content. The associated content or the bound target may set
/// <see cref="AutomationProperties.LabeledByProperty"/> explicitly instead. This per-field relationship keeps
/// keyboard and screen-reader focus on the actual control rather than on the FormField wrapper.
/// </summary>
[TemplatePart(Name = PartLabel, Type = typeof(Label))]
public sealed class FormField : HeaderedContentControl
{
    private const string PartLabel = "PART_Label";

    /// <summary>
    /// Inherits lets a width set on a panel or dialog flow down to every nested field; the default
    /// column is 192 device-independent pixels.
    /// </summary>
    public static readonly DependencyProperty LabelWidthProperty = DependencyProperty.RegisterAttached(
        "LabelWidth", typeof(GridLength), typeof(FormField), new FrameworkPropertyMetadata(
            new GridLength(192), FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        nameof(Target), typeof(UIElement), typeof(FormField), new PropertyMetadata(
            null, static (d, _) => ((FormField)d).UpdateLabelTarget()));

    private Label? _label;

    public GridLength LabelWidth
    {
        get => (GridLength)GetValue(LabelWidthProperty);
        set => SetValue(LabelWidthProperty, value);
    }

    /// <summary>
    /// The element named by this visible field label. Set when the control does not continue the local
    /// keyboard order after the label (for example a grid cell, whose next visual sibling is another
    /// column).
    /// </summary>
    public UIElement? Target
    {
        get => (UIElement?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public static GridLength GetLabelWidth(DependencyObject element)
        => (GridLength)element.GetValue(LabelWidthProperty);

    public static void SetLabelWidth(DependencyObject element, GridLength value)
        => element.SetValue(LabelWidthProperty, value);

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // A template without a Label named PART_Label leaves _label null, and UpdateLabelTarget
        // then does nothing for this field.
        _label = GetTemplateChild(PartLabel) as Label;
        UpdateLabelTarget();
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        UpdateLabelTarget();
    }

    protected override void OnHeaderChanged(object oldHeader, object newHeader)
    {
        base.OnHeaderChanged(oldHeader, newHeader);
        UpdateLabelTarget();
    }

    private void UpdateLabelTarget()
    {
        if (_label is null) return;

        // Target wins when bound, else the content if it is a UIElement; text content, or no
        // header at all, leaves the label with no target.
        var labelTarget = Header is not null
            ? Target ?? Content as UIElement
            : null;

        // Do not disturb a label relationship deliberately declared on the target. Otherwise keep only the
        // value assigned here automatic and replace it when the bound target changes.
        if (_label.Target is UIElement previousTarget
            && !ReferenceEquals(previousTarget, labelTarget)
            && AutomationProperties.GetLabeledBy(previousTarget) == _label)
            previousTarget.ClearValue(AutomationProperties.LabeledByProperty);

        _label.Target = labelTarget;
        // Any LabeledBy already present is kept and only an empty one is filled, which is why the
        // clearing step above removes only values that point at this label.
        if (labelTarget is not null && AutomationProperties.GetLabeledBy(labelTarget) is null)
            AutomationProperties.SetLabeledBy(labelTarget, _label);
    }
}
