// Job 10: a world stand shows a recovered or isolated model for an item without a usable attach
// model, aligned to the plate; then the rules Model and Attachment rest on.
using System;
using System.Linq;
using ItemStandMenu;
using UnityEngine;
using Object = UnityEngine.Object;

public class DisplayTests
{
    /// <summary>
    /// Clicks the entry so its stand becomes the selected piece, gives the player the item plus one
    /// FineWood, places at (3, 0, 0) and runs one frame before the lookup. Single needs exactly one
    /// stand clone, so a test placing twice destroys its first stand in between.
    /// </summary>
    private static ItemStand Place(string entry, GameObject item)
    {
        Loaded.OpenTab();
        Loaded.Button(entry).OnClick();
        Loaded.Player.GetInventory().AddItem(item, 1);
        Loaded.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("FineWood"), 1);
        Loaded.Player.PlacePiece(Loaded.Player.GetSelectedPiece(), new Vector3(3f, 0f, 0f), Quaternion.identity, false);
        Host.RunFrame();
        return Resources.FindObjectsOfTypeAll<ItemStand>().Single(s => s.name == "itemstand(Clone)" || s.name == "itemstandh(Clone)");
    }

    /// <summary>
    /// The mesh has just two vertices, at -0.1 and 0.1 on every axis, so its bounds are a 0.2 cube
    /// centred on the box's origin, which SetParent with false leaves at the parent's origin.
    /// </summary>
    private static GameObject Box(string name, Transform parent)
    {
        GameObject box = new GameObject(name);
        box.transform.SetParent(parent, false);
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = new[] { Vector3.one * -0.1f, Vector3.one * 0.1f };
        box.AddComponent<MeshFilter>().sharedMesh = mesh;
        box.AddComponent<MeshRenderer>();
        return box;
    }

    /// <summary>
    /// Builds a feast piece with a single requirement naming resource, which may be null, and
    /// registers it in ZNetScene's prefab list.
    /// </summary>
    private static Feast AddFeast(string name, ItemDrop resource)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(World.Prefabs.transform, false);
        prefab.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = resource } };
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab.AddComponent<Feast>();
    }

    /// <summary>
    /// Inactive objects count too, and sorting by name makes comparisons independent of hierarchy
    /// order.
    /// </summary>
    private static string[] Meshes(GameObject model)
    {
        return model.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.name).OrderBy(n => n).ToArray();
    }

    /// <summary>
    /// Calls Model.Prepare with its third argument false and checks its contract: a returned holder
    /// is inactive and is the direct parent of the result; a null holder is also accepted.
    /// </summary>
    private static GameObject Prepare(GameObject item, GameObject source, out bool recovered, bool isolate = false)
    {
        GameObject result = Model.Prepare(item, source, false, out GameObject holder, out recovered, isolate);
        Assert.True(holder == null || (result.transform.parent == holder.transform && !holder.activeSelf));
        return result;
    }

    [Fact]
    public void WorldStandsShowTheWholeItemOrTheFeastPieceOnThePlate()
    {
        using var host = new Loaded("Wood");
        GameObject bare = World.AddItem("Bare", model: false);
        GameObject stew = World.AddItem("Stew", ItemDrop.ItemData.ItemType.Consumable);
        Feast feast = AddFeast("StewFeast", null);
        feast.m_foodItem = stew.GetComponent<ItemDrop>();
        Box("pie", feast.transform);
        Jotunn.Main.OnGameDataLoaded();

        ItemStand stand = Place("Bare (Vertical)", bare);
        // The visual is the first child of the stand's other-attach point; the bare item has no
        // attach model, so its whole model mesh is shown, without the ItemDrop.
        Transform visual = stand.m_attachOther.GetChild(0);
        Assert.Equal(new[] { "model" }, Meshes(visual.gameObject));
        Assert.Null(visual.GetComponentInChildren<ItemDrop>(true));
        // Pushed out along z to sit 0.005 in front of the wall stand's upright plate.
        Near(new Vector3(3f, 0f, 0.155f), visual.position);
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "ItemStand_ModelTemplate");
        Object.Destroy(stand.gameObject);

        // The stew is StewFeast's food, so its horizontal stand shows the feast's pie mesh.
        stand = Place("Stew (Horizontal)", stew);
        visual = stand.m_attachOther.GetChild(0);
        Assert.Equal(new[] { "pie" }, Meshes(visual.gameObject));
    }

    [Fact]
    public void PrepareKeepsFeastPartsAtFullAndHiddenMeshesOfOneBranch()
    {
        using var host = new Loaded();
        Feast feast = AddFeast("Feast", null);
        GameObject shown = Box("shown", feast.transform), high = Box("high", feast.transform);
        GameObject below = Box("below", feast.transform), spare = Box("spare", feast.transform);
        spare.SetActive(false);
        feast.m_feastParts.Add(new Feast.FeastLevel { m_onAboveEquals = shown, m_threshold = 1f });
        feast.m_feastParts.Add(new Feast.FeastLevel { m_onAboveEquals = high, m_onBelow = below, m_threshold = 1.5f, m_thresholdBelowMax = 0.5f });
        // The first level listing a part decides it.
        feast.m_feastParts.Add(new Feast.FeastLevel { m_onBelow = shown, m_threshold = 1f });
        // Expected: shown and below stay, high and the inactive spare are left out, and recovered
        // is true.
        Assert.Equal(new[] { "below", "shown" }, Meshes(Prepare(feast.gameObject, feast.gameObject, out bool recovered)));
        Assert.True(recovered);

        // With the attach renderer disabled, the only hidden branch is the inactive body holding b
        // with a nested inside it, so isolation keeps that branch whole.
        GameObject item = World.AddItem("Chest");
        GameObject attach = item.transform.Find("attach").gameObject;
        attach.GetComponent<MeshRenderer>().enabled = false;
        GameObject body = new GameObject("body");
        body.transform.SetParent(attach.transform, false);
        body.SetActive(false);
        Box("a", Box("b", body.transform).transform);
        Assert.Equal(new[] { "a", "b" }, Meshes(Prepare(item, attach, out _, true)));

        // A second inactive branch, lid, makes the choice ambiguous: Prepare returns null and
        // warns.
        Box("lid", attach.transform).SetActive(false);
        Assert.Null(Prepare(item, attach, out _, true));
        Assert.True(host.Warned("Chest / model: No unambiguous display mesh in the attachment hierarchy."));
    }

    [Fact]
    public void PrepareIsolatesOnlyModelsThatCannotBeSpawnedAsTheyAre()
    {
        using var host = new Loaded();
        // Each action makes the attach object unfit to spawn as it is: inactive, with a ZNetView,
        // a nested ItemDrop, a non-kinematic Rigidbody, only a hidden child mesh, or a skin bound
        // to a bone outside it.
        Action<GameObject>[] unsafeModels =
        {
            a => a.SetActive(false),
            a => a.AddComponent<ZNetView>(),
            a => Box("shard", a.transform).AddComponent<ItemDrop>(),
            a => a.AddComponent<Rigidbody>(),
            a =>
            {
                a.GetComponent<MeshRenderer>().enabled = false;
                Box("hidden", a.transform).SetActive(false);
            },
            a =>
            {
                SkinnedMeshRenderer skin = new GameObject("skin").AddComponent<SkinnedMeshRenderer>();
                skin.transform.SetParent(a.transform, false);
                skin.sharedMesh = a.GetComponent<MeshFilter>().sharedMesh;
                // The bone is the item's model object, outside attach; the check below needs every
                // bone of the copy inside Display.
                skin.bones = new[] { a.transform.parent.Find("model") };
            },
        };
        for (int i = 0; i < unsafeModels.Length; i++)
        {
            GameObject item = World.AddItem("Unsafe" + i);
            GameObject attach = item.transform.Find("attach").gameObject;
            unsafeModels[i](attach);
            GameObject display = Prepare(item, attach, out _);
            Assert.Equal("Display", display.name);
            Assert.All(display.GetComponentsInChildren<Component>(true), c => Assert.True(c is Transform || c is MeshFilter || c is Renderer));
            Assert.All(display.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(s => s.bones), b => Assert.True(b.IsChildOf(display.transform)));
        }

        GameObject plain = World.AddItem("Plain");
        GameObject plainAttach = plain.transform.Find("attach").gameObject;
        // A kinematic Rigidbody alone does not force isolation, so the attach object itself comes
        // back.
        plainAttach.AddComponent<Rigidbody>().isKinematic = true;
        Assert.Same(plainAttach, Prepare(plain, plainAttach, out _));
    }

    [Fact]
    public void FeastIndexDropsNamesClaimedByTwoPieces()
    {
        using var host = new Loaded();
        GameObject honey = World.AddItem("Honey");
        GameObject attach = honey.transform.Find("attach").gameObject;
        Feast feast = AddFeast("HoneyFeast", honey.GetComponent<ItemDrop>());
        feast.m_foodItem = honey.GetComponent<ItemDrop>();
        Box("pot", feast.transform);
        // HoneyFeast has honey as food and as its requirement, so honey resolves to the feast's
        // pot.
        Assert.Equal(new[] { "pot" }, Meshes(Prepare(honey, attach, out bool recovered)));
        Assert.True(recovered);

        // HoneyPile needs two honey, and the pot is still chosen.
        AddFeast("HoneyPile", honey.GetComponent<ItemDrop>()).GetComponent<Piece>().m_resources[0].m_amount = 2;
        Assert.Equal(new[] { "pot" }, Meshes(Prepare(honey, attach, out _)));

        // HoneyCake's requirement keeps the amount it was created with, making it a second
        // claimant: the name leaves the index and Prepare returns the attach model with recovered
        // false.
        AddFeast("HoneyCake", honey.GetComponent<ItemDrop>());
        Assert.Same(attach, Prepare(honey, attach, out recovered));
        Assert.False(recovered);
    }

    /// <summary>
    /// Spawns the stand at (5, 0, 0), puts a box at local under its attach point and aligns it; the
    /// result is the box's offset from the attach point, rotated back into the stand's frame, minus
    /// local. For itemstand and local (0, 0.5, 0) that is (0, -0.5, 0.055): y centred, pushed 0.055
    /// along z.
    /// </summary>
    private static Vector3 Aligned(string standName, Vector3 local, Quaternion rotation, bool recovered = true)
    {
        ItemStand stand = Object.Instantiate(ZNetScene.instance.GetPrefab(standName), new Vector3(5f, 0f, 0f), rotation).GetComponent<ItemStand>();
        Transform visual = Box("visual", stand.m_attachOther).transform;
        visual.localPosition = local;
        Model.Align(stand, visual.gameObject, recovered);
        return Quaternion.Inverse(rotation) * (visual.position - stand.m_attachOther.position) - local;
    }

    private static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).magnitude < 1e-4f, expected + " != " + actual);
    }

    [Fact]
    public void AlignPushesAlongThePlateAxisAndCentresOnlyOffAxesThatMissIt()
    {
        using var host = new Loaded();
        Quaternion turned = Quaternion.Euler(0f, 90f, 0f);
        // On the horizontal stand the push runs along y whatever the rotation; with recovered
        // false nothing moves, a box already at y 0.06 stays, and one at x 1 is pulled back to
        // centre.
        Near(new Vector3(0f, 0.055f, 0f), Aligned("itemstandh", Vector3.zero, turned));
        Near(Vector3.zero, Aligned("itemstandh", Vector3.zero, turned, false));
        Near(Vector3.zero, Aligned("itemstandh", new Vector3(0f, 0.06f, 0f), Quaternion.identity));
        Near(new Vector3(-1f, 0.055f, 0f), Aligned("itemstandh", new Vector3(1f, 0f, 0f), Quaternion.identity));
        Near(new Vector3(0f, 0f, 0.055f), Aligned("itemstand", Vector3.zero, turned));
        Near(new Vector3(0f, -0.5f, 0.055f), Aligned("itemstand", new Vector3(0f, 0.5f, 0f), Quaternion.identity));

        // A plate thinner along x is pushed along x; a plate centred on the attach point leaves no side.
        Transform plate = ZNetScene.instance.GetPrefab("itemstand").transform.Find("plate");
        // This changes the prefab itself, so later copies inherit it: with the turned plate offset
        // to +0.025 on x, the box is pushed 0.105 toward -x.
        plate.localRotation = turned;
        plate.localPosition = new Vector3(0.025f, 0f, 0f);
        Near(new Vector3(-0.105f, 0f, 0f), Aligned("itemstand", Vector3.zero, Quaternion.identity));
        plate.localPosition = Vector3.zero;
        Near(Vector3.zero, Aligned("itemstand", Vector3.zero, Quaternion.identity));
    }

    [Fact]
    public void BrokenVisualsOnWorldStandsWarnOncePerItemStageAndReason()
    {
        using var host = new Loaded();
        // Hollow loses every renderer, Flat gets a zero-scaled attach and Broken has no shared
        // item data.
        foreach (Renderer renderer in World.AddItem("Hollow").GetComponentsInChildren<Renderer>(true)) Object.Destroy(renderer);
        World.AddItem("Flat").transform.Find("attach").localScale = Vector3.zero;
        World.AddItem("Broken").GetComponent<ItemDrop>().m_itemData.m_shared = null;
        ItemStand stand = Object.Instantiate(ZNetScene.instance.GetPrefab("itemstand")).GetComponent<ItemStand>();
        // Hollow set twice with different arguments still warns once.
        stand.SetVisualItem("Hollow".GetStableHashCode(), 0, 0);
        stand.SetVisualItem("Hollow".GetStableHashCode(), 1, 0);
        stand.SetVisualItem("Flat".GetStableHashCode(), 0, 0);
        // Broken's exception escapes SetVisualItem, yet its warning is already logged.
        Assert.Throws<NullReferenceException>(() => stand.SetVisualItem("Broken".GetStableHashCode(), 0, 0));
        Assert.Single(host.Warnings, w => w.Contains("Hollow / itemstand(Clone): Saved attachment has no visual model or renderer."));
        Assert.True(host.Warned("Flat / itemstand(Clone): Saved attachment has an invalid visual transform."));
        Assert.True(host.Warned("Broken / itemstand(Clone): Attachment visual creation threw an exception."));

        // With the name differing only by the (Clone) suffix, Hollow still gets no second warning.
        stand.name = "itemstand";
        stand.SetVisualItem("Hollow".GetStableHashCode(), 0, 1);
        Assert.Single(host.Warnings, w => w.Contains("Hollow"));
    }

    [Fact]
    public void ValidTransformRejectsNonFiniteValuesAndAllZeroScale()
    {
        Transform t = new GameObject("t").transform;
        // A scale of (0, 0, 1) passes: only an all-zero scale is refused, as are the NaN position,
        // NaN rotation and infinite scale below.
        t.localScale = new Vector3(0f, 0f, 1f);
        Assert.True(Attachment.ValidTransform(t));
        t.localPosition = new Vector3(float.NaN, 0f, 0f);
        Assert.False(Attachment.ValidTransform(t));
        t.localPosition = Vector3.zero;
        t.localRotation = new Quaternion(0f, 0f, 0f, float.NaN);
        Assert.False(Attachment.ValidTransform(t));
        t.localRotation = Quaternion.identity;
        t.localScale = new Vector3(1f, float.PositiveInfinity, 1f);
        Assert.False(Attachment.ValidTransform(t));
        t.localScale = Vector3.zero;
        Assert.False(Attachment.ValidTransform(t));
    }
}
