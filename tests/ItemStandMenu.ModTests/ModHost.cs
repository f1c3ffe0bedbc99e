// Test helper: a fresh stand-in world with the optional mods and the plug-in loaded as the example
// host loads them with --mods (mods first, as BepInEx loads its plugins folder), and the warnings
// they log. Disposing unloads the plug-in and takes the mods' patches away, as a new process would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class ModHost : IDisposable
{
    internal const string StandTab = "$jotunn_cat_item_stands";
    private static readonly string[] ModIds = { SeneaLUI.SeneaLUIPlugin.Guid, Sailing.Sailing.Guid, ItemStandAllItems.ItemStandAllItemsPlugin.Guid };
    internal readonly GameObject Manager;
    internal readonly List<string> Warnings = new List<string>();

    /// <summary>Items are "Name" or "Name:ItemType"; Jotunn reports them registered at once.</summary>
    internal ModHost(params string[] items)
    {
        World.Create();
        foreach (string spec in items)
        {
            string[] parts = spec.Split(':');
            World.AddItem(parts[0], parts.Length > 1 ? Enum.Parse<ItemDrop.ItemData.ItemType>(parts[1]) : ItemDrop.ItemData.ItemType.Material);
        }
        Application.logMessageReceived += OnLog;
        Manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(Manager);
        Chainloader.Load(Manager, Assembly.Load("Mods"), typeof(ItemStandMenu.Plugin).Assembly);
        Jotunn.Main.OnGameDataLoaded();
    }

    /// <summary>Opens the Hammer menu on the Item Stands tab and returns the names the native tab shows.</summary>
    internal static List<string> OpenTab()
    {
        World.OpenBuildMenu();
        Assert.True(World.SelectTab(StandTab));
        return World.ShownButtons().Select(b => b.Piece.m_name).ToList();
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
        foreach (string id in ModIds) new Harmony(id).UnpatchAll(id);
    }
}
