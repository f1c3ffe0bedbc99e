// Jobs 11, 12 and 13: the optional SeneaL UI, Sailing and ItemStandAllItems mods, loaded as the
// example loads them with --mods; then the failure paths of the SeneaL hooks and the provider.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ItemStandMenu;
using Jotunn.Managers;
using SeneaLUI.Hud;
using UnityEngine;
using UnityEngine.UI;

public class ModTests
{
    /// <summary>The optional mods load before the plug-in, as the example loads them with --mods.</summary>
    [ModuleInitializer]
    internal static void LoadModsFirst()
    {
        Loaded.Plugins = new[] { Assembly.Load("Mods"), typeof(Plugin).Assembly };
    }

    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static object Get(object target, string name)
    {
        return target.GetType().GetField(name, Any).GetValue(target);
    }

    private static BuildMenuView View => (BuildMenuView)typeof(BuildMenuView).GetField("_instance", Any).GetValue(null);

    /// <summary>The SeneaL menu's visible slots: the piece each shows and its icon.</summary>
    private static List<(Piece Piece, Image Icon)> Slots()
    {
        return ((IList)Get(View, "_cells")).Cast<object>()
            .Select(c => ((Piece)Get(c, "Piece"), (Image)Get(Get(c, "Slot"), "_icon"))).ToList();
    }

    private static int StandTabCount()
    {
        return ((Dictionary<int, int>)Get(View, "_tagCounts"))[World.Menu.m_currentTagId];
    }

    [Fact]
    public void SeneaLMenuShowsEveryChoiceWithBadgesAndForgetsThemOnARebuild()
    {
        using var host = new Loaded("Wood", "SwordIron:OneHandedWeapon");
        Loaded.OpenTab();
        var slots = Slots();
        Assert.Equal(new[]
        {
            "FineWood (Horizontal)", "FineWood (Vertical)", "Hammer (Horizontal)", "Hammer (Vertical)",
            "SwordIron (Horizontal)", "SwordIron (Vertical)", "Wood (Horizontal)", "Wood (Vertical)"
        }, slots.Select(s => s.Piece.m_name));
        Assert.Equal(8, StandTabCount());
        Assert.All(slots, s => Assert.Equal(s.Piece.m_icon.name + (s.Piece.m_name.EndsWith("(Horizontal)") ? "_H" : "_V"), s.Icon.sprite.name));

        World.AddItem("Stone");
        Jotunn.Main.OnGameDataLoaded();
        Assert.All(slots, s => Assert.False(s.Piece));
        Loaded.OpenTab();
        Assert.Equal(10, Slots().Count);
        Assert.Contains(Slots(), s => s.Piece.m_name == "Stone (Vertical)" && s.Icon.sprite.name == "Stone_icon_V");
    }

    [Fact]
    public void SailingRaisesPlacedStandsButNotTheProxiesOrTheirGhost()
    {
        using var host = new Loaded("Wood");
        Player player = Player.m_localPlayer;
        PieceTable table = PieceManager.Instance.GetPieceTable("Hammer");
        Assert.All(table.m_pieces.Where(p => p.name.StartsWith(Plugin.PiecePrefix)), p => Assert.Equal(100f, p.GetComponent<WearNTear>().m_health));

        Piece stand = table.m_pieces.First(p => p.name == "itemstand").GetComponent<Piece>();
        Assert.True(player.SetSelectedPiece(stand));
        player.PlacePiece(stand, Vector3.zero, Quaternion.identity, false);
        Loaded.OpenTab();
        World.ShownButtons().First(b => b.Piece.m_name == "Wood (Vertical)").OnClick();
        var ghost = Loaded.Ghost;
        Assert.Equal(100f, ghost.GetComponent<WearNTear>().m_health);
        player.PlacePiece(player.GetSelectedPiece(), Vector3.one, Quaternion.identity, false);

        var placed = WearNTear.GetAllInstances().Where(w => w.name == "itemstand(Clone)").ToList();
        Assert.Equal(2, placed.Count);
        Assert.All(placed, w => Assert.Equal(100f * Sailing.Sailing.HealthFactor, w.m_health));
    }

    [Fact]
    public void AnItemWithoutAnAttachModelTakesTheModsModelOntoTheStand()
    {
        using var host = new Loaded("Wood");
        // Two hidden meshes in two branches: the plug-in cannot choose one, the mod takes the first.
        GameObject lantern = World.AddItem("Lantern", model: false);
        GameObject model = lantern.transform.Find("model").gameObject;
        Object.Instantiate(model, lantern.transform).SetActive(false);
        model.SetActive(false);
        Jotunn.Main.OnGameDataLoaded();
        Player player = Player.m_localPlayer;
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Lantern"), 1);
        Assert.Contains("Lantern (Vertical)", Loaded.OpenTab());

        World.ShownButtons().First(b => b.Piece.m_name == "Lantern (Vertical)").OnClick();
        player.PlacePiece(player.GetSelectedPiece(), Vector3.zero, Quaternion.identity, false);
        Host.RunFrame();
        ItemStand stand = Resources.FindObjectsOfTypeAll<ItemStand>().Single(s => s.name == "itemstand(Clone)");
        Assert.Equal("Lantern".GetStableHashCode(), stand.GetAttachedItem());
        var visual = (GameObject)Get(stand, "m_visualItem");
        Assert.Single(visual.GetComponentsInChildren<Renderer>(true), r => r.gameObject.activeInHierarchy);
        Assert.Equal(0, player.GetInventory().CountItems("Lantern"));
        Assert.Empty(host.Warnings);
    }

    [Fact]
    public void AProviderThatThrowsWarnsAndGivesNoModel()
    {
        using var host = new Loaded("Wood");
        // The mod's provider throws for an object that is no item; no menu path hands it one.
        Assert.Null(Attachment.GetPrefab(new GameObject("Lamp")));
        Assert.True(host.Warned("Lamp / model: Attachment provider failed."));
    }

    /// <summary>An ItemStandAllItems of another version, whose Attacher has no GetAttach.</summary>
    private static class OtherAttacher
    {
    }

    /// <summary>The mod type that TypeByName answers with another version while a redirect is on.</summary>
    private static (string Name, System.Type Type) otherVersion;

    private static bool FindOtherVersion(string name, ref System.Type __result)
    {
        if (name != otherVersion.Name) return true;
        __result = otherVersion.Type;
        return false;
    }

    /// <summary>Points the plug-in's lookup of a mod type by name at another version.</summary>
    private static Harmony Redirect(string name, System.Type type)
    {
        otherVersion = (name, type);
        var redirect = new Harmony("tests.other-version");
        redirect.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.TypeByName), new[] { typeof(string) }),
            prefix: new HarmonyMethod(typeof(ModTests), nameof(FindOtherVersion)));
        return redirect;
    }

    [Fact]
    public void AProviderWithoutItsLookupWarnsAndIsNotAsked()
    {
        using var host = new Loaded("Wood");
        // The provider is looked up when Attachment first initialises, so a fresh copy of the
        // plug-in's assembly is loaded while the lookup is pointed at the other version. Harmony
        // finds patch methods by module version id, so the copy gets its own id: with the
        // plug-in's, later tests' patches could run the copy's methods.
        byte[] image = System.IO.File.ReadAllBytes(typeof(Plugin).Assembly.Location);
        using (var pe = new PEReader(new System.IO.MemoryStream(image)))
        {
            MetadataReader metadata = pe.GetMetadataReader();
            int mvid = pe.PEHeaders.MetadataStartOffset + metadata.GetHeapMetadataOffset(HeapIndex.Guid)
                + (MetadataTokens.GetHeapOffset(metadata.GetModuleDefinition().Mvid) - 1) * 16;
            System.Guid.NewGuid().TryWriteBytes(new System.Span<byte>(image, mvid, 16));
        }
        var fresh = new System.Runtime.Loader.AssemblyLoadContext("tests.fresh-plugin", true);
        Harmony redirect = Redirect("ItemStandAllItems.Attacher", typeof(OtherAttacher));
        try
        {
            MethodInfo getPrefab = fresh.LoadFromStream(new System.IO.MemoryStream(image))
                .GetType("ItemStandMenu.Attachment").GetMethod("GetPrefab", Any);
            Assert.Null(getPrefab.Invoke(null, new object[] { new GameObject("Lamp") }));
            Assert.True(host.Warned("ItemStandAllItems / compatibility: Attachment provider method unavailable."));
        }
        finally
        {
            redirect.UnpatchAll(redirect.Id);
            fresh.Unload();
        }
    }

    /// <summary>A SeneaL build menu of another version, whose CountTag takes no tag id.</summary>
    private sealed class OtherBuildMenuView
    {
        internal static object _instance = null;
        internal bool _applied = false;
        internal void Collect(BuildUi ui) { }
        internal int CountTag(BuildUi ui) { return 0; }
    }

    [Fact]
    public void SeneaLMenuThatCannotBeHookedLeavesTheNativeTab()
    {
        Harmony redirect = Redirect("SeneaLUI.Hud.BuildMenuView", typeof(OtherBuildMenuView));
        Loaded host;
        try
        {
            host = new Loaded("Wood");
        }
        finally
        {
            redirect.UnpatchAll(redirect.Id);
        }
        using (host)
        {
            Assert.Single(host.Warnings, w => w.Contains("SeneaL UI compatibility unavailable: build menu signature changed."));
            Assert.Equal(6, Loaded.OpenTab().Count);
            // Unhooked, the mod's menu gets the native tab's loaded piece, without a badge.
            Assert.Equal("FineWood_icon", Assert.Single(Slots()).Icon.sprite.name);

            // Hooks that fail half-way (here: no plug-in left to subscribe) are all taken off again.
            Object.Destroy(Plugin.Instance);
            var harmony = new Harmony("tests.seneal");
            ItemStandMenu.SeneaLUI.TryInstall(harmony);
            Assert.True(host.Warned("SeneaL UI compatibility failed"));
            Assert.Empty(harmony.GetPatchedMethods());
        }
    }
}
