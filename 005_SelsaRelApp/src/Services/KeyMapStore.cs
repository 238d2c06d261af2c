/*
 * Saves the key map through AppSettingsStore and makes sure keymap.json exists in the current
 * format before it is opened for editing. TrySave turns I/O, access and security failures into a
 * message for the user. PrepareForEditing lets any failure propagate to its caller.
 */
using System;
using System.IO;
using System.Security;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Services;

public static class KeyMapStore
{
    /// <summary>Persists the map, returning a user-facing message on failure (null on success).</summary>
    public static string? TrySave(KeyMap keyMap)
    {
        try
        {
            AppSettingsStore.SaveKeyMap(keyMap);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            AppLog.Warn("keymap.json could not be saved", ex);
            // Only these three exception types become a message; any other exception reaches the
            // caller.
            return ex.Message;
        }
    }

    /// <summary>Editing shortcuts works on keymap.json, so a missing or legacy file is first written from
    /// the current map. Returns the file the editor will open.</summary>
    public static string PrepareForEditing(KeyMap keyMap)
    {
        string path = AppSettingsStore.KeyMapPath;
        // A file that is missing or legacy is overwritten from the map passed in; an existing
        // current file is left untouched.
        if (!File.Exists(path) || AppSettingsStore.IsLegacyKeyMapFile())
            AppSettingsStore.SaveKeyMap(keyMap);
        return path;
    }
}
