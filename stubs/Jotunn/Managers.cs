// Stand-in for Jotunn: the managers the plug-in asks for piece tables, categories, prefabs, translations and renders.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        private readonly Dictionary<string, Piece.PieceCategory> categories = new Dictionary<string, Piece.PieceCategory>();

        internal static void RaisePiecesRegistered()
        {
            OnPiecesRegistered?.Invoke();
        }

        /// <summary>A live piece table named as given or "_" + name + "PieceTable" ("Hammer" → "_HammerPieceTable").</summary>
        public PieceTable GetPieceTable(string name)
        {
            foreach (PieceTable table in Resources.FindObjectsOfTypeAll<PieceTable>())
                if (table.name == name || table.name == "_" + name + "PieceTable") return table;
            return null;
        }

        /// <summary>
        /// One category value per name, from Piece.PieceCategory.Max upward; its tab shows the token
        /// "$jotunn_cat_" + the name in lower case with underscores for spaces.
        /// </summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (categories.TryGetValue(name, out Piece.PieceCategory category)) return category;
            category = Piece.PieceCategory.Max + categories.Count;
            categories[name] = category;
            ByUsagePieceList.CategoryTokens[category] = "$jotunn_cat_" + name.ToLowerInvariant().Replace(" ", "_");
            return category;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>A prefab of the scene's registry, or else an ObjectDB item, by name.</summary>
        public GameObject GetPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }
    }

    public class ItemManager
    {
        public static event Action OnItemsRegisteredFejd;

        internal static void RaiseItemsRegistered()
        {
            OnItemsRegisteredFejd?.Invoke();
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        /// <summary>Translates a "$token" through the game's table; anything untranslated comes back as given.</summary>
        public string TryTranslate(string word)
        {
            return Localization.Translate(word);
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(new Vector3(23f, 51f, 25.8f));

        /// <summary>No renderer here: a blank 64x64 placeholder sprite named after the target.</summary>
        public Sprite Render(RenderRequest request)
        {
            if (request == null || !request.Target) return null;
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = request.Target.name };
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = request.Target.name;
            return sprite;
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public float ParticleSimulationTime { get; set; } = 5f;
        }
    }
}
