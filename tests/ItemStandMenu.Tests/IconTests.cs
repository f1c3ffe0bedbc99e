// Job 5: catalogue buttons show their icon with an H or V badge, and an item without an icon gets a
// rendered one; then the badge drawing, the view on a reused button and the rendered-icon cache.
using System.Linq;
using System.Reflection;
using ItemStandMenu;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

public class IconTests
{
    /// <summary>
    /// Gold is the badge core and Black its outline, as the pixel checks below expect; Blue fills
    /// the test icons.
    /// </summary>
    private static readonly Color32 Blue = new Color32(0, 0, 255, 255);
    private static readonly Color32 Gold = new Color32(255, 202, 96, 255);
    private static readonly Color32 Black = new Color32(0, 0, 0, 255);

    /// <summary>
    /// A readable RGBA32 texture of one colour, shown whole by a sprite pivoted at its centre.
    /// </summary>
    private static Sprite Solid(string name, int width, int height, Color32 color)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
        texture.SetPixels32(Enumerable.Repeat(color, width * height).ToArray());
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        sprite.name = name;
        return sprite;
    }

    // A badged texture is no longer readable, so its pixels come back the way a GPU copy would.
    private static Color32[] Pixels(Sprite sprite)
    {
        Texture2D source = sprite.texture;
        // Blit with scale 1 and offset 0 copies the texture unchanged; ReadPixels reads the active
        // render texture, which is reset to null afterwards so later reads are not aimed at it.
        var target = new RenderTexture(source.width, source.height, 0);
        Graphics.Blit(source, target, new Vector2(1f, 1f), new Vector2(0f, 0f));
        RenderTexture.active = target;
        var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        RenderTexture.active = null;
        return copy.GetPixels32();
    }

    private static Color32[] ButtonPixels(string name) => Pixels(Loaded.Button(name).m_icon.sprite);

    // The one-time warnings are static and live for the process.
    private static void ResetWarning(System.Type type, string field)
    {
        // Putting the flag back to false lets the next host warn again, so each Single warning
        // check sees exactly one.
        type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }

    private static Piece Stand(string name) => PrefabManager.Instance.GetPrefab(name).GetComponent<Piece>();

    [Fact]
    public void CatalogueButtonsShowABadgeInTheCornerAndItemsWithoutAnIconARenderedOne()
    {
        using var host = new Loaded();
        World.AddItem("Wood", icon: Solid("Wood_icon", 4, 4, Blue));
        Object.Destroy(World.AddItem("Bare").GetComponent<ItemDrop>().m_itemData.GetIcon());
        World.AddItem("Iconless").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new Sprite[0];
        Jotunn.Main.OnGameDataLoaded();
        Loaded.OpenTab();

        Color32[] h = ButtonPixels("Wood (Horizontal)"), v = ButtonPixels("Wood (Vertical)");
        foreach (Color32[] icon in new[] { h, v })
        {
            Assert.Equal(96 * 96, icon.Length);
            // Pixels run row by row from the bottom, so index i is x = i % 96, y = i / 96; the
            // corner is x 66 to 95 on rows 0 to 40, and index 2015 (x 95, y 20) lies in it. Every
            // pixel outside stays Blue.
            var corner = Enumerable.Range(0, icon.Length).ToLookup(i => i % 96 >= 66 && i / 96 <= 40, i => icon[i]);
            Assert.All(corner[false], c => Assert.Equal(Blue, c));
            Assert.Contains(Gold, corner[true]);
            Assert.Contains(Black, corner[true]);
        }
        // The H and V badges differ.
        Assert.NotEqual(h, v);

        Piece bare = Loaded.Button("Bare (Horizontal)").Piece;
        // Bare's icon was destroyed and Iconless has none, so both get a rendered icon named
        // Display, whose badged copy adds _H.
        Assert.Equal("Display", bare.m_icon.name);
        Assert.Equal("Display_H", Loaded.Button("Bare (Horizontal)").m_icon.sprite.name);
        Assert.Contains(Gold, ButtonPixels("Bare (Vertical)"));
        Assert.Equal("Display", Loaded.Button("Iconless (Vertical)").Piece.m_icon.name);
    }

    [Fact]
    public void BadgesAreAnHOrAVWithABlackOutlineAndAGoldCoreOnAScaledCopy()
    {
        using var host = new Loaded();
        Texture2D wide = OrientationIcon.Create(Solid("wide", 128, 64, Blue), true).texture;
        // A 128 by 64 icon is scaled to 96 wide, keeping its aspect: 96 by 48.
        Assert.Equal((96, 48), (wide.width, wide.height));
        Sprite packed = Solid("atlas", 64, 32, Blue);
        packed.packed = true;
        // Only the sprite's 32 by 32 rect within the 64 by 32 atlas counts, so the copy is 96
        // square.
        packed.textureRect = new Rect(32, 0, 32, 32);
        Assert.Equal(96, OrientationIcon.Create(packed, true).texture.height);

        Sprite square = Solid("square", 32, 32, Blue);
        Color32[] h = Pixels(OrientationIcon.Create(square, true)), v = Pixels(OrientationIcon.Create(square, false));
        // Pixel (x, y) of a 96-wide icon.
        Color32 At(Color32[] icon, int x, int y) => icon[y * 96 + x];
        // Soft edge over the icon, black outline, gold blended over black, gold core: across the
        // H's right arm and up from the V's bottom tip.
        Color32[] profile = { new Color32(0, 0, 110, 255), Black, Black, new Color32(175, 139, 66, 255), Gold };
        Assert.Equal(profile, new[] { 95, 94, 93, 92, 91 }.Select(x => At(h, x, 20)));
        Assert.Equal(profile, new[] { 0, 1, 2, 3, 4 }.Select(y => At(v, 81, y)));
        // (81, 19) lies on the H's gold core but not on the V; (81, 3) is outside the H's badge
        // and keeps the icon's blue.
        Assert.Equal(Gold, At(h, 81, 19));
        Assert.NotEqual(Gold, At(v, 81, 19));
        Assert.Equal(Blue, At(h, 81, 3));
        // Over a fully transparent icon only the soft edge remains, black at alpha 145.
        Assert.Equal(new Color32(0, 0, 0, 145), At(Pixels(OrientationIcon.Create(Solid("clear", 32, 32, default), true)), 95, 20));
    }

    [Fact]
    public void NoBadgeWithoutADeviceForARotatedAtlasSpriteOrWithoutAnIconImage()
    {
        using (var host = new Loaded("Wood"))
        {
            // With no graphics device, buttons show the piece's own icon unbadged.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            Loaded.OpenTab();
            Assert.All(World.ShownButtons(), b => Assert.Same(b.Piece.m_icon, b.m_icon.sprite));
        }

        // Each one-time warning is reset first, because an earlier test may have set it.
        ResetWarning(typeof(OrientationIcon), "warned");
        using (var host = new Loaded())
        {
            Sprite rotated = Solid("Amber_icon", 4, 4, Blue);
            rotated.packed = true;
            // A rotated atlas sprite is not badged: both entries keep it, with one warning.
            rotated.packingRotation = SpritePackingRotation.Rotate180;
            World.AddItem("Amber", icon: rotated);
            Jotunn.Main.OnGameDataLoaded();
            Loaded.OpenTab();
            Assert.Same(rotated, Loaded.Button("Amber (Horizontal)").m_icon.sprite);
            Assert.Same(rotated, Loaded.Button("Amber (Vertical)").m_icon.sprite);
            Assert.Single(host.Warnings, w => w.Contains("Could not compose orientation icon"));
        }

        ResetWarning(typeof(OrientationBadge), "warnedOrientationLabels");
        using (var host = new Loaded("Wood"))
        {
            // Without an icon image on the button prefab, all six buttons still show, with one
            // warning.
            World.Menu.m_pieceButtonPrefab.GetComponent<BuildUiPieceButton>().m_icon = null;
            Assert.Equal(6, Loaded.OpenTab().Count);
            Assert.Single(host.Warnings, w => w.Contains("Could not display orientation labels"));
        }
    }

    [Fact]
    public void AReusedButtonReplacesItsOwnBadgeAndShowsAPlainIconAgain()
    {
        using var host = new Loaded("Wood");
        Loaded.OpenTab();
        BuildUiPieceButton button = Loaded.Button("Wood (Horizontal)");
        Sprite h = button.m_icon.sprite;
        Texture2D hTexture = h.texture;
        Assert.Equal("Wood_icon_H", h.name);
        // Applying the same piece again keeps the current sprite instead of making another copy.
        OrientationBadge.Apply(button, button.Piece);
        Assert.Same(h, button.m_icon.sprite);

        // Reusing the button for the vertical entry destroys its H sprite and texture; a destroyed
        // Unity object reads as false.
        button.Setup(Loaded.Button("Wood (Vertical)").Piece, World.Menu);
        Sprite v = button.m_icon.sprite;
        Texture2D vTexture = v.texture;
        Assert.Equal("Wood_icon_V", v.name);
        Assert.False(h);
        Assert.False(hTexture);

        // A plain stand piece gets its own icon back, and the V copy is destroyed too.
        button.Setup(Stand("itemstand"), World.Menu);
        Assert.Same(Stand("itemstand").m_icon, button.m_icon.sprite);
        Assert.False(v);
        Assert.False(vTexture);
    }

    [Fact]
    public void RenderedIconsAreCachedPerItemFailuresRememberedAndARebuildDestroysThem()
    {
        using var host = new Loaded();
        Object.Destroy(World.AddItem("Bare").GetComponent<ItemDrop>().m_itemData.GetIcon());
        GameObject hollow = World.AddItem("Hollow");
        Object.Destroy(hollow.GetComponent<ItemDrop>().m_itemData.GetIcon());
        MeshFilter mesh = hollow.transform.Find("attach").GetComponent<MeshFilter>();
        Mesh kept = mesh.sharedMesh;
        mesh.sharedMesh = null;
        Jotunn.Main.OnGameDataLoaded();
        Loaded.OpenTab();

        Sprite rendered = Loaded.Button("Bare (Horizontal)").Piece.m_icon;
        Texture2D texture = rendered.texture;
        // Both Bare entries share one rendered sprite, cached per item.
        Assert.Same(rendered, Loaded.Button("Bare (Vertical)").Piece.m_icon);
        // Hollow's attach has no mesh, so rendering fails and each entry falls back to its stand
        // prefab's icon, with a single warning.
        Assert.Same(Stand("itemstandh").m_icon, Loaded.Button("Hollow (Horizontal)").Piece.m_icon);
        Assert.Same(Stand("itemstand").m_icon, Loaded.Button("Hollow (Vertical)").Piece.m_icon);
        Assert.Single(host.Warnings, w => w.Contains("Hollow / icon: Could not generate a menu icon."));

        // The mesh is back, but the failure is remembered: searching does not render again.
        mesh.sharedMesh = kept;
        World.Search("Hollow");
        Assert.Same(Stand("itemstandh").m_icon, Loaded.Button("Hollow (Horizontal)").Piece.m_icon);

        // A data rebuild destroys the rendered sprite and texture and forgets the failure, so
        // Hollow now renders an icon named Display.
        World.AddItem("Stone");
        Jotunn.Main.OnGameDataLoaded();
        Assert.False(rendered);
        Assert.False(texture);
        World.Search("");
        World.Search("Hollow");
        Assert.Equal("Display", Loaded.Button("Hollow (Horizontal)").Piece.m_icon.name);
    }
}
