/*
 * Two catalogue helpers. ItemStandUsageTab remembers, for each by-usage piece list, which tag id
 * carries the item-stand category token, so other code can recognise that tab. SearchIndex turns
 * an item into a search record and scores it against typed terms. Records and terms are lowercased
 * with underscores, hyphens and spaces removed, so matching ignores those separators. A record is
 * rejected outright when any term matches none of its fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ItemStandMenu
{
    internal static class ItemStandUsageTab
    {
        private const string CategoryToken = "$jotunn_cat_item_stands";
        /// <summary>
        /// Keyed by list instance; an entry exists only after Updated found the token while the
        /// list was built for a catalogue table.
        /// </summary>
        private static readonly Dictionary<ByUsagePieceList, int> TagIds = new Dictionary<ByUsagePieceList, int>();

        internal static void Updated(ByUsagePieceList usage, PieceTable table)
        {
            if (usage == null) return;
            // Drops the old id first, so a list rebuilt for another table, or without the token,
            // no longer counts as the stand tab.
            TagIds.Remove(usage);
            if (Plugin.Instance == null || !Plugin.Instance.IsCatalogueTable(table)) return;
            for (int i = 0; i < usage.TagCount; i++)
            {
                if (usage.GetTagDisplayName(i) != CategoryToken) continue;
                TagIds[usage] = usage.GetTagIdByIndex(i);
                // The first tag whose display name equals the token wins; later duplicates are
                // ignored.
                return;
            }
        }

        internal static bool IsStandTagForAny(int tagId)
        {
            foreach (KeyValuePair<ByUsagePieceList, int> pair in TagIds)
            {
                // Entries whose list now compares as null are ignored here rather than removed.
                if (pair.Key != null && pair.Value == tagId) return true;
            }
            return false;
        }

        internal static bool IsStandTag(ByUsagePieceList usage, int tagId)
        {
            int expected;
            return usage != null && TagIds.TryGetValue(usage, out expected) && expected == tagId;
        }
    }

    internal static class SearchIndex
    {
        internal sealed class Record
        {
            internal string Name;
            internal string Prefab;
            internal string Mod;
            internal string Category;
            internal string Orientation;
        }

        /// <summary>
        /// Maps each prefab name registered through Jotunn to its source mod's name. Registrations
        /// lacking a prefab, a mod or either name are skipped, and a later registration of the same
        /// prefab name overwrites an earlier one.
        /// </summary>
        internal static Dictionary<string, string> GetModOrigins()
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Jotunn.Utils.IModPrefab registration in Jotunn.Utils.ModQuery.GetPrefabs())
            {
                if (registration?.Prefab == null || registration.SourceMod == null) continue;
                string prefab = registration.Prefab.name;
                string mod = registration.SourceMod.Name;
                if (!string.IsNullOrEmpty(prefab) && !string.IsNullOrEmpty(mod)) result[prefab] = mod;
            }
            return result;
        }

        /// <summary>
        /// item must be non-null. Missing shared data leaves Category empty. Example: type Helmet
        /// gives "Helmet armor armour equipment", which normalises to "helmetarmorarmourequipment".
        /// </summary>
        internal static Record Build(string label, string prefab, string mod, ItemDrop item, bool horizontal)
        {
            List<string> categories = new List<string>();
            ItemDrop.ItemData.SharedData shared = item.m_itemData?.m_shared;
            if (shared != null)
            {
                string type = shared.m_itemType.ToString();
                categories.Add(type);
                // Any type name containing Weapon, plus Bow and Attach_Atgeir, gets the weapon
                // keywords, and also its skill name unless that is None.
                if (type.Contains("Weapon") || type == "Bow" || type == "Attach_Atgeir")
                {
                    categories.Add("weapon weapons");
                    string skill = shared.m_skillType.ToString();
                    if (skill != "None") categories.Add(skill);
                }
                if (type == "Helmet" || type == "Chest" || type == "Legs" || type == "Hands" || type == "Shoulder")
                {
                    categories.Add("armor armour equipment");
                }
                if (type == "Material") categories.Add("material materials");
                if (type == "Consumable") categories.Add("consumable consumables food");
            }
            return new Record
            {
                Name = Normalize(label),
                Prefab = Normalize(prefab),
                Mod = Normalize(mod),
                Category = Normalize(string.Join(" ", categories.ToArray())),
                Orientation = horizontal ? "horizontal" : "vertical"
            };
        }

        internal static string[] Terms(string query)
        {
            // A null query yields no terms; splitting only on whitespace leaves hyphens and
            // underscores in a term for Normalize to strip later.
            return (query ?? string.Empty).ToLowerInvariant().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns -1 for a null record, 0 for no terms, and otherwise the sum of each term's best
        /// field value. For example, terms "iron sword" against the name "ironsword" score 75 for
        /// the prefix plus 60 for the substring, giving 135. terms must be non-null.
        /// </summary>
        internal static int Score(Record record, string[] terms)
        {
            if (record == null) return -1;
            if (terms.Length == 0) return 0;
            int score = 0;
            for (int i = 0; i < terms.Length; i++)
            {
                string term = Normalize(terms[i]);
                // A term made only of separators, such as "-", normalises to empty and is skipped
                // instead of rejecting the record.
                if (term.Length == 0) continue;
                int value = -1;
                if (record.Name == term) value = 100;
                else if (record.Name.StartsWith(term, StringComparison.Ordinal)) value = 75;
                else if (record.Name.Contains(term)) value = 60;
                // Math.Max keeps a stronger name match from being lowered by a weaker prefab,
                // category, mod or orientation match.
                if (record.Prefab == term) value = Math.Max(value, 55);
                else if (record.Prefab.Contains(term)) value = Math.Max(value, 40);
                if (record.Category.Contains(term)) value = Math.Max(value, 30);
                if (record.Mod.Contains(term)) value = Math.Max(value, 25);
                if (record.Orientation.Contains(term)) value = Math.Max(value, 10);
                // One unmatched term rejects the whole record, so every term must match some
                // field.
                if (value < 0) return -1;
                score += value;
            }
            return score;
        }

        private static string Normalize(string text)
        {
            // Example: "Iron_Sword-2" becomes "ironsword2".
            return (text ?? string.Empty).ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");
        }
    }
}
