/*
 * Wraps one load-file column so a designer can edit its header and template in place. Edits are
 * written straight into the shared LoadFileField, and the owner's callback runs only when a value
 * really changed. The owner calls Validate with the schema names and whether another row shares
 * this header. The resulting messages land in Error, and HasError follows them.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Services;
using SelsaRel.Core.Export;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// View model for one row of the load-file template designer: a header and the template
/// its column contains. Calls the change callback when either edit is actually made.
/// </summary>
public sealed class LoadFileFieldViewModel : ObservableObject
{
    /// <summary>
    /// Called after each real change to Header or Template; never called on validation.
    /// </summary>
    private readonly Action _changed;
    private string _error = "";

    public LoadFileFieldViewModel(LoadFileField model, Action changed)
    {
        Model = model;
        _changed = changed;
    }

    public LoadFileField Model { get; }

    public string Header
    {
        get => Model.Header;
        // Null is stored as an empty string. Assigning the value already held raises no
        // notification and no callback.
        set { if (SetProperty(Model.Header, value ?? "", Model, (m, v) => m.Header = v)) _changed(); }
    }

    public string Template
    {
        get => Model.Template;
        set { if (SetProperty(Model.Template, value ?? "", Model, (m, v) => m.Template = v)) _changed(); }
    }

    /// <summary>
    /// The validation problems of this field, one per line. Empty when the field is fine.
    /// </summary>
    public string Error
    {
        get => _error;
        // HasError is derived from Error, so its change is announced alongside.
        private set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => Error.Length > 0;

    public override string ToString() =>
        string.IsNullOrWhiteSpace(Header) ? "Field (no header)" : $"Field {Header}";

    /// <summary>
    /// Works out, from the current schema names, why this field can't be used yet, and
    /// stores the result in Error.
    /// </summary>
    public void Validate(IReadOnlyCollection<string> schemaNames, bool duplicateHeader)
    {
        var problems = new List<string>();
        // A blank header is reported instead of a duplicate, so "   " gives only the empty-header
        // message.
        if (string.IsNullOrWhiteSpace(Header))
            problems.Add("The header is empty.");
        else if (duplicateHeader)
            problems.Add($"Another field is also called “{Header.Trim()}”.");
        // Template problems are added whatever the header's state.
        problems.AddRange(TemplateProblems(Template, schemaNames));
        // With no problems the join gives an empty string, which clears HasError.
        Error = string.Join(Environment.NewLine, problems);
    }

    /// <summary>
    /// The template's own judgement of the column it contains; none when it can't be
    /// judged.
    /// </summary>
    private static IReadOnlyList<string> TemplateProblems(
        string template, IReadOnlyCollection<string> schemaNames)
    {
        // A null result or any exception counts as no problems, so a template that cannot be
        // judged shows no error.
        try { return LoadFileTemplate.Validate(template, schemaNames) ?? Array.Empty<string>(); }
        catch (Exception) { return Array.Empty<string>(); }
    }
}
