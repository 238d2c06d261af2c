/*
 * Wraps one NumberingSchema for the settings dialog. Each editable property reads straight from
 * the model and writes through the shared Set helper, which first clamps or null-coalesces the
 * value, then assigns it to the model, raises the property's change event plus Summary and
 * NameExample, and calls the owner's changed callback. Derived flags such as IsNumbered, UsesPageSuffix and
 * IsPageSuffixEditable are recomputed on every read, so the setters that change their inputs raise
 * those events by hand. ApplyPreset writes a group of fields through the same setters, and
 * ClosestPreset maps an existing schema back to a preset. Only IsPrimary, IsAdvancedExpanded and
 * SelectedPreset live in the view model rather than the model.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// A schema with convenience properties for the settings dialog. Edits go straight
/// to the underlying model.
/// </summary>
public sealed class SchemaViewModel : ObservableObject
{
    /// <summary>
    /// Invoked after every accepted edit, including IsPrimary, and never when a setter leaves the
    /// value unchanged; IsAdvancedExpanded and SelectedPreset do not invoke it.
    /// </summary>
    private readonly Action _changed;
    private bool _isPrimary;
    private bool _isAdvancedExpanded;
    /// <summary>
    /// Set from ClosestPreset at construction and afterwards only by ApplyPreset or its public
    /// setter, so later edits to single fields can leave it naming a preset the fields no longer
    /// match.
    /// </summary>
    private NumberingPreset _selectedPreset;

    /// <summary>
    /// changed is invoked by the setters without a null check, so it must be supplied.
    /// </summary>
    public SchemaViewModel(NumberingSchema model, Action changed)
    {
        Model = model;
        _changed = changed;
        // Source-file numbering opens with Advanced expanded.
        _isAdvancedExpanded = model.Level == NumberingLevel.SourceName;
        // For example, a FamilyMember schema whose FamilyBase is PageBates opens with
        // FamilyEscanIt selected, and a Bates schema falls through to PageBates.
        _selectedPreset = ClosestPreset(model);
    }

    public NumberingSchema Model { get; }

    public bool IsPrimary
    {
        get => _isPrimary;
        // SetProperty returns false for an equal value, so re-setting the same flag does not
        // notify the owner.
        set { if (SetProperty(ref _isPrimary, value)) _changed(); }
    }

    public string Name
    {
        get => Model.Name;
        // Null becomes an empty string before the comparison, so setting null on an already empty
        // name changes nothing.
        set => Set(Model.Name, value ?? "", (m, v) => m.Name = v);
    }

    public NumberingLevel Level
    {
        get => Model.Level;
        set
        {
            // The old level is read before Set writes the model, because the
            // switch-into-SourceName check below needs the value from before this edit.
            var old = Model.Level;
            if (!Set(old, value, (m, v) => m.Level = v)) return;
            // These properties are computed from Level, and Set raises only Level and Summary, so
            // without these calls their bindings would keep stale values.
            OnPropertyChanged(nameof(UsesPageSuffix));
            OnPropertyChanged(nameof(IsPageSuffixEditable));
            OnPropertyChanged(nameof(IsFamilyLevel));
            OnPropertyChanged(nameof(IsSourceNameLevel));
            OnPropertyChanged(nameof(IsNumbered));
            // Source naming ignores Prefix and the custom stamp. Clear them
            // and open Advanced when switching into it.
            if (value == NumberingLevel.SourceName && old != NumberingLevel.SourceName)
            {
                // Each assignment runs through its own setter and so raises its own events and
                // calls _changed again; one level switch can fire the callback several times.
                Prefix = "";
                StampEnabled = false;
                IsAdvancedExpanded = true;
            }
        }
    }

    public string Prefix { get => Model.Prefix; set => Set(Model.Prefix, value ?? "", (m, v) => m.Prefix = v); }
    public long StartNumber
    {
        get => Model.StartNumber;
        // Out-of-range input is clamped rather than rejected: -5 is stored as 0, and anything
        // above 999999999999999 is stored as that value.
        set => Set(Model.StartNumber, Math.Clamp(value, 0, NumberingSchema.MaxStartNumber), (m, v) => m.StartNumber = v);
    }
    /// <summary>
    /// Clamped to 0..18. Summary pads StartNumber to this width with zeros, so start 42 with
    /// padding 6 reads 000042.
    /// </summary>
    public int Padding { get => Model.Padding; set => Set(Model.Padding, Math.Clamp(value, 0, NumberingSchema.MaxPadding), (m, v) => m.Padding = v); }
    public string Suffix { get => Model.Suffix; set => Set(Model.Suffix, value ?? "", (m, v) => m.Suffix = v); }
    public bool IncludePageSuffix
    {
        get => Model.IncludePageSuffix;
        // IsPageSuffixEditable depends on this flag as well as on Level, so it is raised here too.
        set { if (Set(Model.IncludePageSuffix, value, (m, v) => m.IncludePageSuffix = v)) OnPropertyChanged(nameof(IsPageSuffixEditable)); }
    }
    public string PageSeparator { get => Model.PageSeparator; set => Set(Model.PageSeparator, value ?? "", (m, v) => m.PageSeparator = v); }
    public int PagePadding { get => Model.PagePadding; set => Set(Model.PagePadding, Math.Clamp(value, 0, 9), (m, v) => m.PagePadding = v); }
    /// <summary>
    /// Only a lower bound applies: negative values become 0, and there is no upper clamp.
    /// </summary>
    public int PageStartNumber { get => Model.PageStartNumber; set => Set(Model.PageStartNumber, Math.Max(0, value), (m, v) => m.PageStartNumber = v); }
    public string AttachmentSeparator
    {
        get => Model.AttachmentSeparator;
        // SuffixParentLabel is built from the separator and the padding, so a change to either
        // raises it here, since Set would not.
        set { if (Set(Model.AttachmentSeparator, value ?? "", (m, v) => m.AttachmentSeparator = v)) OnPropertyChanged(nameof(SuffixParentLabel)); }
    }
    public int AttachmentPadding
    {
        get => Model.AttachmentPadding;
        set { if (Set(Model.AttachmentPadding, Math.Clamp(value, 0, 9), (m, v) => m.AttachmentPadding = v)) OnPropertyChanged(nameof(SuffixParentLabel)); }
    }
    public bool BlankAttachRangeForStandalone
    {
        get => Model.BlankAttachRangeForStandalone;
        set => Set(Model.BlankAttachRangeForStandalone, value, (m, v) => m.BlankAttachRangeForStandalone = v);
    }
    public FamilyBase FamilyBase
    {
        get => Model.FamilyBase;
        set => Set(Model.FamilyBase, value, (m, v) => m.FamilyBase = v);
    }
    public bool SuffixParent
    {
        get => Model.SuffixParent;
        set => Set(Model.SuffixParent, value, (m, v) => m.SuffixParent = v);
    }
    public string SuffixParentLabel
    {
        get
        {
            string sep = AttachmentSeparator;
            // With separator "." and padding 3 this reads "Parent also gets .000 (attachments
            // .001, .002…)". AccessKeySafe keeps an underscore typed as the separator visible.
            return AccessKeySafe($"Parent also gets {sep}{Pad(0, AttachmentPadding)} (attachments {sep}{Pad(1, AttachmentPadding)}, {sep}{Pad(2, AttachmentPadding)}…)");
        }
    }

    // --- File-name numbering properties ---
    public SourceNameStyle NameStyle
    {
        get => Model.NameStyle;
        set
        {
            // IsTitleStyle and IsCustomStyle are derived from NameStyle, so they are raised only
            // when the style actually changes.
            if (!Set(Model.NameStyle, value, (m, v) => m.NameStyle = v)) return;
            OnPropertyChanged(nameof(IsTitleStyle));
            OnPropertyChanged(nameof(IsCustomStyle));
        }
    }
    public string NameTemplate { get => Model.NameTemplate; set => Set(Model.NameTemplate, value ?? "", (m, v) => m.NameTemplate = v); }
    public string NameSeparator { get => Model.NameSeparator; set => Set(Model.NameSeparator, value ?? "", (m, v) => m.NameSeparator = v); }
    public int NamePadding { get => Model.NamePadding; set => Set(Model.NamePadding, Math.Clamp(value, 0, 9), (m, v) => m.NamePadding = v); }
    public bool NumberSingleDocuments { get => Model.NumberSingleDocuments; set => Set(Model.NumberSingleDocuments, value, (m, v) => m.NumberSingleDocuments = v); }
    public string TitleSeparator { get => Model.TitleSeparator; set => Set(Model.TitleSeparator, value ?? "", (m, v) => m.TitleSeparator = v); }
    public SourceNameAttachments NameAttachments { get => Model.NameAttachments; set => Set(Model.NameAttachments, value, (m, v) => m.NameAttachments = v); }
    /// <summary>
    /// For any Level exactly one of IsSourceNameLevel and IsNumbered is true.
    /// </summary>
    public bool IsSourceNameLevel => Level == NumberingLevel.SourceName;
    public bool IsNumbered => Level != NumberingLevel.SourceName;
    public bool IsTitleStyle => NameStyle == SourceNameStyle.FileTitle;
    public bool IsCustomStyle => NameStyle == SourceNameStyle.Custom;

    /// <summary>Whether the Advanced section is open.</summary>
    public bool IsAdvancedExpanded { get => _isAdvancedExpanded; set => SetProperty(ref _isAdvancedExpanded, value); }

    /// <summary>The Advanced preset shown in the box.</summary>
    public NumberingPreset SelectedPreset { get => _selectedPreset; set => SetProperty(ref _selectedPreset, value); }

    // --- Stamp properties ---
    public bool StampEnabled { get => Model.Stamp.Enabled; set => Set(Model.Stamp.Enabled, value, (m, v) => m.Stamp.Enabled = v); }
    public StampPosition StampPosition { get => Model.Stamp.Position; set => Set(Model.Stamp.Position, value, (m, v) => m.Stamp.Position = v); }
    public float StampFontSize { get => Model.Stamp.FontSize; set => Set(Model.Stamp.FontSize, Math.Clamp(value, 4f, 72f), (m, v) => m.Stamp.FontSize = v); }
    public float StampMarginPt { get => Model.Stamp.MarginPt; set => Set(Model.Stamp.MarginPt, Math.Clamp(value, 0f, 144f), (m, v) => m.Stamp.MarginPt = v); }
    public bool StampBold { get => Model.Stamp.Bold; set => Set(Model.Stamp.Bold, value, (m, v) => m.Stamp.Bold = v); }
    public bool StampWhiteBackground
    {
        get => Model.Stamp.WhiteBackground;
        set => Set(Model.Stamp.WhiteBackground, value, (m, v) => m.Stamp.WhiteBackground = v);
    }
    public string StampColor
    {
        get => Model.Stamp.Color;
        // The value returned by HexColor.Normalize is what gets compared and stored.
        // StampColorError re-parses StampColor on every read, so it is raised after each accepted
        // change.
        set { if (Set(Model.Stamp.Color, HexColor.Normalize(value), (m, v) => m.Stamp.Color = v)) OnPropertyChanged(nameof(StampColorError)); }
    }

    // Anyone may type anything into the field, so mistakes are shown on screen.
    public string StampColorError => HexColor.TryParse(StampColor, out _) ? "" : "Use #RRGGBB, e.g. #000000 for black.";

    // Display helpers
    public bool UsesPageSuffix => Level != NumberingLevel.Page;
    /// <summary>
    /// True only when the level is not Bates and IncludePageSuffix is set; the Level and
    /// IncludePageSuffix setters both raise it.
    /// </summary>
    public bool IsPageSuffixEditable => UsesPageSuffix && IncludePageSuffix;
    public bool IsFamilyLevel => Level == NumberingLevel.Family;

    public string Summary
    {
        get
        {
            // File-name numbering has no counter text, so its summary is built from the style
            // preview instead.
            if (Level == NumberingLevel.SourceName) return $"File names · {NameExample}";
            // Prefix "ABC", StartNumber 1, Padding 6 and an empty Suffix give "ABC000001". The
            // invariant culture keeps the digits free of locale formatting, and PadLeft never
            // truncates, so a number wider than Padding is shown in full.
            string baseText = Prefix + StartNumber.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(Padding, '0') + Suffix;
            // With SuffixParent on, separator "." and padding 3, ".000" is appended as the
            // parent's own suffix.
            if (Level == NumberingLevel.Family && SuffixParent) baseText += AttachmentSeparator + Pad(0, AttachmentPadding);
            // FamilyMember with a PageBates base gets its own wording. Every other level prints
            // its enum name, for example "Document level · ABC000001".
            string kind = Level == NumberingLevel.Family && FamilyBase == FamilyBase.FirstPageBates ? "Family level (page Bates base)" : $"{Level} level";
            return $"{kind} · {baseText}";
        }
    }

    /// <summary>The preview shown for the selected source-name style.</summary>
    public string NameExample => NameStyle switch
    {
        SourceNameStyle.FileTitle => $"Contract{TitleSeparator}Exhibit A",
        SourceNameStyle.Custom => NameTemplate,
        _ => $"Contract{NameSeparator}{Pad(1, NamePadding)}",
    };

    public override string ToString()
    {
        // Gives for example "Main (primary), Bates level · ABC000001".
        string main = IsPrimary ? $"{Name} (primary)" : Name;
        return $"{main}, {Summary}";
    }

    /// <summary>
    /// Fills in the Advanced fields with a named setup.
    /// </summary>
    public void ApplyPreset(NumberingPreset preset)
    {
        // Every field is written through the public setters, so clamping, notifications and
        // _changed all run once per field. Level goes first, so that switching into SourceName
        // clears Prefix and the stamp before the name fields are set. Fields a preset does not
        // mention keep their current values.
        switch (preset)
        {
            case NumberingPreset.PageBates:
                Level = NumberingLevel.Page;
                break;
            case NumberingPreset.DocumentPageSuffix:
                Level = NumberingLevel.Document;
                IncludePageSuffix = true;
                PageSeparator = ".";
                PagePadding = 4;
                PageStartNumber = 1;
                break;
            case NumberingPreset.FamilyPlainParent:
                Level = NumberingLevel.Family;
                FamilyBase = FamilyBase.Overlay;
                SuffixParent = false;
                AttachmentSeparator = "."; AttachmentPadding = 3;
                break;
            case NumberingPreset.FamilyEscanIt:
                Level = NumberingLevel.Family;
                FamilyBase = FamilyBase.FirstPageBates;
                SuffixParent = true;
                AttachmentSeparator = "."; AttachmentPadding = 3;
                // This preset turns the page suffix off explicitly, whereas the plain-parent
                // family preset leaves IncludePageSuffix as it was.
                IncludePageSuffix = false;
                break;
            case NumberingPreset.FileNameSequence:
                Level = NumberingLevel.SourceName;
                NameStyle = SourceNameStyle.Number;
                NameSeparator = "."; NamePadding = 3;
                break;
            case NumberingPreset.FileNameTitle:
                Level = NumberingLevel.SourceName;
                NameStyle = SourceNameStyle.FileTitle;
                TitleSeparator = "."; NameSeparator = "."; NamePadding = 3;
                break;
        }
        // Always records the requested preset, even a value that matches no case, in which case no
        // field changes.
        SelectedPreset = preset;
    }

    /// <summary>Which Advanced preset the given setup corresponds to.</summary>
    public static NumberingPreset ClosestPreset(NumberingSchema schema) => schema.Level switch
    {
        NumberingLevel.Document => NumberingPreset.DocumentPageSuffix,
        NumberingLevel.Family => schema.FamilyBase == FamilyBase.FirstPageBates ? NumberingPreset.FamilyEscanIt : NumberingPreset.FamilyPlainParent,
        NumberingLevel.SourceName => schema.NameStyle == SourceNameStyle.FileTitle ? NumberingPreset.FileNameTitle : NumberingPreset.FileNameSequence,
        _ => NumberingPreset.PageBates,
    };

    // WPF labels treat `_` as an access-key marker; doubling it shows a
    // literal underscore.
    public static string AccessKeySafe(string text) => text.Replace("_", "__", StringComparison.Ordinal);

    /// <summary>
    /// Negative widths count as 0: Pad(1, 3) gives "001", and Pad(12, 1) gives "12".
    /// </summary>
    private static string Pad(long number, int digits) => number.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(Math.Max(0, digits), '0');

    /// <summary>
    /// The shared write path. SetProperty's model overload compares the values with the default
    /// equality comparer, runs apply on Model only when they differ and raises propertyName;
    /// Summary and NameExample are raised next, then the owner is notified. It returns whether
    /// anything changed, so callers can raise their extra dependents.
    /// </summary>
    private bool Set<T>(T oldValue, T newValue, Action<NumberingSchema, T> apply, [CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(oldValue, newValue, Model, apply, propertyName)) return false;
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(NameExample));
        _changed();
        return true;
    }
}
