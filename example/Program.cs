// The host: builds the stand-in world with the items named on the command line, loads the plug-in
// as BepInEx does, lets Jotunn report the registered items and pieces, opens the Hammer menu on
// the Item Stands tab (with an optional search) and prints what the tab shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static int Main(string[] args)
    {
        bool mods = false;
        string search = null;
        var items = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--mods") mods = true;
            else if (args[i] == "--search" && i + 1 < args.Length) search = args[++i];
            else items.Add(args[i]);
        }
        if (items.Count == 0)
        {
            Console.Error.WriteLine("usage: Example [--mods] [--search TEXT] Name[:ItemType] ...");
            return 2;
        }

        World.Create();
        foreach (string spec in items)
        {
            string[] parts = spec.Split(':');
            var type = parts.Length > 1
                ? (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), parts[1], true)
                : ItemDrop.ItemData.ItemType.Material;
            if (!ObjectDB.instance.GetItemPrefab(parts[0])) World.AddItem(parts[0], type);
        }

        // BepInEx starts what lies in its plugins folder: the optional mods only when asked for.
        var plugins = new List<Assembly>();
        if (mods) plugins.Add(Assembly.Load("Mods"));
        plugins.Add(Assembly.Load("ItemStandMenu"));
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Chainloader.Load(manager, plugins.ToArray());

        Jotunn.Main.OnGameDataLoaded();
        World.OpenBuildMenu();
        if (!World.SelectTab("$jotunn_cat_item_stands"))
        {
            Console.WriteLine("The Hammer menu has no Item Stands tab.");
            return 1;
        }
        if (search != null) World.Search(search);
        Host.RunFrame();

        FieldInfo iconField = typeof(BuildUiPieceButton).GetField("m_icon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        foreach (BuildUiPieceButton button in World.ShownButtons())
        {
            Piece piece = button.Piece;
            Image icon = iconField.GetValue(button) as Image;
            string costs = string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
            Console.WriteLine(piece.m_name + " | " + (icon && icon.sprite ? icon.sprite.name : "(no icon)") + " | " + costs);
        }
        return 0;
    }
}
