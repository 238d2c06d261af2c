/*
 * Keeps the app's resource dictionaries, Fluent theme mode and window chrome in step with the
 * chosen AppTheme and the system's light, dark and high-contrast settings. Initialize creates the
 * single Current service, applies the theme and subscribes to system events. Those events only
 * queue a Refresh on the dispatcher, which calls Apply when something has actually changed. Apply
 * swaps the token, logo and override dictionaries by slot, repaints every window's caption and
 * raises ThemeChanged. Class handlers on Window, ToolTip and ContextMenu give each root the app
 * font, icon and caption colours as it appears.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Microsoft.Win32;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Services;

/// <summary>
/// Fluent theming for the WPF shell: swaps the token and logo dictionaries,
/// follows Microsoft.Win32.SystemEvents and SystemParameters.HighContrast,
/// and applies the chosen theme mode.
/// </summary>
public sealed class ThemeService
{
    /// <summary>
    /// Set by Initialize and read by the static window handler, which does nothing until a service
    /// exists.
    /// </summary>
    public static ThemeService? Current { get; private set; }

    public AppTheme Preference { get; private set; }
    public bool IsDark { get; private set; }
    public bool IsHighContrast { get; private set; }

    /// <summary>Raised after the app resources have been swapped.</summary>
    public event EventHandler? ThemeChanged;

    private const string PersonalizeKey =
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string ThemesUri = "pack://application:,,,/SelsaRel;component/Themes/";
    private const string TokensSlot = "Themes/Tokens.";
    private const string LogoSlot = "Themes/Logo.";
    private const string OverridesSlot = "Themes/Generated/FluentOverrides.";
    private const string HighContrastTokens = "Tokens.HighContrast.xaml";
    private const string AppIconUri = "pack://application:,,,/SelsaRel;component/Assets/SelsaRel.ico";
    /// <summary>
    /// Class handlers stay registered per type for the life of the process, so this flag stops
    /// repeated Initialize calls from adding another OnWindowLoaded handler.
    /// </summary>
    private static bool s_windowHandlerRegistered;

    private readonly Application _app;
    private BitmapFrame _appIcon;
    /// <summary>
    /// Records that loading was attempted, so a failed load is never retried and _appIcon stays
    /// null for the rest of the process.
    /// </summary>
    private bool _appIconLoaded;
    /// <summary>
    /// Holds 1 while a Refresh is waiting on the dispatcher and 0 otherwise; it is changed only
    /// through Interlocked.Exchange.
    /// </summary>
    private int _refreshQueued;
    private bool _subscribed;
    private string _logoVariant = "Light";
    /// <summary>
    /// The joined High Contrast colours last applied; it stays empty until high contrast has been
    /// applied, and Refresh compares a fresh HighContrastPalette against it.
    /// </summary>
    private string _highContrastPalette = "";

    private ThemeService(Application app, AppTheme preference)
    {
        _app = app;
        Preference = preference;
    }

    /// <summary>Registers the implicit default font for controls.</summary>
    public static void RegisterDefaultFont()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnRootReady));
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent, new RoutedEventHandler(OnRootReady));
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler(OnRootReady));
    }

    /// <summary>
    /// Gives a window, tooltip or context menu the app font and size unless it
    /// sets its own.
    /// </summary>
    private static void OnRootReady(object sender, RoutedEventArgs e)
    {
        // Only Control roots are styled; other senders are ignored.
        if (sender is not Control control)
            return;
        // Only a value set locally on the control counts as its own. The resource reference keeps
        // the font following dictionary swaps, and because it is a local value it outranks any
        // style setter.
        if (control.ReadLocalValue(Control.FontFamilyProperty) == DependencyProperty.UnsetValue)
            control.SetResourceReference(Control.FontFamilyProperty, "UR.MonoFont");
        // The size 13 is fixed here and does not follow the theme.
        if (control.ReadLocalValue(Control.FontSizeProperty) == DependencyProperty.UnsetValue)
            control.FontSize = 13;
    }

    public static ThemeService Initialize(Application app, AppTheme preference)
    {
        // Current is set before the first Apply, so OnWindowLoaded finds this service for every
        // window that loads from now on.
        var service = new ThemeService(app, preference);
        Current = service;
        if (!s_windowHandlerRegistered)
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
            s_windowHandlerRegistered = true;
        }
        // forceReload is passed to the token slot so the first pass loads it afresh even when the
        // slot already names the right file.
        service.Apply(forceReload: true);
        // Subscribing after the first Apply means no Refresh can run before the state it compares
        // against is set.
        service.Subscribe();
        return service;
    }

    public void SetPreference(AppTheme theme)
    {
        // Choosing the same preference does nothing, so no dictionaries are reloaded and
        // ThemeChanged is not raised.
        if (theme == Preference)
            return;
        Preference = theme;
        // Without forceReload, only dictionaries whose file changes are replaced.
        Apply(forceReload: false);
    }

    private void Apply(bool forceReload)
    {
        // High contrast wins over the preference, and IsDark is always false under it. With the
        // System preference the registry decides; for example, AppsUseLightTheme 0 gives dark.
        IsHighContrast = SystemParameters.HighContrast;
        IsDark = !IsHighContrast && Preference switch
        {
            AppTheme.Light => false,
            AppTheme.Dark => true,
            _ => !IsSystemAppModeLight(),
        };

        if (IsHighContrast)
        {
            // The logo follows the high-contrast window colour: white has luma 255 and takes the
            // light logo, while black has 0 and takes the dark one.
            _logoVariant = IsDarkColor(SystemColors.WindowColor) ? "Dark" : "Light";
            _highContrastPalette = HighContrastPalette();
            // Only the high-contrast tokens take forceReload, because their system colours are
            // copied in at load time and a palette change needs a fresh copy. The override
            // dictionary is removed rather than swapped.
            SetDictionary(TokensSlot, HighContrastTokens, forceReload);
            SetDictionary(LogoSlot, $"Logo.{_logoVariant}.xaml");
            SetDictionary(OverridesSlot, null);
        }
        else
        {
            var variant = IsDark ? "Dark" : "Light";
            _logoVariant = variant;
            SetDictionary(TokensSlot, $"Tokens.{variant}.xaml");
            SetDictionary(LogoSlot, $"Logo.{variant}.xaml");
            SetDictionary(OverridesSlot, $"Generated/FluentOverrides.{variant}.xaml");
        }

        // High contrast leaves Fluent on System mode, and the mode is assigned only when it
        // differs from the current one.
        var mode = IsHighContrast ? ThemeMode.System
            : IsDark ? ThemeMode.Dark
            : ThemeMode.Light;
        if (_app.ThemeMode != mode)
            _app.ThemeMode = mode;

        // The dwmapi chrome colours are set when a window loads; replacing the
        // dictionaries now needs them pushed again, or a live dark/light switch
        // leaves the caption the colour it started with.
        foreach (Window window in _app.Windows)
            ApplyTitleBar(window);

        // Raised after the dictionaries, mode and captions are all updated, so handlers read the
        // new resources.
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetDictionary(string slot, string? file, bool reload = false)
    {
        var merged = _app.Resources.MergedDictionaries;
        // A slot is found by its path fragment. For example, "Themes/Tokens." matches both
        // Tokens.Dark.xaml and Tokens.HighContrast.xaml, so each slot holds one dictionary at a
        // time.
        var index = IndexOfSlot(merged, slot);
        // A null file empties the slot; a slot that is already absent is left alone.
        if (file == null)
        {
            if (index >= 0)
                merged.RemoveAt(index);
            return;
        }
        // Without reload, a slot that already ends in the same file name is kept. Switching from
        // light to dark replaces Tokens.Light.xaml, while a repeated Apply of the same variant
        // loads nothing.
        if (index >= 0 && !reload && (merged[index].Source?.OriginalString.EndsWith(file, StringComparison.OrdinalIgnoreCase) ?? false))
            return;
        var dictionary = new ResourceDictionary { Source = new Uri(ThemesUri + file, UriKind.Absolute) };
        // Only the high-contrast tokens get their markup references resolved, before the
        // dictionary enters the merged list.
        if (file == HighContrastTokens)
            ResolveSystemColorAliases(dictionary);
        if (index >= 0)
        {
            // Replacing in place keeps the slot's position, and so its precedence among merged
            // dictionaries, where later entries win lookups.
            merged[index] = dictionary;
            return;
        }
        var logo = IndexOfSlot(merged, LogoSlot);
        // A new slot goes straight after the logo slot, or at the end when there is none. On an
        // empty list, the tokens are appended, the logo follows them, and the overrides land after
        // the logo.
        merged.Insert(logo >= 0 ? logo + 1 : merged.Count, dictionary);
    }

    private static int IndexOfSlot(System.Collections.Generic.IList<ResourceDictionary> merged, string slot)
    {
        for (var index = 0; index < merged.Count; index++)
        {
            if (merged[index].Source?.OriginalString.Contains(slot, StringComparison.OrdinalIgnoreCase) ?? false)
                return index;
        }
        return -1;
    }

    /// <summary>
    /// The high-contrast tokens refer to system colours and other resources
    /// through markup extensions; each is resolved to its value here so the
    /// dictionary holds plain values.
    /// </summary>
    private void ResolveSystemColorAliases(ResourceDictionary dictionary)
    {
        // The keys are copied to a list first because values are replaced while iterating.
        foreach (var key in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(dictionary.Keys)))
        {
            try
            {
                object value;
                switch (dictionary[key])
                {
                    // A member such as "SystemColors.WindowColor" is read by reflection from the
                    // static property after the prefix; an unknown member yields null, and the
                    // entry is left as written.
                    case System.Windows.Markup.StaticExtension staticExtension
                        when staticExtension.Member is { } member && member.StartsWith("SystemColors.", StringComparison.Ordinal):
                        value = typeof(SystemColors).GetProperty(member["SystemColors.".Length..])?.GetValue(null);
                        break;
                    case StaticResourceExtension staticResource:
                        // Static and dynamic references are both resolved once against the app
                        // resources as they stand, so they no longer track later changes; a key
                        // that is not found leaves the entry unchanged.
                        value = _app.TryFindResource(staticResource.ResourceKey);
                        break;
                    case DynamicResourceExtension dynamicResource:
                        value = _app.TryFindResource(dynamicResource.ResourceKey);
                        break;
                    default:
                        value = null;
                        break;
                }
                if (value != null)
                    dictionary[key] = value;
            }
            catch (Exception exception) when (exception is InvalidOperationException or TargetInvocationException)
            {
                // A failing entry is logged and skipped, and the remaining keys are still
                // resolved.
                AppLog.Warn($"High-contrast colour {key} could not be resolved", exception);
            }
        }
    }

    private void Subscribe()
    {
        if (_subscribed)
            return;
        // The flag stops a second call from adding duplicate handlers, and lets OnAppExit and
        // Refresh tell whether the service is still live.
        _subscribed = true;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
        _app.Exit += OnAppExit;
    }

    /// <summary>
    /// The subscriptions hold the theme service (and every window it has styled) for the
    /// life of the process otherwise.
    /// </summary>
    private void OnAppExit(object sender, ExitEventArgs e)
    {
        if (!_subscribed)
            return;
        _subscribed = false;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
        _app.Exit -= OnAppExit;
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Accessibility, Color, General and VisualStyle cover theme changes.
        if (e.Category is UserPreferenceCategory.Accessibility or UserPreferenceCategory.Color or UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle)
            QueueRefresh();
    }

    private void OnSystemParameterChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.HighContrast))
            QueueRefresh();
    }

    private void QueueRefresh()
    {
        // Nothing is queued once the dispatcher has begun shutting down.
        if (_app.Dispatcher.HasShutdownStarted)
            return;
        // The first event sets the flag and queues one Refresh; later events see 1 and return
        // until it runs, so a burst of changes gives a single refresh.
        if (System.Threading.Interlocked.Exchange(ref _refreshQueued, 1) != 0)
            return;
        _app.Dispatcher.InvokeAsync(() =>
        {
            // The flag is cleared before Refresh, so a change that arrives during the refresh
            // queues another one rather than being lost.
            System.Threading.Interlocked.Exchange(ref _refreshQueued, 0);
            Refresh();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Refresh()
    {
        // A refresh queued before exit unsubscribed does nothing.
        if (!_subscribed)
            return;
        var highContrast = SystemParameters.HighContrast;
        var dark = !highContrast && Preference switch
        {
            AppTheme.Light => false,
            AppTheme.Dark => true,
            _ => !IsSystemAppModeLight(),
        };
        // The palette is compared only under high contrast. Switching from one high-contrast theme
        // to another changes WindowColor, so the string differs and the tokens reload even though
        // the mode and IsDark stay the same.
        var paletteChanged = highContrast && HighContrastPalette() != _highContrastPalette;
        // The same mode, darkness and palette leave nothing to redo.
        if (highContrast == IsHighContrast && dark == IsDark && !paletteChanged)
            return;
        // Crossing a high-contrast boundary replaces tokens and mode even over an
        // unchanged IsDark (dark default vs High Contrast Black both report false).
        Apply(forceReload: paletteChanged || highContrast != IsHighContrast);
    }

    /// <summary>
    /// The High Contrast colours; a change in any of them reloads the tokens.
    /// </summary>
    private static string HighContrastPalette() =>
        string.Join(",", SystemColors.WindowColor, SystemColors.WindowTextColor, SystemColors.GrayTextColor,
            SystemColors.HighlightColor, SystemColors.HighlightTextColor, SystemColors.HotTrackColor);

    /// <summary>
    /// The per-user app colour mode: AppsUseLightTheme, falling back to
    /// the system colour mode. Anything but an explicit 0 reads as light.
    /// </summary>
    private static bool IsSystemAppModeLight()
    {
        try
        {
            // A DWORD registry value comes back as an int. A missing key or value gives null and
            // falls back to the system value; if both are missing, null != 0 reads as light.
            int? value = Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", null) as int?
                ?? Registry.GetValue(PersonalizeKey, "SystemUsesLightTheme", null) as int?;
            return value != 0;
        }
        catch (Exception)
        {
            // Any failure reading the registry also reads as light.
            return true;
        }
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // A window loading before Initialize, or a sender that is not a window, is left alone.
        if (sender is not Window window || Current is not { } service)
            return;
        service.ApplyIcon(window);
        service.ApplyTitleBar(window);
    }

    /// <summary>
    /// Caption bar via dwmapi: immersive dark mode, plus caption, text and border
    /// colours from the tokens (the system defaults under High Contrast).
    /// </summary>
    private void ApplyTitleBar(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // A window without a native handle yet is skipped; OnWindowLoaded applies the chrome when
        // it loads.
        if (hwnd == IntPtr.Zero)
            return;
        // The attribute takes a 32-bit value: 1 for dark and 0 for light.
        var dark = (uint)(IsDark ? 1 : 0);
        SetDwm(hwnd, NativeMethods.DwmwaUseImmersiveDarkMode, dark);
        if (IsHighContrast)
        {
            // Under high contrast, all three colours get the same value TokenColorRef returns for
            // a missing token, instead of token colours.
            SetDwm(hwnd, NativeMethods.DwmwaCaptionColor, 0xFFFFFFFFu);
            SetDwm(hwnd, NativeMethods.DwmwaTextColor, 0xFFFFFFFFu);
            SetDwm(hwnd, NativeMethods.DwmwaBorderColor, 0xFFFFFFFFu);
        }
        else
        {
            SetDwm(hwnd, NativeMethods.DwmwaCaptionColor, TokenColorRef("UR.Surface000Color"));
            SetDwm(hwnd, NativeMethods.DwmwaTextColor, TokenColorRef("UR.InkColor"));
            SetDwm(hwnd, NativeMethods.DwmwaBorderColor, TokenColorRef("UR.LineColor"));
        }
    }

    private static void SetDwm(IntPtr hwnd, int attribute, uint value) =>
        NativeMethods.DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(uint));

    /// <summary>
    /// A token colour as a COLORREF, or the system default colour when the token
    /// is not a colour.
    /// </summary>
    private uint TokenColorRef(string key)
    {
        if (_app.TryFindResource(key) is not Color color)
            return 0xFFFFFFFFu;
        // The COLORREF packs red in the low byte, then green, then blue, and drops alpha. For
        // example, R 0x12, G 0x34, B 0x56 gives 0x00563412.
        return color.R | (uint)color.G << 8 | (uint)color.B << 16;
    }

    /// <summary>The window icon, or the process default if the decoder fails.</summary>
    private void ApplyIcon(Window window)
    {
        // An icon already set on the window is kept.
        if (window.Icon != null)
            return;
        var icon = AppIcon();
        if (icon != null)
            window.Icon = icon;
    }

    private BitmapFrame AppIcon()
    {
        if (_appIconLoaded)
            return _appIcon;
        _appIconLoaded = true;
        try
        {
            var resource = Application.GetResourceStream(new Uri(AppIconUri, UriKind.Absolute));
            if (resource == null)
                return null;
            using (var stream = resource.Stream)
            {
                // Only the first frame of the icon is used. OnLoad reads it fully so the stream
                // can be disposed, and freezing lets the one frame be shared by every window.
                var frame = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                if (frame.CanFreeze)
                    frame.Freeze();
                _appIcon = frame;
            }
        }
        catch (Exception exception)
        {
            AppLog.Warn("The window icon could not be loaded", exception);
        }
        return _appIcon;
    }

    /// <summary>Rec. 709 luma, below 128 being dark</summary>
    private static bool IsDarkColor(Color color) =>
        (0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B) < 128;
}
