/*
 * Holds the files chosen for import, their order and the batch options, and turns them into an
 * ImportRequest. The constructor drops duplicates and sorts the paths; the move and remove
 * commands then reorder or drop files, and every list change refreshes Summary, CanImport and the
 * commands' enabled state. In split-name mode breaking at each file is forced on and no custodian
 * is sent.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRel.App.Services;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// One file in the import list: the name, the folder and the size, and whether the file has already gone
/// missing -- seen while the window is still open.
/// </summary>
public sealed class ImportFileItem
{
    public ImportFileItem(string path)
    {
        FilePath = path;
        Name = Path.GetFileName(path);
        Folder = Path.GetDirectoryName(path) ?? "";
        try
        {
            var info = new FileInfo(path);
            // The size is read once, and -1 marks a file that was missing or unreadable when the
            // list was built.
            Length = info.Exists ? info.Length : -1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            Length = -1;
        }
        SizeText = Length >= 0 ? DisplayFormat.Size(Length) : "not found";
    }

    public string FilePath { get; }
    public string Name { get; }
    public string Folder { get; }
    public long Length { get; }
    public string SizeText { get; }
    public bool IsMissing => Length < 0;

    /// <summary>Read aloud by a screen reader: the name, then what is known about it right now.</summary>
    public override string ToString() => Name + ", " + SizeText;
}

/// <summary>
/// What should happen when several files are brought in together: one document, or one document each.
/// Also the order of the files -- moving a file up or down here is the way to fix what the listing could
/// not decide for itself.
/// </summary>
public sealed class ImportOptionsViewModel : ObservableObject
{
    private bool _breakAtEachFile;
    private string _custodian = "";
    private ImportFileItem? _selectedFile;

    public ImportOptionsViewModel(IEnumerable<string> files, bool breakAtEachFile, bool splitName = false)
    {
        IsSplitName = splitName;
        // Duplicates are compared ignoring case, so "A.pdf" and "a.pdf" with the same folder count
        // as one file.
        foreach (var path in files.Distinct(StringComparer.OrdinalIgnoreCase)
                                  .Order(NaturalStringComparer.Instance))
            Files.Add(new ImportFileItem(path));
        // Split-name mode forces breaks on whatever the saved choice was, and the setter below
        // keeps them on.
        _breakAtEachFile = breakAtEachFile || splitName;
        MoveUpCommand = new RelayCommand(() => Move(-1), () => CanMove(-1));
        MoveDownCommand = new RelayCommand(() => Move(1), () => CanMove(1));
        RemoveCommand = new RelayCommand(Remove, () => SelectedFile is not null);
        // Subscribed after the initial fill, so building the list raises no change notifications.
        Files.CollectionChanged += OnFilesChanged;
    }

    public ImportFileItem? SelectedFile
    {
        get => _selectedFile;
        set { if (SetProperty(ref _selectedFile, value)) NotifyCommands(); }
    }

    /// <summary>
    /// The split-name variant asks fewer questions. With file names split into a document name and a
    /// page number every file is broken on its own, and there is no custodian either: the page identity is
    /// already in the names.
    /// </summary>
    public bool IsSplitName { get; }

    public bool ShowsBreakAtEachFile => !IsSplitName;

    public bool BreakAtEachFile
    {
        get => _breakAtEachFile;
        set => SetProperty(ref _breakAtEachFile, value || IsSplitName);
    }

    public bool ShowsCustodian => !IsSplitName;

    /// <summary>A custodian for the whole batch.</summary>
    public string Custodian
    {
        get => _custodian;
        set => SetProperty(ref _custodian, value ?? "");
    }

    public string Summary
    {
        get
        {
            // Missing files count in the total but not in the size: with three files, one of them
            // missing, the count says three, the size covers two, and one file is reported not
            // found.
            var known = Files.Where(f => !f.IsMissing).Sum(f => f.Length);
            var missing = Files.Count(f => f.IsMissing);
            var s = DisplayFormat.Count(Files.Count, "file", "files") + " · " + DisplayFormat.Size(known);
            return missing == 0 ? s : s + " · " + DisplayFormat.Count(missing, "file", "files") + " not found";
        }
    }

    public bool CanImport => Files.Count > 0;

    public ObservableCollection<ImportFileItem> Files { get; } = [];
    public IRelayCommand MoveUpCommand { get; }
    public IRelayCommand MoveDownCommand { get; }
    public IRelayCommand RemoveCommand { get; }

    public ImportRequest ToRequest() => new(
        Files.Select(f => f.FilePath).ToList(),
        BreakAtEachFile || IsSplitName,
        IsSplitName || string.IsNullOrWhiteSpace(Custodian) ? null : Custodian.Trim());

    private bool CanMove(int delta)
    {
        if (SelectedFile is null) return false;
        // Moving the first file up gives -1 and moving the last one down gives Count, and both are
        // refused.
        var index = Files.IndexOf(SelectedFile) + delta;
        return index >= 0 && index < Files.Count;
    }

    private void Move(int delta)
    {
        // Checked again because a command can be executed without its CanExecute being consulted
        // first.
        if (!CanMove(delta)) return;
        var index = Files.IndexOf(SelectedFile!);
        Files.Move(index, index + delta);
    }

    private void Remove()
    {
        if (SelectedFile is null) return;
        var index = Files.IndexOf(SelectedFile);
        Files.RemoveAt(index);
        // The selection stays at the same position, or moves to the new last file when the last
        // was removed: removing index 4 of 5 selects index 3, and removing the only file clears
        // the selection.
        SelectedFile = Files.Count == 0 ? null : Files[Math.Min(index, Files.Count - 1)];
    }

    private void OnFilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(CanImport));
        // A move changes which neighbours the selected file has, so the commands' enabled state
        // must be refreshed as well.
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
    }
}
