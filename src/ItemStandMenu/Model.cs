/*
 * Builds display models for items placed on item stands. Prepare picks the model to show: a feast
 * piece found through a name cache, else the game's attach object, else the whole item. It either
 * returns that model untouched or, when it carries gameplay components or hidden parts, copies
 * just its transforms and chosen renderers into an inactive template. SelectRenderers and
 * UsableMesh decide which meshes count, CanRecover asks the same question without copying, and
 * Align later shifts a recovered model against the plate of the matching stand prefab. The feast
 * cache is static and is rebuilt whenever the scene or its prefab count changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ItemStandMenu
{
    internal static class Model
    {
        /// <summary>
        /// Maps an item, piece or resource name to its feast piece prefab; a null value marks a
        /// name claimed by two different prefabs, which lookups then treat as no match.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Feasts = new Dictionary<string, GameObject>();
        /// <summary>
        /// Scene and combined prefab count the cache was built from; a change in either triggers a
        /// full rebuild in FindFeast.
        /// </summary>
        private static ZNetScene feastScene;
        private static int feastPrefabCount;

        /// <summary>
        /// Returns source unchanged when no copy is needed, null when no usable model exists, or
        /// the Display child of a new inactive holder that the caller owns and must destroy.
        /// recovered is true for a feast piece, a whole-item fallback or the caller's recover flag,
        /// and it gates Align.
        /// </summary>
        internal static GameObject Prepare(GameObject item, GameObject source, bool recover, out GameObject holder, out bool recovered, bool isolate = false)
        {
            holder = null;
            recovered = false;
            if (!item || !source)
            {
                return source;
            }

            Transform legacyAttachChild = item.transform.Find("attach");
            GameObject feast = FindFeast(item);
            // The attachment counts as changed unless source is exactly the item's own child named
            // attach; only a changed attachment may fall back to the whole item below.
            bool changedAttachment = feast || !legacyAttachChild || source != legacyAttachChild.gameObject;
            recovered = recover || feast;
            // A feast piece always wins over the object ItemStand.GetAttachGameObject picks from
            // source, and replaces source so its layer and local pose are the ones copied.
            GameObject candidate = feast ? feast : ItemStand.GetAttachGameObject(source);
            if (feast)
            {
                source = feast;
            }

            if (!candidate)
            {
                return null;
            }

            // A plain attach object with a visible usable mesh and no gameplay components is
            // returned as is and spawned normally.
            if (!isolate && !feast && candidate != item && !NeedsIsolation(candidate))
            {
                return source;
            }

            try
            {
                List<Renderer> renderers = SelectRenderers(candidate);
                // Example: an attach child whose only mesh is disabled yields no renderers, so the
                // whole item prefab becomes both candidate and source and is marked recovered.
                if (renderers.Count == 0 && changedAttachment && !feast && candidate != item)
                {
                    candidate = source = item;
                    recovered = true;
                    renderers = SelectRenderers(candidate);
                }
                if (renderers.Count == 0)
                {
                    Attachment.Warn(item.name, "model", "No unambiguous display mesh in the attachment hierarchy.");
                    return null;
                }

                holder = new GameObject("ItemStand_ModelTemplate");
                // Deactivating the holder before anything is added keeps the template from
                // rendering or running in the scene, while Display itself stays activeSelf.
                holder.SetActive(false);
                GameObject display = new GameObject("Display");
                display.layer = source.layer;
                display.transform.SetParent(holder.transform, false);
                // Display reproduces the source's local pose so the copy keeps the offset the
                // original attach object would have had; Geometry stays at identity under it in
                // place of the candidate root.
                display.transform.localPosition = source.transform.localPosition;
                display.transform.localRotation = source.transform.localRotation;
                display.transform.localScale = source.transform.localScale;
                GameObject geometry = new GameObject("Geometry");
                geometry.layer = candidate.layer;
                geometry.transform.SetParent(display.transform, false);

                // Original-to-copy transform map, seeded with the candidate root; CopyRenderer and
                // MapBone resolve their targets through it.
                Dictionary<Transform, Transform> transforms = new Dictionary<Transform, Transform>
                {
                    { candidate.transform, geometry.transform }
                };
                // Only names, layers and local poses are copied, never components, so scripts,
                // colliders, rigidbodies and network views of the original are left behind.
                foreach (Transform child in candidate.transform)
                {
                    CopyHierarchy(child, geometry.transform, transforms);
                }

                int copied = 0;
                foreach (Renderer renderer in renderers)
                {
                    if (CopyRenderer(renderer, candidate.transform, geometry.transform, transforms))
                    {
                        copied++;
                    }
                }
                if (copied == 0)
                {
                    Attachment.Warn(item.name, "model", "Display meshes could not be copied safely.");
                    UnityEngine.Object.Destroy(holder);
                    holder = null;
                    return null;
                }
                if (copied != renderers.Count)
                {
                    Attachment.Warn(item.name, "model", "Some display meshes could not be copied safely.");
                }
                return display;
            }
            catch (Exception exception)
            {
                if (holder)
                {
                    UnityEngine.Object.Destroy(holder);
                }
                holder = null;
                Attachment.Warn(item.name, "model", "Display isolation failed.", exception);
                return null;
            }
        }

        private static GameObject FindFeast(GameObject item)
        {
            if (item.GetComponent<Feast>() && item.GetComponent<Piece>())
            {
                return item;
            }

            ZNetScene scene = ZNetScene.instance;
            if (!scene)
            {
                return null;
            }

            // The summed prefab count is the only change signal besides the scene instance itself.
            int prefabCount = scene.m_prefabs.Count + scene.m_nonNetViewPrefabs.Count;
            if (feastScene != scene || feastPrefabCount != prefabCount)
            {
                Feasts.Clear();
                feastScene = scene;
                feastPrefabCount = prefabCount;
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    IndexFeast(prefab);
                }
                foreach (GameObject prefab in scene.m_nonNetViewPrefabs)
                {
                    IndexFeast(prefab);
                }
            }
            GameObject candidate;
            return Feasts.TryGetValue(item.name, out candidate) ? candidate : null;
        }

        private static void IndexFeast(GameObject prefab)
        {
            if (!prefab)
            {
                return;
            }

            Feast feast = prefab.GetComponent<Feast>();
            Piece piece = prefab.GetComponent<Piece>();
            if (!feast || !piece)
            {
                return;
            }

            // A piece with visible feast parts is the deterministic display model.
            if (feast.m_foodItem)
            {
                // Each feast is indexed under its food item's name, its own prefab name, and its
                // sole resource's name when the recipe is exactly one of that item, so the item
                // that builds it also finds it.
                AddFeast(feast.m_foodItem.name, prefab);
            }
            AddFeast(prefab.name, prefab);
            Piece.Requirement[] resources = piece.m_resources;
            if (resources != null && resources.Length == 1 && resources[0] != null && resources[0].m_resItem && resources[0].m_amount == 1)
            {
                AddFeast(resources[0].m_resItem.name, prefab);
            }
        }

        private static void AddFeast(string name, GameObject prefab)
        {
            GameObject existing;
            // First registration wins; a second, different prefab for the same name turns the
            // entry to null, and re-adding the same prefab changes nothing. Example: two feast
            // pieces both built from one single item leave that item's name mapped to null.
            if (!Feasts.TryGetValue(name, out existing))
            {
                Feasts.Add(name, prefab);
            }
            else if (existing != prefab)
            {
                Feasts[name] = null;
            }
        }

        /// <summary>
        /// Answers whether a model with renderers can be found for item, following the same feast,
        /// attach object, whole item order as Prepare but without copying; any exception is logged
        /// and reported as false.
        /// </summary>
        internal static bool CanRecover(GameObject item)
        {
            if (!item)
            {
                return false;
            }

            try
            {
                GameObject candidate = FindFeast(item);
                if (!candidate)
                {
                    candidate = ItemStand.GetAttachGameObject(item);
                }
                if (!candidate)
                {
                    return false;
                }

                List<Renderer> renderers = SelectRenderers(candidate);
                if (renderers.Count == 0 && candidate != item && !candidate.GetComponent<Feast>())
                {
                    candidate = item;
                    renderers = SelectRenderers(candidate);
                }
                return renderers.Count != 0;
            }
            catch (Exception exception)
            {
                Attachment.Warn(item.name, "model", "Fallback model inspection failed.", exception);
                return false;
            }
        }

        /// <summary>
        /// True when the model cannot be spawned as is: its root is inactive, any descendant
        /// carries an item, network, damage, projectile, feast, effect, spawning or timed
        /// destruction component, a rigidbody is non-kinematic, or skinned bones reach outside the
        /// model.
        /// </summary>
        private static bool NeedsIsolation(GameObject model)
        {
            if (!model.activeSelf)
            {
                return true;
            }

            foreach (MonoBehaviour component in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component && (component is ItemDrop || component is ZNetView || component is IDestructible || component is IProjectile 
                    || component is Feast || component is EffectArea || component is SpawnPrefab || component is SpawnOnDamaged 
                    || component is RandomSpawn || component is TimedDestruction))
                {
                    return true;
                }
            }
            foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body && !body.isKinematic)
                {
                    return true;
                }
            }
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.rootBone && renderer.rootBone != model.transform && !renderer.rootBone.IsChildOf(model.transform))
                {
                    return true;
                }
                foreach (Transform bone in renderer.bones)
                {
                    if (bone && bone != model.transform && !bone.IsChildOf(model.transform))
                    {
                        return true;
                    }
                }
            }

            // False as soon as one usable mesh is visible along its whole path, true only when
            // usable meshes exist but all are hidden; with no usable mesh at all it returns false,
            // leaving the source to the direct path in Prepare.
            bool found = false;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!UsableMesh(renderer))
                {
                    continue;
                }
                found = true;
                if (ActiveWithin(renderer.transform, model.transform, null))
                {
                    return false;
                }
            }
            return found;
        }

        /// <summary>
        /// A renderer counts only when enabled, not forced off, and backed by a mesh with vertices
        /// and submeshes; renderers other than mesh and skinned mesh renderers never qualify.
        /// </summary>
        private static bool UsableMesh(Renderer renderer)
        {
            if (!renderer || !renderer.enabled || renderer.forceRenderingOff)
            {
                return false;
            }
            Mesh mesh = null;
            if (renderer is SkinnedMeshRenderer skin)
            {
                mesh = skin.sharedMesh;
            }
            else if (renderer is MeshRenderer)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter)
                {
                    mesh = filter.sharedMesh;
                }
            }
            return mesh && mesh.vertexCount > 0 && mesh.subMeshCount > 0;
        }

        private static List<Renderer> SelectRenderers(GameObject model)
        {
            // Visibility each feast part would have with the feast full, taking fill level 1.
            // Levels are walked backwards, so a part listed in several levels takes the state of
            // the first one. Example: threshold 0.5 shows m_onAboveEquals, while m_onBelow shows
            // only when the threshold exceeds 1 and m_thresholdBelowMax is at most 1.
            Dictionary<GameObject, bool> feastParts = new Dictionary<GameObject, bool>();
            foreach (Feast feast in model.GetComponentsInChildren<Feast>(true))
            {
                if (feast && feast.m_feastParts != null)
                {
                    for (int i = feast.m_feastParts.Count - 1; i >= 0; i--)
                    {
                        Feast.FeastLevel level = feast.m_feastParts[i];
                        if (level == null)
                        {
                            continue;
                        }
                        if (level.m_onAboveEquals)
                        {
                            feastParts[level.m_onAboveEquals] = 1f >= level.m_threshold;
                        }
                        if (level.m_onBelow)
                        {
                            feastParts[level.m_onBelow] = 1f < level.m_threshold && 1f >= level.m_thresholdBelowMax;
                        }
                    }
                }
            }

            // Renderers visible under those states are preferred. Otherwise hidden ones are kept
            // only when they all sit under one top-level child of the model; hidden meshes under
            // two different children make the choice ambiguous and an empty list is returned.
            List<Renderer> active = new List<Renderer>();
            List<Renderer> structural = new List<Renderer>();
            Transform structuralBranch = null;
            bool ambiguous = false;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!UsableMesh(renderer))
                {
                    continue;
                }

                if (ActiveWithin(renderer.transform, model.transform, feastParts))
                {
                    active.Add(renderer);
                    continue;
                }

                // Renderers hidden by a feast state are not ambiguous structural geometry.
                if (feastParts.Count > 0)
                {
                    continue;
                }
                Transform branch = renderer.transform;
                while (branch.parent && branch.parent != model.transform)
                {
                    branch = branch.parent;
                }
                if (structuralBranch && structuralBranch != branch)
                {
                    ambiguous = true;
                }
                structuralBranch = branch;
                structural.Add(renderer);
            }
            if (active.Count > 0)
            {
                return active;
            }
            return ambiguous ? new List<Renderer>() : structural;
        }

        /// <summary>
        /// Walks from node up to, but excluding, root, so root's own active flag is ignored; an
        /// entry in states overrides activeSelf for that object, and one inactive step makes the
        /// result false.
        /// </summary>
        private static bool ActiveWithin(Transform node, Transform root, Dictionary<GameObject, bool> states)
        {
            for (Transform current = node; current && current != root; current = current.parent)
            {
                bool state;
                if (!(states != null && states.TryGetValue(current.gameObject, out state) ? state : current.gameObject.activeSelf))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Recursively mirrors the hierarchy as empty objects and records each original-to-copy
        /// pair, which CopyRenderer relies on to find its target.
        /// </summary>
        private static void CopyHierarchy(Transform source, Transform parent, Dictionary<Transform, Transform> transforms)
        {
            GameObject copied = new GameObject(source.name);
            copied.layer = source.gameObject.layer;
            copied.transform.SetParent(parent, false);
            copied.transform.localPosition = source.localPosition;
            copied.transform.localRotation = source.localRotation;
            copied.transform.localScale = source.localScale;
            transforms.Add(source, copied.transform);
            foreach (Transform child in source)
            {
                CopyHierarchy(child, copied.transform, transforms);
            }
        }

        /// <summary>
        /// Bones inside the copied hierarchy map to their copies; others get a new empty child of
        /// Geometry at the bone's pose relative to the model root, cached so a bone shared by
        /// several renderers is created once. A missing bone stays null.
        /// </summary>
        private static Transform MapBone(Transform bone, Transform model, Transform geometry, Dictionary<Transform, Transform> transforms)
        {
            if (!bone)
            {
                return null;
            }
            Transform mapped;
            if (transforms.TryGetValue(bone, out mapped))
            {
                return mapped;
            }

            GameObject external = new GameObject(bone.name);
            mapped = external.transform;
            mapped.SetParent(geometry, false);
            // The product expresses the bone in model space; column 3 is its position, and
            // rotation and lossyScale are read from the same matrix.
            Matrix4x4 relation = model.worldToLocalMatrix * bone.localToWorldMatrix;
            mapped.localPosition = relation.GetColumn(3);
            mapped.localRotation = relation.rotation;
            mapped.localScale = relation.lossyScale;
            transforms.Add(bone, mapped);
            return mapped;
        }

        private static bool CopyRenderer(Renderer source, Transform model, Transform geometry, Dictionary<Transform, Transform> transforms)
        {
            // Every selected renderer lies inside the candidate's hierarchy, which is fully mapped
            // with the root seeded, so this lookup finds its copy.
            GameObject target = transforms[source.transform].gameObject;
            Renderer renderer;
            if (source is SkinnedMeshRenderer skin)
            {
                Transform[] sourceBones = skin.bones;
                Transform[] bones = new Transform[sourceBones.Length];
                for (int i = 0; i < sourceBones.Length; i++)
                {
                    bones[i] = MapBone(sourceBones[i], model, geometry, transforms);
                }
                Transform rootBone = MapBone(skin.rootBone, model, geometry, transforms);
                SkinnedMeshRenderer copied = target.AddComponent<SkinnedMeshRenderer>();
                copied.sharedMesh = skin.sharedMesh;
                copied.bones = bones;
                copied.rootBone = rootBone;
                copied.localBounds = skin.localBounds;
                copied.quality = skin.quality;
                copied.updateWhenOffscreen = true;
                for (int i = 0; i < copied.sharedMesh.blendShapeCount; i++)
                {
                    copied.SetBlendShapeWeight(i, skin.GetBlendShapeWeight(i));
                }
                renderer = copied;
            }
            else
            {
                // UsableMesh accepts a MeshRenderer only with a MeshFilter, so the filter exists
                // here.
                target.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
                renderer = target.AddComponent<MeshRenderer>();
            }

            renderer.sharedMaterials = source.sharedMaterials;
            renderer.shadowCastingMode = source.shadowCastingMode;
            renderer.receiveShadows = source.receiveShadows;
            renderer.sortingLayerID = source.sortingLayerID;
            renderer.sortingOrder = source.sortingOrder;
            // The whole-renderer property block is copied first, then each material slot's block;
            // empty blocks are skipped and the block object is cleared between reads.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            source.GetPropertyBlock(block);
            if (!block.isEmpty)
            {
                renderer.SetPropertyBlock(block);
            }
            for (int i = 0; i < source.sharedMaterials.Length; i++)
            {
                block.Clear();
                source.GetPropertyBlock(block, i);
                if (!block.isEmpty)
                {
                    renderer.SetPropertyBlock(block, i);
                }
            }
            return true;
        }

        /// <summary>
        /// Moves a recovered model against the plate of the stand prefab itemstandh for vertical
        /// stands or itemstand otherwise, using it as the shape reference. Work happens in a space
        /// centred on the stand's attach point with the stand's rotation and unit scale.
        /// </summary>
        internal static void Align(ItemStand stand, GameObject visual, bool recovered)
        {
            if (!recovered || !stand || !visual || !stand.m_attachOther || !ZNetScene.instance)
            {
                return;
            }

            bool wall = (stand.m_orientationType & ItemStand.PieceOrientationType.Vertical) != 0;
            GameObject pairedPrefab = ZNetScene.instance.GetPrefab(wall ? "itemstandh" : "itemstand");
            if (!pairedPrefab)
            {
                return;
            }

            Matrix4x4 attachSpace = Matrix4x4.TRS(stand.m_attachOther.position, stand.transform.rotation, Vector3.one).inverse;
            // Places the reference prefab as if it stood exactly where this stand stands, then
            // expresses it in the same attach-point space as the visual.
            Matrix4x4 paired = attachSpace * stand.transform.localToWorldMatrix * pairedPrefab.transform.worldToLocalMatrix;
            Bounds pairedBounds;
            Bounds visualBounds;
            if (!TryBounds(pairedPrefab, paired, out pairedBounds) || !TryBounds(visual, attachSpace, out visualBounds))
            {
                return;
            }

            // A wall stand pushes along local y; a floor stand pushes along the horizontal axis on
            // which the plate is thinner, towards the attach point, which must lie at least 0.001
            // off the plate centre for the side to be known.
            int axis = wall ? 1 : pairedBounds.size.x < pairedBounds.size.z ? 0 : 2;
            float sign = wall ? 1f : Mathf.Sign(-pairedBounds.center[axis]);
            if (!wall && Mathf.Abs(pairedBounds.center[axis]) < 0.001f)
            {
                return;
            }

            // startPlate is the plate face nearest the model and modelStart the model face nearest
            // the plate, both measured along sign. Example: plate max 0.10, model min 0.30 and
            // model size 0.4 give error 0.20 over tolerance 0.04, so the model moves by sign times
            // -0.195 and starts 0.005 past the plate.
            float startPlate = sign > 0f ? pairedBounds.max[axis] : -pairedBounds.min[axis];
            float modelStart = sign > 0f ? visualBounds.min[axis] : -visualBounds.max[axis];
            float radialError = modelStart - startPlate;
            float radialTolerance = Tolerance(visualBounds.size[axis]);
            Vector3 correction = Vector3.zero;
            if (Mathf.Abs(radialError) > radialTolerance)
            {
                // Keep a small clearance from the paired plate.
                correction[axis] = sign * (0.005f - radialError);
            }

            for (int tangent = 0; tangent < 3; tangent++)
            {
                if (tangent == axis)
                {
                    continue;
                }
                float tolerance = Tolerance(visualBounds.size[tangent]);
                if (visualBounds.min[tangent] <= pairedBounds.max[tangent] + tolerance 
                    && visualBounds.max[tangent] >= pairedBounds.min[tangent] - tolerance)
                {
                    continue;
                }
                // Centre only the off-axis axes whose bounds do not touch the paired footprint.
                correction[tangent] = pairedBounds.center[tangent] - visualBounds.center[tangent];
            }

            // The correction is in attach-point space, so the stand's rotation turns it into a
            // world offset.
            visual.transform.position += stand.transform.rotation * correction;
        }

        /// <summary>
        /// Ten percent of the size, clamped to 0.02 to 0.06: a 0.1 extent gives 0.02, a 1.0 extent
        /// gives 0.06.
        /// </summary>
        private static float Tolerance(float size)
        {
            return Mathf.Clamp(size * 0.1f, 0.02f, 0.06f);
        }

        /// <summary>
        /// Bounds in the given space of the visible usable meshes under root, built from the eight
        /// corners of each renderer's local bounds; bits 0, 1 and 2 of the corner index pick the
        /// sign on x, y and z. A non-finite corner fails the whole call, as do a zero-size result
        /// and finding no meshes.
        /// </summary>
        private static bool TryBounds(GameObject root, Matrix4x4 space, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!UsableMesh(renderer) || !ActiveWithin(renderer.transform, root.transform, null))
                {
                    continue;
                }

                Bounds local = renderer.localBounds;
                Matrix4x4 localToSpace = space * renderer.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 localPoint = local.center + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 point = localToSpace.MultiplyPoint3x4(localPoint);
                    if (float.IsNaN(point.sqrMagnitude) || float.IsInfinity(point.sqrMagnitude))
                    {
                        return false;
                    }
                    if (found)
                    {
                        bounds.Encapsulate(point);
                    }
                    else
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                }
            }
            return found && bounds.size.sqrMagnitude > 0f;
        }
    }
}
