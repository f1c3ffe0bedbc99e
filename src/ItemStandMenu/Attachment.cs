/*
 * Places and previews item stands that come with a chosen item already mounted. Attachment gathers
 * shared helpers: item lookup, transform checks, once-only warnings, and finding an attach model
 * through the game or an optional external provider. Placing a shortcut piece swaps in the real
 * stand and publishes a Pending record in ShortcutPlacement.Current. The stand's Awake postfix
 * stores the spawned stand in that record. One frame later the item is mounted, either by writing
 * saved data directly in free build or through the stand's UseItem with an item from inventory.
 * PlacementGhost adds an inert item model to the placement ghost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ItemStandMenu
{
    internal static class Attachment
    {
        /// <summary>
        /// Holds the item|stage|reason keys already reported; only ResetWarnings clears it.
        /// </summary>
        private static readonly HashSet<string> Warnings = new HashSet<string>();
        /// <summary>
        /// Resolved once when the type initialises, after Warnings, which its warning needs; while
        /// it is null, GetPrefab relies on the game's lookup alone.
        /// </summary>
        private static readonly MethodInfo ExternalGetAttach = FindExternalProvider();

        internal static void ResetWarnings()
        {
            Warnings.Clear();
        }

        internal static void Warn(string item, string stage, string reason, Exception exception = null)
        {
            // A repeated key is silent: the same item, stage and reason log once until
            // ResetWarnings, and a repeat's exception is not logged either.
            if (!Warnings.Add(item + "|" + stage + "|" + reason)) return;
            Debug.LogWarning("[LorraRa] " + item + " / " + stage + ": " + reason);
            if (exception != null) Debug.LogException(exception);
        }

        /// <summary>
        /// Returns null when ObjectDB is not ready, the name is empty, the prefab found has a
        /// different name, or it lacks ItemDrop or shared data. Callers can therefore read
        /// m_itemData.m_shared from any non-null result.
        /// </summary>
        internal static ItemDrop Resolve(string name)
        {
            if (!ObjectDB.instance || string.IsNullOrEmpty(name)) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop item = prefab && prefab.name == name ? prefab.GetComponent<ItemDrop>() : null;
            return item && item.m_itemData?.m_shared != null ? item : null;
        }

        /// <summary>
        /// Rejects NaN or infinite position, scale or rotation components, and a scale that is zero
        /// on all three axes. A scale that is zero on only one or two axes still passes.
        /// </summary>
        internal static bool ValidTransform(Transform transform)
        {
            Vector3 scale = transform.localScale;
            Quaternion rotation = transform.localRotation;
            return Finite(transform.localPosition) && Finite(scale) && (scale.x != 0f || scale.y != 0f || scale.z != 0f)
                && Finite(new Vector3(rotation.x, rotation.y, rotation.z)) && Finite(rotation.w);
        }

        private static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Counts only objects named itemstand(Clone) or itemstandh(Clone) that carry no
        /// ShortcutPiece.
        /// </summary>
        internal static bool IsWorldStand(ItemStand stand)
        {
            if (!stand || stand.GetComponent<ShortcutPiece>()) return false;
            string name = stand.gameObject.name;
            return name == "itemstand(Clone)" || name == "itemstandh(Clone)";
        }

        /// <summary>
        /// Looks up ItemStandAllItems.Attacher.GetAttach(GameObject) by name through reflection and
        /// returns null when the type or method cannot be found.
        /// </summary>
        private static MethodInfo FindExternalProvider()
        {
            Type attacher = AccessTools.TypeByName("ItemStandAllItems.Attacher");
            if (attacher == null) return null;
            MethodInfo method = AccessTools.Method(attacher, "GetAttach", new[] { typeof(GameObject) });
            if (method == null) Warn("ItemStandAllItems", "compatibility", "Attachment provider method unavailable.");
            return method;
        }

        /// <summary>
        /// Tries the game's attach prefab first. The external provider is asked only when that
        /// finds nothing, and an exception from it becomes a warning and a null result.
        /// </summary>
        internal static GameObject GetPrefab(GameObject item)
        {
            if (!item) return null;
            GameObject vanilla = ItemStand.GetAttachPrefab(item);
            if (vanilla || ExternalGetAttach == null) return vanilla;
            try
            {
                return ExternalGetAttach.Invoke(null, new object[] { item }) as GameObject;
            }
            catch (Exception exception)
            {
                Warn(item.name, "model", "Attachment provider failed.", exception);
                return null;
            }
        }

        /// <summary>
        /// True only when the attach object the game takes from source has at least one Renderer,
        /// counting inactive children.
        /// </summary>
        internal static bool HasRenderer(GameObject source)
        {
            if (!source) return false;
            GameObject prefab = ItemStand.GetAttachGameObject(source);
            return prefab && prefab.GetComponentInChildren<Renderer>(true);
        }

        /// <summary>
        /// Chooses what a display model is built from. It is the attach prefab when that has a
        /// renderer; otherwise the item itself with recovered set to true when Model.CanRecover
        /// accepts it; otherwise null. recovered stays false on every other path, including
        /// exceptions.
        /// </summary>
        internal static GameObject GetDisplaySource(GameObject item, out bool recovered)
        {
            recovered = false;
            if (!item) return null;
            try
            {
                GameObject source = GetPrefab(item);
                if (HasRenderer(source)) return source;
                if (Model.CanRecover(item))
                {
                    recovered = true;
                    return item;
                }
                return null;
            }
            catch (Exception exception)
            {
                Warn(item.name, "catalogue", "Attachment model inspection failed.", exception);
                return null;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class ShortcutPlaceStand
    {
        /// <summary>
        /// Private queued-item field of ItemStand, read after UseItem to see whether an attachment
        /// was queued; null if the field cannot be found.
        /// </summary>
        private static readonly FieldInfo QueuedItem = AccessTools.Field(typeof(ItemStand), "m_queuedItem");

        /// <summary>
        /// For a shortcut piece, records the item, the stand and the free-build flag. It publishes
        /// the record as ShortcutPlacement.Current so the stand's Awake during this call can be
        /// captured. It then replaces the piece argument so the game places the real stand instead
        /// of the shortcut.
        /// </summary>
        private static void Prefix(Player __instance, ref Piece piece, out ShortcutPlacement.Pending __state)
        {
            __state = null;
            ShortcutPiece shortcut;
            if (!ShortcutPlacement.IsShortcut(piece, out shortcut)) return;
            __state = new ShortcutPlacement.Pending
            {
                ItemName = shortcut.ItemPrefabName,
                StandName = shortcut.StandPrefabName,
                FreeBuild = ShortcutPlacement.IsFreeBuild(__instance, piece)
            };
            ShortcutPlacement.Current = __state;
            piece = shortcut.StandPiece;
        }

        private static void Postfix(Player __instance, ShortcutPlacement.Pending __state)
        {
            if (__state == null) return;
            // Current is cleared before anything else so stands that wake later are not captured
            // into this record.
            ShortcutPlacement.Current = null;
            if (__state.Spawned)
            {
                // Mounting runs one frame later through the coroutine rather than inside the
                // placement call.
                __instance.StartCoroutine(AttachAfterMaterials(__instance, __state));
            }
            else
            {
                Attachment.Warn(__state.ItemName, __state.StandName, "Placed stand was not captured.");
            }
        }

        /// <summary>
        /// Runs even when PlacePiece or the postfix throws, and clears Current only if it still
        /// holds this call's record.
        /// </summary>
        private static void Finalizer(ShortcutPlacement.Pending __state)
        {
            if (__state != null && ReferenceEquals(ShortcutPlacement.Current, __state)) ShortcutPlacement.Current = null;
        }

        private static IEnumerator AttachAfterMaterials(Player player, ShortcutPlacement.Pending state)
        {
            yield return null;
            Attach(player, state);
        }

        /// <summary>
        /// Mounts the item on the captured stand; every failure logs a warning and leaves the stand
        /// as it is. It stops early when the item no longer resolves, the stand has no valid
        /// network view, or something is already attached.
        /// </summary>
        internal static void Attach(Player player, ShortcutPlacement.Pending state)
        {
            if (!player || !state.Spawned) return;
            ItemDrop target = Attachment.Resolve(state.ItemName);
            if (!target)
            {
                Attachment.Warn(state.ItemName, state.StandName, "Registered item data is missing after placement.");
                return;
            }
            GameObject prefab = target.gameObject;
            // Prefers the stand's override view over its own ZNetView component.
            ZNetView view = state.Spawned.m_netViewOverride
                ? state.Spawned.m_netViewOverride
                : state.Spawned.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                Attachment.Warn(state.ItemName, state.StandName, "Placed stand has no valid network view.");
                return;
            }
            if (state.Spawned.HaveAttachment())
            {
                Attachment.Warn(state.ItemName, state.StandName, "Placed stand already contains an item.");
                return;
            }

            // Free build writes the attachment directly without taking anything from inventory,
            // and needs this client to own the stand's data.
            if (state.FreeBuild)
            {
                if (!view.IsOwner())
                {
                    Attachment.Warn(state.ItemName, state.StandName, "Free-build attachment requires stand ownership.");
                    return;
                }
                // The stack is set to one and the drop prefab to the resolved prefab before the
                // item data is saved onto the stand.
                ItemDrop.ItemData itemData = target.m_itemData.Clone();
                itemData.m_stack = 1;
                itemData.m_dropPrefab = prefab;
                // The saved item key is the stable hash of the prefab name; GetAttachedItem is
                // read back and compared against it as a check.
                int hash = prefab.name.GetStableHashCode();
                ZDO zdo = view.GetZDO();
                zdo.Set(ZDOVars.s_item, hash);
                ItemDrop.SaveToZDO(itemData, zdo, -1);
                if (state.Spawned.GetAttachedItem() != hash)
                {
                    Attachment.Warn(state.ItemName, state.StandName, "Saved item hash does not match the selected item.");
                }
                // Sends the visual item, with the saved item's variant and quality, to every
                // client.
                view.InvokeRPC(ZNetView.Everybody, "SetVisualItem", hash, itemData.m_variant, itemData.m_quality, 0);
                return;
            }

            // Normal placement needs a matching item in the player's inventory and goes through
            // the stand's own UseItem.
            ItemDrop.ItemData inventoryItem = ShortcutPlacement.FindInventoryItem(player, state.ItemName);
            if (inventoryItem == null)
            {
                Attachment.Warn(state.ItemName, state.StandName, "Selected item is no longer in inventory.");
                return;
            }
            // EligibilityItem is set only around UseItem and restored in finally, so an exception
            // cannot leave it pointing at this item.
            GameObject previous = DisplayPrefab.EligibilityItem;
            bool accepted;
            try
            {
                DisplayPrefab.EligibilityItem = inventoryItem.m_dropPrefab;
                accepted = state.Spawned.UseItem(player, inventoryItem);
            }
            finally
            {
                DisplayPrefab.EligibilityItem = previous;
            }
            // Warns when UseItem refused, or when nothing is queued and the saved hash does not
            // match. When the queued-item field is unknown, only acceptance is checked.
            if (!accepted || (QueuedItem != null && QueuedItem.GetValue(state.Spawned) == null && state.Spawned.GetAttachedItem() != prefab.name.GetStableHashCode()))
            {
                Attachment.Warn(state.ItemName, state.StandName, "Attachment was not accepted or queued.");
            }
            if (QueuedItem == null)
            {
                Attachment.Warn("ItemStand", "validation", "Queued item field unavailable; cannot inspect attachment requests.");
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class PlacementGhost
    {
        /// <summary>
        /// Private placement-ghost field, read after the game has built the ghost.
        /// </summary>
        private static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
        /// <summary>
        /// Created on the first arrow and then shared by all later arrows.
        /// </summary>
        private static Material directionMaterial;
        private const float ArrowThickness = 0.02f;
        /// <summary>
        /// Arrow outline on the XZ plane, pointing toward +Z: points 0 to 3 form the shaft, 4 and 5
        /// are the base corners of the head, and 6 is the tip.
        /// </summary>
        private static readonly Vector3[] ArrowFootprint =
        {
            new Vector3(-0.014f, 0f, -0.09f),
            new Vector3(0.014f, 0f, -0.09f),
            new Vector3(-0.014f, 0f, 0.03f),
            new Vector3(0.014f, 0f, 0.03f),
            new Vector3(-0.058f, 0f, 0.03f),
            new Vector3(0.058f, 0f, 0.03f),
            new Vector3(0f, 0f, 0.09f)
        };
        /// <summary>
        /// Five triangles seen from above: two for the shaft and three for the head.
        /// </summary>
        private static readonly int[] ArrowTopFaces = { 0, 1, 2, 1, 3, 2, 4, 2, 6, 2, 3, 6, 3, 5, 6 };
        /// <summary>
        /// Outline points in order around the shape, used to build the side walls.
        /// </summary>
        private static readonly int[] ArrowPerimeter = { 0, 1, 3, 5, 6, 4, 2 };

        /// <summary>
        /// An inactive shortcut piece is switched on while the game builds the ghost from it. It is
        /// passed on as state so the postfix or the finalizer can switch it back off.
        /// </summary>
        private static void Prefix(Player __instance, out GameObject __state)
        {
            __state = null;
            Piece selected = __instance.GetSelectedPiece();
            if (!selected || !selected.GetComponent<ShortcutPiece>()) return;
            GameObject original = selected.gameObject;
            if (original.activeSelf) return;
            __state = original;
            original.SetActive(true);
        }

        private static void Postfix(Player __instance, GameObject __state)
        {
            // Restores the inactive state first, before any early return.
            if (__state) __state.SetActive(false);
            Piece selected = __instance.GetSelectedPiece();
            ShortcutPiece shortcut = selected ? selected.GetComponent<ShortcutPiece>() : null;
            if (!shortcut || string.IsNullOrEmpty(shortcut.ItemPrefabName)) return;
            GameObject ghost = GhostField?.GetValue(__instance) as GameObject;
            if (!ghost)
            {
                Attachment.Warn(shortcut.ItemPrefabName, shortcut.StandPrefabName, "Placement ghost is missing.");
                return;
            }
            // Stops if the ghost already carries a preview, so a repeated setup does not stack
            // models.
            if (ghost.transform.Find("ItemStand_ItemPreview") || ghost.GetComponentInChildren<PlacementPreviewMarker>(true)) return;

            ItemStand stand = ghost.GetComponent<ItemStand>();
            ItemDrop item = Attachment.Resolve(shortcut.ItemPrefabName);
            if (!stand || !item)
            {
                Attachment.Warn(shortcut.ItemPrefabName, shortcut.StandPrefabName, "Preview is missing stand or registered item data.");
                return;
            }

            GameObject generated = null;
            GameObject instance = null;
            try
            {
                bool recovered;
                GameObject source = Attachment.GetDisplaySource(item.gameObject, out recovered);
                bool baked;
                // generated receives any temporary object this step created; finally destroys it
                // whatever the outcome.
                GameObject prepared = Model.Prepare(item.gameObject, source, recovered, out generated, out baked, false);
                if (!prepared)
                {
                    Attachment.Warn(shortcut.ItemPrefabName, shortcut.StandPrefabName, "Preview attachment prefab is missing.");
                    return;
                }
                GameObject template = ItemStand.GetAttachGameObject(prepared);
                Transform attach = stand.GetAttach(item.m_itemData);
                if (!template || !attach)
                {
                    Attachment.Warn(shortcut.ItemPrefabName, shortcut.StandPrefabName, "Preview model or attachment point is missing.");
                    return;
                }
                // Parented to the stand's attach point for this item without keeping world
                // position, so the prepared local transform applies relative to that point.
                instance = UnityEngine.Object.Instantiate(template, attach, false);
                instance.name = "ItemStand_ItemPreview";
                instance.transform.localPosition = prepared.transform.localPosition;
                instance.transform.localRotation = prepared.transform.localRotation;
                // Multiplies the prepared scale by the item's own scale on each axis; for example,
                // 0.5 times 2 gives 1.
                instance.transform.localScale = Vector3.Scale(prepared.transform.localScale, item.m_itemData.GetScale());
                List<ItemStand.OrientationSettings> settings = new List<ItemStand.OrientationSettings>();
                stand.GetOrientationSettings(item.m_itemData, ref settings);
                // Only the first orientation entry is used, and its offset, rotation and scale are
                // added on top.
                if (settings.Count > 0)
                {
                    var orientation = settings[0];
                    instance.transform.localPosition += orientation.m_position;
                    instance.transform.localRotation *= Quaternion.Euler(orientation.m_rotation);
                    instance.transform.localScale = Vector3.Scale(instance.transform.localScale, orientation.m_scale);
                }
                // A result with NaN, infinite or all-zero scale is discarded rather than shown.
                if (!Attachment.ValidTransform(instance.transform))
                {
                    UnityEngine.Object.Destroy(instance);
                    Attachment.Warn(shortcut.ItemPrefabName, shortcut.StandPrefabName, "Preview transform is invalid.");
                    return;
                }

                // Disposable renderer preview only.
                foreach (MonoBehaviour behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
                // Disabled colliders and kinematic bodies keep the copy out of collision and
                // physics, so it stays a visual only.
                foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
                instance.SetActive(true);
                Model.Align(stand, instance, baked);

                // Only an enabled renderer inside an active hierarchy counts as visible.
                bool visibleRenderer = false;
                foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
                {
                    if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    visibleRenderer = true;
                    break;
                }
                if (!visibleRenderer)
                {
                    UnityEngine.Object.Destroy(instance);
                    Attachment.Warn(shortcut.ItemPrefabName, shortcut.StandPrefabName, "Preview has no active renderer.");
                    return;
                }
                // The marker lets the duplicate check above recognise this preview on a later
                // setup.
                instance.AddComponent<PlacementPreviewMarker>();
            }
            catch (Exception exception)
            {
                // On any failure the half-built copy is removed and the exception is logged once.
                if (instance) UnityEngine.Object.Destroy(instance);
                Attachment.Warn(shortcut.ItemPrefabName, shortcut.StandPrefabName, "Preview creation failed.", exception);
            }
            finally
            {
                if (generated) UnityEngine.Object.Destroy(generated);
            }
        }

        /// <summary>
        /// Runs even when setup throws, so the shortcut piece is not left active.
        /// </summary>
        private static void Finalizer(GameObject __state)
        {
            if (__state && __state.activeSelf) __state.SetActive(false);
        }

        /// <summary>
        /// Builds a flat, translucent arrow mesh as a child of the proxy, raised 0.035 above it.
        /// Nothing happens if the proxy is missing or already has an arrow.
        /// </summary>
        internal static void AddDirectionArrow(GameObject proxy)
        {
            if (!proxy || proxy.transform.Find("ItemStand_DirectionPreview")) return;
            GameObject arrow = new GameObject("ItemStand_DirectionPreview");
            arrow.transform.SetParent(proxy.transform, false);
            arrow.transform.localPosition = new Vector3(0f, 0.035f, 0f);

            // The first half of the vertices is the top face at ArrowThickness and the second half
            // is the bottom at zero, so index i + 7 is the bottom twin of i.
            Vector3[] vertices = new Vector3[ArrowFootprint.Length * 2];
            for (int i = 0; i < ArrowFootprint.Length; i++)
            {
                vertices[i] = ArrowFootprint[i] + Vector3.up * ArrowThickness;
                vertices[i + ArrowFootprint.Length] = ArrowFootprint[i];
            }
            // Capacity is 15 top plus 15 bottom plus 7 edges times 6, which is 72 indices.
            List<int> triangles = new List<int>(ArrowTopFaces.Length * 2 + ArrowPerimeter.Length * 6);
            triangles.AddRange(ArrowTopFaces);
            for (int i = 0; i < ArrowTopFaces.Length; i += 3)
            {
                // Bottom faces reuse the top triangles with the last two indices swapped,
                // reversing the winding so they face the other way.
                triangles.Add(ArrowTopFaces[i] + ArrowFootprint.Length);
                triangles.Add(ArrowTopFaces[i + 2] + ArrowFootprint.Length);
                triangles.Add(ArrowTopFaces[i + 1] + ArrowFootprint.Length);
            }
            // Each outline edge from a to b, wrapping from the last point back to 0, becomes two
            // triangles that join top and bottom.
            for (int i = 0; i < ArrowPerimeter.Length; i++)
            {
                int a = ArrowPerimeter[i];
                int b = ArrowPerimeter[(i + 1) % ArrowPerimeter.Length];
                triangles.Add(a);
                triangles.Add(a + ArrowFootprint.Length);
                triangles.Add(b);
                triangles.Add(b);
                triangles.Add(a + ArrowFootprint.Length);
                triangles.Add(b + ArrowFootprint.Length);
            }
            Mesh mesh = new Mesh { name = "ItemStand_DirectionArrow" };
            mesh.vertices = vertices;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            arrow.AddComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer renderer = arrow.AddComponent<MeshRenderer>();
            // The shader search and material creation repeat only until a material exists; if
            // neither shader is found, the arrow object is destroyed.
            if (!directionMaterial)
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
                if (!shader)
                {
                    UnityEngine.Object.Destroy(arrow);
                    Debug.LogWarning("[LorraRa] Transparent arrow shader unavailable.");
                    return;
                }
                // Light blue with alpha 0.26, so the arrow is see-through.
                directionMaterial = new Material(shader)
                {
                    name = "ItemStand_ArrowMaterial",
                    color = new Color(0.16f, 0.65f, 1f, 0.26f)
                };
            }
            renderer.sharedMaterial = directionMaterial;
        }
    }

    /// <summary>
    /// Empty tag component marking a ghost's item preview.
    /// </summary>
    internal sealed class PlacementPreviewMarker : MonoBehaviour {}

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class ShortcutGhostWear
    {
        /// <summary>
        /// Skips WearNTear.Awake entirely on objects that carry ShortcutPiece.
        /// </summary>
        private static bool Prefix(WearNTear __instance)
        {
            return !__instance.GetComponent<ShortcutPiece>();
        }
    }

    [HarmonyPatch(typeof(ItemStand), "Awake")]
    internal static class ShortcutCaptureStand
    {
        /// <summary>
        /// Skips ItemStand.Awake on shortcut objects; the postfix below still runs.
        /// </summary>
        private static bool Prefix(ItemStand __instance)
        {
            return !__instance.GetComponent<ShortcutPiece>();
        }

        /// <summary>
        /// Runs even when the prefix skipped Awake. While a placement is pending, it captures the
        /// first stand named after the pending stand plus "(Clone)".
        /// </summary>
        private static void Postfix(ItemStand __instance)
        {
            ShortcutPlacement.Pending state = ShortcutPlacement.Current;
            if (state == null || state.Spawned || !__instance) return;
            if (__instance.gameObject.name == state.StandName + "(Clone)") state.Spawned = __instance;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "UpdateAttach")]
    internal static class AttachmentResult
    {
        /// <summary>
        /// Records the queued item's prefab name only when this client owns a valid, empty world
        /// stand whose queued item has a prefab. Otherwise state stays null and the postfix does
        /// nothing.
        /// </summary>
        private static void Prefix(ItemStand __instance, ItemDrop.ItemData ___m_queuedItem, ZNetView ___m_nview, out string __state)
        {
            __state = null;
            if (___m_queuedItem == null || !___m_queuedItem.m_dropPrefab || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            if (!Attachment.IsWorldStand(__instance) || __instance.HaveAttachment()) return;
            __state = ___m_queuedItem.m_dropPrefab.name;
        }

        /// <summary>
        /// Runs after other postfixes, so the check sees the final saved item.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemStand __instance, ZNetView ___m_nview, string __state)
        {
            if (__state == null || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            // Compares the saved item key with the stable hash of the recorded prefab name.
            if (__instance.GetAttachedItem() != __state.GetStableHashCode())
            {
                Attachment.Warn(__state, __instance.name, "Queued attachment completed without the expected saved item.");
            }
        }
    }
}
