/*
 * Keeps app shortcuts in lists keyed by an ID; Add replaces an ID's list, and Merge adds only IDs
 * not yet present.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public class AppShortcutStore
{
    private Dictionary<string, List<AppShortcut>> SiteAppShortcuts { get; }

    public AppShortcutStore()
    {
        SiteAppShortcuts = new Dictionary<string, List<AppShortcut>>();
    }

    public IEnumerable<AppShortcut> GetShortcuts()
    {
        var list = new List<AppShortcut>();
        foreach (var shortcuts in SiteAppShortcuts.Values)
        {
            list.AddRange(shortcuts);
        }

        // Flattens every list into a new one and sorts it by Name; OrderBy is lazy, so the sorting
        // runs when the result is enumerated.
        return list.OrderBy((shortcut) => shortcut.Name);
    }

    public void Add(string id, List<AppShortcut> shortcuts)
    {
        if (SiteAppShortcuts.ContainsKey(id))
        {
            SiteAppShortcuts.Remove(id);
        }

        SiteAppShortcuts.Add(id, shortcuts);
    }

    public void Clear()
    {
        SiteAppShortcuts.Clear();
    }

    public void Merge(AppShortcutStore newStore)
    {
        // The incoming lists are stored by reference, so both stores then hold the same List
        // objects.
        foreach (var id in newStore.SiteAppShortcuts.Keys)
        {
            var newShortcuts = newStore.SiteAppShortcuts[id];
            // Existing shortcuts are not overridden.
            if (!SiteAppShortcuts.ContainsKey(id)) Add(id, newShortcuts);
        }
    }
}
