// Test helper: a fresh stand-in world with the plug-in loaded as the example host loads it, the
// warnings it logs, and the player's view of the Item Stands tab. Disposing unloads the plug-in and
// takes every patch away, as a new process would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using ItemStandMenu;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class Loaded : IDisposable
{
    internal const string StandTab = "$jotunn_cat_item_stands";
    internal readonly GameObject Manager;
    internal readonly List<string> Warnings = new List<string>();
    /// <summary>What BepInEx finds in its plugins folder; the mod tests put the optional mods first.</summary>
    internal static Assembly[] Plugins = { typeof(Plugin).Assembly };

    /// <summary>Items are "Name" or "Name:ItemType"; Jotunn reports them registered at once.</summary>
    internal Loaded(params string[] items)
    {
        World.Create();
        foreach (string spec in items)
        {
            string[] parts = spec.Split(':');
            World.AddItem(parts[0], parts.Length > 1 ? Enum.Parse<ItemDrop.ItemData.ItemType>(parts[1]) : ItemDrop.ItemData.ItemType.Material);
        }
        Application.logMessageReceived += OnLog;
        Manager = new GameObject("BepInEx_Manager");
        Chainloader.Load(Manager, Plugins);
        Jotunn.Main.OnGameDataLoaded();
    }

    internal static Player Player => Player.m_localPlayer;

    /// <summary>The player's placement ghost, a private field of the game's.</summary>
    internal static GameObject Ghost => (GameObject)AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(Player);

    /// <summary>The item previews on the placement ghost.</summary>
    internal static Transform[] Previews() => Ghost.GetComponentsInChildren<Transform>(true).Where(t => t.name == "ItemStand_ItemPreview").ToArray();

    /// <summary>Opens the Hammer menu on the Item Stands tab and returns the names it shows.</summary>
    internal static List<string> OpenTab(string search = null)
    {
        World.OpenBuildMenu();
        Assert.True(World.SelectTab(StandTab));
        if (search != null) World.Search(search);
        return Shown();
    }

    internal static List<string> Shown()
    {
        return World.ShownButtons().Select(b => b.Piece.m_name).ToList();
    }

    internal static BuildUiPieceButton Button(string name)
    {
        return World.ShownButtons().First(b => b.Piece.m_name == name);
    }

    internal bool Warned(string text)
    {
        return Warnings.Any(w => w.Contains(text));
    }

    private void OnLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Warning) Warnings.Add(condition);
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        if (Manager) UnityEngine.Object.Destroy(Manager);
        foreach (string id in Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToList())
            new Harmony(id).UnpatchAll(id);
    }
}
