/*
 * Backs the text stamps and the export window. EndorsementViewModel clamps or normalizes each
 * bound edit, writes it into the wrapped Endorsement, announces DisplayText and Summary, then
 * calls the owner's callback. ExportComputer builds a one-line hardware description from a
 * ProcessorLayout, the registry and the runtime, and caches the registry reads.
 * ExportDetailsToggle and its peer report expand/collapse state to screen readers, raising events
 * only once a client has created the peer.
 */
using System.Globalization;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using SelsaRel.App.Services;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;

namespace SelsaRel.App.Dialogs;

/// <summary>
/// One endorsement, wrapped for binding. Every change is written straight to the
/// model, and the owner is told through the callback.
/// </summary>
public sealed class EndorsementViewModel : ObservableObject
{
    /// <summary>
    /// Invoked after every accepted change, and never for a set that leaves the value unchanged.
    /// </summary>
    private readonly Action _changed;

    public EndorsementViewModel(Endorsement model, Action changed)
    {
        Model = model;
        _changed = changed;
    }

    public Endorsement Model { get; }

    public bool Enabled { get => Model.Enabled; set => Set(Model.Enabled, value, (m, v) => m.Enabled = v); }

    public string Text { get => Model.Text; set => Set(Model.Text, value ?? "", (m, v) => m.Text = v); }

    public StampPosition Position { get => Model.Position; set => Set(Model.Position, value, (m, v) => m.Position = v); }

    /// <summary>
    /// Clamped before comparison: setting 100 stores 72, and setting 2 stores 4.
    /// </summary>
    public float FontSize { get => Model.FontSize; set => Set(Model.FontSize, Math.Clamp(value, 4f, 72f), (m, v) => m.FontSize = v); }

    /// <summary>
    /// Margin is kept within 0–144 points; e.g. -5 stores 0.
    /// </summary>
    public float MarginPt { get => Model.MarginPt; set => Set(Model.MarginPt, Math.Clamp(value, 0f, 144f), (m, v) => m.MarginPt = v); }

    public bool Bold { get => Model.Bold; set => Set(Model.Bold, value, (m, v) => m.Bold = v); }

    public bool WhiteBackground { get => Model.WhiteBackground; set => Set(Model.WhiteBackground, value, (m, v) => m.WhiteBackground = v); }

    public string Color
    {
        get => Model.Color;
        // Normalized on set; ColorError tells the user when the value can't be parsed.
        set { if (Set(Model.Color, HexColor.Normalize(value), (m, v) => m.Color = v)) OnPropertyChanged(nameof(ColorError)); }
    }

    /// <summary>Empty when <see cref="Color"/> is usable; otherwise why it isn't.</summary>
    public string ColorError => HexColor.TryParse(Color, out _) ? "" : "Use #RRGGBB, e.g. #000000 for black.";

    /// <summary>The text, or a placeholder when it is blank.</summary>
    public string DisplayText => string.IsNullOrWhiteSpace(Text) ? "(no text)" : Text;

    /// <summary>
    /// Appends " · off" only for disabled endorsements, so an enabled one shows just its position
    /// label.
    /// </summary>
    public string Summary => Choices.Label(Position) + (Enabled ? "" : " · off");

    /// <summary>
    /// A blank, disabled stamp gives "(no text), " followed by its position label and " · off".
    /// </summary>
    public override string ToString() => $"{DisplayText}, {Summary}";

    // Notify only after the value is in the model, then report the change.
    private bool Set<T>(T oldValue, T newValue, Action<Endorsement, T> apply, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        // SetProperty compares with the default equality comparer. On a change it runs apply on
        // Model and raises PropertyChanged, so a false return skips the derived notifications and
        // the callback.
        if (!SetProperty(oldValue, newValue, Model, apply, propertyName)) return false;
        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(Summary));
        _changed();
        return true;
    }
}

/// <summary>
/// The hardware an export ran on, as one sentence.
/// </summary>
public static class ExportComputer
{
    // Each fact is read once per process.
    private static readonly Lazy<string> s_windows = new(() => Read(WindowsVersion));
    private static readonly Lazy<string> s_cpu = new(() => Read(CpuName));

    /// <summary>
    /// Prefers the CPU name and processor count of <paramref name="layout"/> when given;
    /// otherwise falls back to the registry and the runtime.
    /// </summary>
    public static string Describe(Services.Monitoring.ProcessorLayout layout)
    {
        // A null layout or an empty CpuName falls back to the cached registry name.
        string cpu = layout?.CpuName is { Length: > 0 } n ? n : s_cpu.Value;
        // The count comes from layout when it supplies one; otherwise from the runtime's processor
        // count.
        int cores = layout?.LogicalProcessors ?? Environment.ProcessorCount;
        string arch = $"{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture} Windows, " +
                      $"{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture} process";
        // Joins CPU name, e.g. "16 logical processors" with current-culture grouping, the Windows
        // text and e.g. "X64 Windows, X64 process" with " · ".
        return $"{cpu} · {cores.ToString("N0", CultureInfo.CurrentCulture)} logical processors · {s_windows.Value} · {arch}";
    }

    /// <summary>
    /// e.g. "Windows 11 Pro 24H2 (build 26100.4061)".
    /// </summary>
    private static string WindowsVersion()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var v = Environment.OSVersion.Version;
        // Without the key, falls back to the runtime version alone, e.g. "Windows 10.0.26100.0".
        if (key == null)
            return "Windows " + v;

        string product = key.GetValue("ProductName") as string ?? "Windows";
        string build = key.GetValue("CurrentBuild") as string ?? v.Build.ToString(CultureInfo.InvariantCulture);
        // ProductName is left at "Windows 10" on Windows 11; the build number is what's authoritative.
        if (int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out int buildNumber) && buildNumber >= 22000)
            product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
        // DisplayVersion is preferred and ReleaseId is the fallback; with neither, the release
        // part is dropped from the result.
        string release = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string ?? "";
        // UBR is a DWORD, which reads back as int; any other type or a missing value leaves the
        // suffix off.
        string ubr = key.GetValue("UBR") is int u ? "." + u.ToString(CultureInfo.InvariantCulture) : "";
        return $"{product}{(release.Length > 0 ? " " + release : "")} (build {build}{ubr})";
    }

    /// <summary>Registry string, trimmed: it's free-form vendor text, often padded with spaces.</summary>
    private static string CpuName()
    {
        using var m = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        // Processor 0 stands for the whole machine; a missing key or value yields "", which Read
        // reports as "unknown".
        return (m?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
    }

    private static string Read(Func<string> read)
    {
        // Blank results and the listed read failures both become "unknown", so Describe always
        // gets text; other exception types propagate.
        try { string s = read(); return string.IsNullOrWhiteSpace(s) ? "unknown" : s; }
        catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException || e is IOException)
        {
            AppLog.Warn("A fact for Copy details couldn't be read", e);
            return "unknown";
        }
    }
}

/// <summary>
/// The export window's "Details" toggle. Screen readers hear it as a button in both
/// states, with its expanded or collapsed state reported through the ExpandCollapse pattern.
/// </summary>
public sealed class ExportDetailsToggle : ToggleButton
{
    /// <summary>
    /// Swapping in the custom peer is what makes automation see a Button with ExpandCollapse and
    /// Invoke instead of the stock toggle behavior.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new ExportDetailsToggleAutomationPeer(this);

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        RaiseStateChanged(old: ExpandCollapseState.Collapsed, @new: ExpandCollapseState.Expanded);
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        RaiseStateChanged(old: ExpandCollapseState.Expanded, @new: ExpandCollapseState.Collapsed);
    }

    private void RaiseStateChanged(ExpandCollapseState old, ExpandCollapseState @new)
    {
        // FromElement returns only an existing peer, so nothing is raised until an automation
        // client has asked for one.
        if (UIElementAutomationPeer.FromElement(this) is ExportDetailsToggleAutomationPeer peer)
            peer.RaisePropertyChangedEvent(ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty, old, @new);
    }
}

/// <summary>
/// The peer behind <see cref="ExportDetailsToggle"/>.
/// </summary>
public sealed class ExportDetailsToggleAutomationPeer : FrameworkElementAutomationPeer, IExpandCollapseProvider, IInvokeProvider
{
    public ExportDetailsToggleAutomationPeer(ExportDetailsToggle owner) : base(owner) { }

    private ExportDetailsToggle Toggle => (ExportDetailsToggle)Owner;

    public ExpandCollapseState ExpandCollapseState =>
        Toggle.IsChecked == true ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    /// <summary>
    /// Only ExpandCollapse and Invoke come from this peer; everything else is left to
    /// FrameworkElementAutomationPeer, so no Toggle pattern is offered.
    /// </summary>
    public override object GetPattern(PatternInterface patternInterface) => patternInterface switch
    {
        PatternInterface.ExpandCollapse => this,
        PatternInterface.Invoke => this,
        _ => base.GetPattern(patternInterface),
    };

    /// <summary>
    /// Setting IsChecked runs OnChecked or OnUnchecked on the toggle, which raises the state-change
    /// event; Expand on an already expanded toggle changes nothing.
    /// </summary>
    public void Expand() { EnsureEnabled(); Toggle.IsChecked = true; }
    public void Collapse() { EnsureEnabled(); Toggle.IsChecked = false; }

    // Invoke flips the state.
    public void Invoke() { EnsureEnabled(); Toggle.IsChecked = Toggle.IsChecked != true; }

    protected override AutomationControlType GetAutomationControlTypeCore() =>
        AutomationControlType.Button;

    protected override string GetClassNameCore() => nameof(ExportDetailsToggle);

    // The name set in markup; failing that, the header text without its access-key underscores.
    protected override string GetNameCore()
    {
        // A name supplied by the base, such as AutomationProperties.Name, wins; string Content is
        // used only when that name is empty.
        string auto = base.GetNameCore();
        string? header = string.IsNullOrEmpty(auto) ? ((ExportDetailsToggle)Owner).Content as string : null;
        if (header is null) return auto;
        return AccessKeyless(header);
    }

    private void EnsureEnabled()
    {
        // UI Automation expects ElementNotEnabledException when a disabled control is driven
        // through a pattern.
        if (!IsEnabled()) throw new ElementNotEnabledException();
    }

    /// <summary>"Output _options" → "Output options", so the underscore isn't read aloud.</summary>
    private static string AccessKeyless(string text) => text.Replace("_", "", StringComparison.Ordinal);
}
