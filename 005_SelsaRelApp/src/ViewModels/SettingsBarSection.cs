/*
 * Immutable values that describe the settings bar: a section holds a caption, flags and ordered
 * pill groups, and each group holds ordered pills. The SameAs methods on sections and groups
 * compare field by field down to the pills, where SettingsPill's record equality covers every
 * property. That lets a recompute with equal content be told apart from one that changes
 * something. Each pill carries the tab its click opens and builds its tooltip from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelsaRel.App.Controls;
using SelsaRel.App.Services;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// One group of pills - a caption and its row on the settings bar. Grouping is
/// a caption-and-row arrangement of its pills, never a nested pill which could
/// be mistaken for a choice.
/// </summary>
public sealed class SettingsPillGroup(string name, IReadOnlyList<SettingsPill> pills)
{
    public string Name { get; } = name;
    /// <summary>
    /// SameAs compares these with SequenceEqual, which uses the record's value equality, so the
    /// same pills in a different order, or a pill differing in any property, count as a change.
    /// </summary>
    public IReadOnlyList<SettingsPill> Pills { get; } = pills;

    /// <summary>Identical for the refresh's purposes - the same name and the same pills in the same order.</summary>
    public bool SameAs(SettingsPillGroup other)
        => Name == other.Name && Pills.SequenceEqual(other.Pills);

    public override string ToString() => Name;
}

/// <summary>
/// One section of the settings bar - everything one group of settings needs:
/// its caption and its groups of pills. <see cref="SameAs"/> is how a
/// recompute that changes nothing visible is told apart from one that does.
/// </summary>
public sealed class SettingsBarSection(
    string name,
    string caption,
    IReadOnlyList<SettingsPillGroup> groups,
    bool showDivider = false,
    bool hasExportAction = false)
{
    public string Name { get; } = name;
    public string Caption { get; } = caption;
    /// <summary>
    /// SameAs checks the counts first because Zip stops at the shorter list. Without that check, a
    /// section with an extra trailing group would compare equal.
    /// </summary>
    public IReadOnlyList<SettingsPillGroup> Groups { get; } = groups;
    public bool ShowDivider { get; } = showDivider;
    public bool HasExportAction { get; } = hasExportAction;

    /// <summary>Identical for the refresh's purposes - same name, caption, divider, export action and groups.</summary>
    public bool SameAs(SettingsBarSection other)
        => Name == other.Name && Caption == other.Caption && ShowDivider == other.ShowDivider
            && HasExportAction == other.HasExportAction && Groups.Count == other.Groups.Count
            && Groups.Zip(other.Groups).All(p => p.First.SameAs(p.Second));

    public override string ToString() => Name;
}

/// <summary>
/// One pill on the settings bar - a numbering set, or a production state. Each
/// names the Production tab its click opens.
/// A pill with an empty <see cref="Text"/> shows only its <see cref="Glyph"/>
/// (the headers bar's pictographic pills).
/// </summary>
public sealed record SettingsPill(
    PillCategory Category,
    string Text,
    string ToolTip,
    string AutomationName,
    ProductionSettingsTab Tab,
    string? SchemaId = null,       // a numbering set's id, for the picker to preselect
    UrIconKind? Icon = null,       // a leading icon drawn in the pill (production state pills)
    string Glyph = "",             // a decorative pictographic glyph shown in place of text/icon
    bool IsPrimary = false,        // the one emphasized pill - the settings bar's Export button
    bool IsMuted = false,          // a pill at rest reads quieter - the Options menu's at-default set
    bool OpensExportSettings = false) // clicking opens the export settings instead of the Production panel
{
    /// <summary>
    /// <see cref="Icon"/> when set, otherwise the enum's default - so
    /// the binding can't hold an impossible value.
    /// </summary>
    public UrIconKind IconKind => Icon ?? default;

    /// <summary>
    /// A set Icon wins over the glyph, so a pill with both shows the icon and this is false; an
    /// empty Glyph is also false.
    /// </summary>
    public bool HasGlyph => Icon == null && Glyph.Length > 0;

    /// <summary>Up/Down move between sets instead of paging - set chips only.</summary>
    public bool IsSetChip => Category == PillCategory.NumberingSet;

    /// <summary>
    /// The tooltip is the pill's own text, a blank line, then where a click goes, and
    /// OpensExportSettings overrides Tab entirely. Any tab not listed falls to the default arm,
    /// which reads "Numbering" plus ", with this set selected" when SchemaId is set. For example, a
    /// set chip with an id ends in "› Numbering, with this set selected."
    /// </summary>
    public string ToolTipText => ToolTip + Environment.NewLine + Environment.NewLine
        + (OpensExportSettings
            ? "Click (or F6, then Enter) to open Production › Export settings…."
            : $"Click (or F6, then Enter) to open Production settings › {Tab switch
            {
                ProductionSettingsTab.Endorsements => "Endorsements",
                ProductionSettingsTab.LoadFiles => "Load files",
                ProductionSettingsTab.Fields => "Fields",
                ProductionSettingsTab.Output => "Output",
                ProductionSettingsTab.Metadata => "Output › Metadata",
                ProductionSettingsTab.TextOcr => "Text & OCR",
                _ => (SchemaId == null ? "Numbering" : "Numbering, with this set selected"),
            }}.");

    // The automation name is what a screen reader reads for the pill.
    public override string ToString() => AutomationName;
}
