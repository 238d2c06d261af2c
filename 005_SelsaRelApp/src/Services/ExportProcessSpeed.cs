/*
 * Sets how fast the app's own process runs during an export: at normal priority while the export
 * runs in the foreground, below normal while it runs in the background, so the rest of the
 * computer stays responsive. Dispose puts back the priority the process had before.
 */
using System.Diagnostics;

namespace SelsaRel.App.Services;

/// <summary>The app process's priority for foreground and background exports.</summary>
public sealed class ExportProcessSpeed : IDisposable
{
    private readonly ProcessPriorityClass? _original = Read();
    private bool _disposed;

    /// <summary>Normal priority for a foreground export, below normal otherwise.</summary>
    public void Apply(bool foreground)
    {
        if (!_disposed) Set(foreground ? ProcessPriorityClass.Normal : ProcessPriorityClass.BelowNormal);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_original is { } original) Set(original);
    }

    private static ProcessPriorityClass? Read()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.PriorityClass;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    private static void Set(ProcessPriorityClass priority)
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            if (process.PriorityClass != priority) process.PriorityClass = priority;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            AppLog.Warn("The export's process priority couldn't be set", ex);
        }
    }
}
