/*
 * Reads the key map through AppSettingsStore. Any exception during the read is turned into a
 * problem entry and the default map is used instead. Every entry in the caller's problems list is
 * then logged as a warning.
 */
using System;
using System.Collections.Generic;
using SelsaRel.Core.Commands;
using SelsaRel.Core.Persistence;

namespace SelsaRel.App.Services;

/// <summary>Loads keymap.json defensively: problems are reported, and a file that can't be read falls back
/// to the defaults.</summary>
public static class KeyMapLoader
{
    public static KeyMap Load(List<string> problems)
    {
        KeyMap map;
        try
        {
            map = AppSettingsStore.LoadKeyMap(problems, out bool legacyMap);
            // A legacy map only changes what is logged here; the map that was read is returned as
            // it is.
            if (legacyMap)
                AppLog.Info("Key map: keymap.json is a full map from a version before 2026-09-25; only its edits of the old default keys were applied. The next change in Customize shortcuts rewrites it.");
        }
        catch (Exception ex)
        {
            problems.Add("keymap.json could not be read: " + ex.Message);
            map = KeyMap.CreateDefault();
        }
        // This logs every entry in the list, including any the caller added before calling Load.
        foreach (var problem in problems)
            AppLog.Warn("Key map: " + problem);
        return map;
    }
}
