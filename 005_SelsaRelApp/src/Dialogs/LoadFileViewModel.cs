/*
 * The load-file part of the Production settings: the fields of the profile as editable rows, the
 * selected row, and the profile's date format. Every row edit is written straight into the
 * profile, re-validates all rows (a changed header can end or start a duplicate) and tells the
 * owner. The owner reads ProblemCount, ProblemSummary and DateFormatError for its warnings, calls
 * ValidateFields when the schema names change, and takes the result with ToProfile.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Dialogs;

/// <summary>View model of the load-file fields and date format.</summary>
public sealed class LoadFileViewModel : ObservableObject
{
    /// <summary>The date shown as the example of a format.</summary>
    private static readonly DateTime ExampleDate = new(2024, 3, 9, 14, 5, 0);

    private readonly Func<IReadOnlyCollection<string>> _schemaNames;
    private readonly Action _changed;
    private LoadFileFieldViewModel? _selectedField;

    public LoadFileViewModel(LoadFileProfile profile, Func<IReadOnlyCollection<string>> schemaNames, Action changed)
    {
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _schemaNames = schemaNames ?? throw new ArgumentNullException(nameof(schemaNames));
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        Fields = new(profile.Fields.Select(Row));
        _selectedField = Fields.FirstOrDefault();
        ValidateFields();
    }

    /// <summary>The profile being edited; row edits land in it at once.</summary>
    public LoadFileProfile Profile { get; }

    /// <summary>One row per field, in column order.</summary>
    public ObservableCollection<LoadFileFieldViewModel> Fields { get; }

    public LoadFileFieldViewModel? SelectedField
    {
        get => _selectedField;
        set => SetProperty(ref _selectedField, value);
    }

    /// <summary>The .NET format of the load files' dates.</summary>
    public string DateFormat
    {
        get => Profile.DateFormat;
        set
        {
            if (!SetProperty(Profile.DateFormat, value ?? "", Profile, (p, v) => p.DateFormat = v)) return;
            OnPropertyChanged(nameof(DateFormatError));
            _changed();
        }
    }

    /// <summary>Why the date format can't be used; empty when it can.</summary>
    public string DateFormatError => string.IsNullOrWhiteSpace(DateFormat)
        ? "The date format is empty."
        : FormatExample(DateFormat) is null ? "That isn't a valid .NET date format." : "";

    /// <summary>How many fields have a problem.</summary>
    public int ProblemCount => Fields.Count(f => f.HasError);

    /// <summary>Each field with a problem and what it is, on one line.</summary>
    public string ProblemSummary => string.Join("; ", Fields.Where(f => f.HasError).Select(f => f + ": " + f.Error.ReplaceLineEndings(" ")));

    /// <summary>A sample date in <paramref name="format"/>; null when it isn't a date format.</summary>
    public static string? FormatExample(string format)
    {
        try
        {
            return ExampleDate.ToString(format, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Checks every field against the current schema names and the other headers.</summary>
    public void ValidateFields()
    {
        var names = _schemaNames();
        var headers = Fields.Select(f => f.Header.Trim()).Where(h => h.Length > 0)
            .GroupBy(h => h, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
            .Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var field in Fields) field.Validate(names, headers.Contains(field.Header.Trim()));
        OnPropertyChanged(nameof(ProblemCount));
        OnPropertyChanged(nameof(ProblemSummary));
    }

    /// <summary>Adds <paramref name="text"/> to the selected field's template, or as a new field headed <paramref name="header"/> when none is selected.</summary>
    public void AppendToken(string text, string header)
    {
        if (SelectedField is { } field)
        {
            field.Template += text;
            return;
        }
        var model = new LoadFileField { Header = header, Template = text };
        Profile.Fields.Add(model);
        var row = Row(model);
        Fields.Add(row);
        SelectedField = row;
        Edited();
    }

    /// <summary>The edited profile, its fields in the rows' order.</summary>
    public LoadFileProfile ToProfile()
    {
        Profile.Fields = [.. Fields.Select(f => f.Model)];
        return Profile;
    }

    private LoadFileFieldViewModel Row(LoadFileField model) => new(model, Edited);

    private void Edited()
    {
        ValidateFields();
        _changed();
    }
}
