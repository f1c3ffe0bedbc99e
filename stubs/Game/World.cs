// Stand-in for the game: the one world setup shared by the example and the tests (vanilla prefabs, singletons, player, menu).
using UnityEngine;

public static partial class World
{
    /// <summary>The inactive holder of every prefab, so prefabs never wake.</summary>
    public static GameObject Prefabs { get; private set; }

    /// <summary>
    /// Resets the engine and builds the world: FineWood, the itemstand (wall, upright plate) and itemstandh (floor, flat plate)
    /// prefabs, the Hammer with its piece table, the game's singletons, the local player and the build menu.
    /// </summary>
    public static void Create()
    {
        Host.Reset();
        Prefabs = new GameObject("Prefabs");
        Prefabs.SetActive(false);
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();

        ItemDrop wood = AddItem("FineWood").GetComponent<ItemDrop>();
        PieceTable table = Child("_HammerPieceTable", Prefabs.transform).AddComponent<PieceTable>();
        table.m_pieces.Add(Stand("itemstand", ItemStand.PieceOrientationType.Horizontal, wood));
        table.m_pieces.Add(Stand("itemstandh", ItemStand.PieceOrientationType.Vertical, wood));
        ZNetScene.instance.m_nonNetViewPrefabs.Add(table.gameObject);
        AddItem("Hammer", ItemDrop.ItemData.ItemType.Tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_buildPieces = table;
        player.m_knownRecipes.Add("$piece_itemstand");
        player.UpdateAvailablePiecesList();
        Localization.AddWord("$piece_itemstand", "Item Stand");
        CreateMenu();
    }

    /// <summary>
    /// Makes an item prefab named name (its shared name too) with a "model" child renderer and, when model is
    /// true, an "attach" child renderer; registers it in ObjectDB and ZNetScene. The icon defaults to a blank
    /// sprite named name + "_icon".
    /// </summary>
    public static GameObject AddItem(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, Sprite icon = null, bool model = true)
    {
        GameObject item = Child(name, Prefabs.transform);
        ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_description = name + " description";
        shared.m_itemType = type;
        shared.m_icons = new[] { icon ? icon : BlankSprite(name + "_icon") };
        Box("model", item.transform, Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f));
        if (model)
        {
            Box("attach", item.transform, Vector3.zero, new Vector3(0.1f, 0.1f, 0.1f));
        }
        ObjectDB.instance.m_items.Add(item);
        ZNetScene.instance.m_prefabs.Add(item);
        return item;
    }

    /// <summary>A blank 4x4 sprite with this name.</summary>
    public static Sprite BlankSprite(string name)
    {
        Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        sprite.name = name;
        return sprite;
    }

    /// <summary>An item stand prefab: a plate, an attach point in front of it, and the stand's components.</summary>
    private static GameObject Stand(string name, ItemStand.PieceOrientationType orientation, ItemDrop wood)
    {
        GameObject stand = Child(name, Prefabs.transform);
        Piece piece = stand.AddComponent<Piece>();
        piece.m_name = "$piece_itemstand";
        piece.m_description = "$piece_itemstand_description";
        piece.m_icon = BlankSprite(name + "_icon");
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_usage = Piece.UsageTagFlags.Furniture;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 1 } };
        stand.AddComponent<ZNetView>();
        stand.AddComponent<WearNTear>();
        // The wall stand holds items out from its upright plate; the floor stand (Vertical) stands them on its flat one.
        bool wall = orientation == ItemStand.PieceOrientationType.Horizontal;
        Box("plate", stand.transform, wall ? new Vector3(0f, 0f, 0.025f) : new Vector3(0f, 0.025f, 0f),
            wall ? new Vector3(0.5f, 0.5f, 0.05f) : new Vector3(0.5f, 0.05f, 0.5f));
        Transform attach = Child("attach", stand.transform).transform;
        attach.localPosition = wall ? new Vector3(0f, 0f, 0.1f) : new Vector3(0f, 0.1f, 0f);
        ItemStand itemStand = stand.AddComponent<ItemStand>();
        itemStand.m_attachOther = attach;
        itemStand.m_orientationType = orientation;
        ZNetScene.instance.m_prefabs.Add(stand);
        return stand;
    }

    private static GameObject Child(string name, Transform parent)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    /// <summary>A child holding a box mesh of this size at center, with a MeshFilter and a MeshRenderer.</summary>
    private static void Box(string name, Transform parent, Vector3 center, Vector3 size)
    {
        GameObject box = Child(name, parent);
        box.transform.localPosition = center;
        Vector3[] vertices = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            vertices[i] = new Vector3(size.x * ((i & 1) - 0.5f), size.y * (((i >> 1) & 1) - 0.5f), size.z * (((i >> 2) & 1) - 0.5f));
        }
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = vertices;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        box.AddComponent<MeshFilter>().sharedMesh = mesh;
        box.AddComponent<MeshRenderer>();
    }
}
