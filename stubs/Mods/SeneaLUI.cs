// Stand-in for the optional SeneaL UI mod: a build menu view that lists the current tag's pieces in its own slots.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SeneaLUI
{
    [BepInPlugin(Guid, "SeneaL UI", "1.0.0")]
    public class SeneaLUIPlugin : BaseUnityPlugin
    {
        public const string Guid = "seneaL.valheim.ui";

        private void Awake()
        {
            new Harmony(Guid).CreateClassProcessor(typeof(Hud.BuildMenuView.TakeOver)).Patch();
            var root = new GameObject("SeneaLUI_BuildMenu");
            DontDestroyOnLoad(root);
            root.AddComponent<Hud.BuildMenuView>();
        }
    }
}

namespace SeneaLUI.Components
{
    /// <summary>One slot of the view's grid: its root and its icon.</summary>
    public class Slot
    {
        public RectTransform Root;
        public Image _icon;
    }
}

namespace SeneaLUI.Hud
{
    /// <summary>The mod's build menu: collects the pieces of the current tag and binds them to slots.</summary>
    public class BuildMenuView : MonoBehaviour
    {
        private static BuildMenuView _instance;
        private bool _applied;
        private readonly List<Piece> _pieces = new List<Piece>();
        private List<Cell2> _cells = new List<Cell2>();
        private readonly List<Components.Slot> _slots = new List<Components.Slot>();
        /// <summary>How many pieces each tab of the by-usage list shows, by tag id (the mod's tab headers).</summary>
        private readonly Dictionary<int, int> _tagCounts = new Dictionary<int, int>();

        private class Cell2
        {
            public Piece Piece;
            public Components.Slot Slot;
        }

        private void Awake()
        {
            _instance = this;
            _applied = true;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>Keeps the pieces of the menu's current tool and tag.</summary>
        private void Collect(BuildUi ui)
        {
            _pieces.Clear();
            ui.m_byUsagePieceList.GetAvailablePiecesWithTag(ui.m_currentTagId, ui.m_currentBuildTool, _pieces);
        }

        /// <summary>How many pieces the tag would show.</summary>
        private int CountTag(BuildUi ui, int tagId)
        {
            var pieces = new List<Piece>();
            ui.m_byUsagePieceList.GetAvailablePiecesWithTag(tagId, ui.m_currentBuildTool, pieces);
            return pieces.Count;
        }

        /// <summary>Binds the collected pieces to slots, reusing slots; a piece the player cannot build is greyed.</summary>
        private void Virtualize(BuildUi ui, Player player)
        {
            _cells.Clear();
            for (int i = 0; i < _pieces.Count; i++)
            {
                if (i == _slots.Count)
                {
                    _slots.Add(CreateSlot(i));
                }
                Components.Slot slot = _slots[i];
                Piece piece = _pieces[i];
                slot.Root.gameObject.SetActive(true);
                slot._icon.sprite = piece.m_icon;
                bool can = player && player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
                slot._icon.color = can ? Color.white : Color.gray;
                _cells.Add(new Cell2 { Piece = piece, Slot = slot });
            }
            for (int i = _pieces.Count; i < _slots.Count; i++)
            {
                _slots[i].Root.gameObject.SetActive(false);
            }
        }

        /// <summary>Takes over the game's build menu: each time it refreshes its buttons, the view shows the same tab.</summary>
        [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
        internal static class TakeOver
        {
            private static void Postfix(BuildUi __instance)
            {
                if (!_instance)
                {
                    return;
                }
                _instance.Collect(__instance);
                _instance._tagCounts.Clear();
                ByUsagePieceList tabs = __instance.m_byUsagePieceList;
                for (int i = 0; i < tabs.TagCount; i++)
                {
                    int tagId = tabs.GetTagIdByIndex(i);
                    _instance._tagCounts[tagId] = _instance.CountTag(__instance, tagId);
                }
                _instance.Virtualize(__instance, Player.m_localPlayer);
            }
        }

        private Components.Slot CreateSlot(int index)
        {
            var root = new GameObject("Slot" + index);
            RectTransform rect = root.AddComponent<RectTransform>();
            rect.SetParent(transform, false);
            var icon = new GameObject("Icon");
            icon.AddComponent<RectTransform>().SetParent(rect, false);
            return new Components.Slot { Root = rect, _icon = icon.AddComponent<Image>() };
        }
    }
}
