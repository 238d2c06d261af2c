/*
 * Holds the name box's state for one document at a time. Open loads the page, label, prefill and
 * completion candidates, and Close resets them. IsUntouched marks a prefill that nobody has edited
 * yet, so Tab accepts it and Backspace wipes it whole. Any edit through Typed, Text or Touch
 * clears that mark. Every text change rechecks the name through SplitNaming.CleanTyped to refresh
 * Problem, and NameToKeep decides at the end whether the typed name differs enough from the
 * prefill to be stored.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.Core.Numbering;

namespace SelsaRel.App.ViewModels;

/// <summary>
/// The box under the document list where you type a document's name.
/// </summary>
public sealed class DocumentNameBoxViewModel : ObservableObject
{
    private bool _isOpen;

    public const string HelpText =
        "Type the document's name. Tab autocompletes, "
      + "Backspace clears, Enter keeps the name, Esc skips naming";

    /// <summary>Where it is; -1 when it closed.</summary>
    public int PageIndex { get; private set; } = -1;

    /// <summary>
    /// What it had before.
    /// </summary>
    public string Prefill { get; private set; } = "";

    public bool IsUntouched { get; private set; }

    public bool IsOpen
    {
        get => _isOpen;
        private set => SetProperty(ref _isOpen, value);
    }

    private string _text = "";

    public string Text
    {
        get => _text;
        set
        {
            // IsUntouched drops only when the value really changed, so writing the same text back
            // leaves the mark set.
            if (!SetText(value))
                return;
            IsUntouched = false;
        }
    }

    private string _problem = "";

    public string Problem
    {
        get => _problem;
        private set => SetProperty(ref _problem, value);
    }

    private string _label = "";

    /// <summary>"Name Doc #4": which document this names.</summary>
    public string Label
    {
        get => _label;
        private set => SetProperty(ref _label, value);
    }

    public bool AfterBreak { get; private set; }

    public bool HadName { get; private set; }

    private NameCompleter _completer = NameCompleter.None;

    public IReadOnlyList<string> Candidates => _completer.Candidates;

    /// <summary>
    /// Counts the openings.
    /// </summary>
    public int Openings { get; private set; }

    public void Open(int pageIndex, string documentNumber, string name, bool hadName, bool afterBreak,
                     IReadOnlyList<string> candidates = null)
    {
        PageIndex = pageIndex;
        AfterBreak = afterBreak;
        Prefill = name ?? "";
        HadName = hadName;
        Label = "Name Doc #" + documentNumber;
        _completer = new NameCompleter(candidates);
        SetText(Prefill);
        IsUntouched = true;
        Openings++;
        // SetProperty raises nothing for an unchanged value, so reopening while already open
        // raises IsOpen by hand; listeners then react to the new document.
        if (IsOpen)
            OnPropertyChanged(nameof(IsOpen));
        else
            IsOpen = true;
    }

    public void Close()
    {
        // Closing twice does nothing, and Text, Label, Prefill and HadName keep their values after
        // closing.
        if (!IsOpen)
            return;
        IsOpen = false;
        PageIndex = -1;
        AfterBreak = false;
        Problem = "";
        IsUntouched = false;
        _completer = NameCompleter.None;
    }

    public NameBoxEdit? Tab(string text, int selectionStart, int selectionLength)
    {
        text ??= "";
        if (IsUntouched)
        {
            IsUntouched = false;
            // An untouched prefill is accepted: the caret moves to its end with nothing selected.
            return new NameBoxEdit(text, text.Length, 0);
        }
        // A selection running to the end of the text, as a completion leaves it, collapses to the
        // end; any other state gives null and no edit.
        if (selectionLength > 0 && selectionStart + selectionLength == text.Length)
            return new NameBoxEdit(text, text.Length, 0);
        return null;
    }

    public NameBoxEdit? Backspace()
    {
        // Only an untouched prefill is cleared in one step; otherwise the result is null and no
        // edit.
        if (!IsUntouched)
            return null;
        IsUntouched = false;
        SetText("");
        return new NameBoxEdit("", 0, 0);
    }

    public void Touch() => IsUntouched = false;

    public NameBoxEdit? Typed(string text, int caretIndex, int selectionLength)
    {
        if (text == null)
            text = "";
        IsUntouched = false;
        SetText(text);
        // Completion runs only with the caret at the end and nothing selected. Example: typing
        // "inv" when Complete returns "invoice" yields the full text with 3 as start and 4 as
        // length, which covers the added tail.
        if (selectionLength != 0 || caretIndex != text.Length)
            return null;
        string completed = _completer.Complete(text);
        if (completed == null)
            return null;
        SetText(completed);
        return new NameBoxEdit(completed, text.Length, completed.Length - text.Length);
    }

    private bool SetText(string value)
    {
        bool changed = SetProperty(ref _text, value ?? "", nameof(Text));
        // Problem is recomputed on every call, even when the text did not change.
        SplitNaming.CleanTyped(_text, out string problem);
        Problem = problem ?? "";
        return changed;
    }

    /// <summary>
    /// The name to store when the box leaves, or null when it should not be
    /// touched.
    /// </summary>
    public string NameToKeep()
    {
        string name = SplitNaming.CleanTyped(Text, out _);
        // Without a stored name, text that matches the prefill apart from case and outer spaces is
        // not kept. With a stored name, only a cleaned name that differs exactly from the cleaned
        // prefill is kept.
        if (!HadName && string.Equals(Text.Trim(), Prefill.Trim(), StringComparison.OrdinalIgnoreCase))
            return null;
        if (HadName && string.Equals(name, SplitNaming.CleanTyped(Prefill, out _), StringComparison.Ordinal))
            return null;
        return name;
    }
}
