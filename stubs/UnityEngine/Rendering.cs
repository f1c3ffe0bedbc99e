// Stand-in for the Unity engine: renderers, meshes, materials, shaders, property blocks and physics components (data only).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4,
    }

    public class Renderer : Component
    {
        // Slot 0 holds the whole-renderer block, slot i + 1 the block of material i; stored blocks are never changed in place.
        private MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[1];
        private bool hasBounds;
        private Bounds bounds;

        public bool enabled { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>The bounds set on the renderer, or else its mesh's bounds.</summary>
        public Bounds localBounds
        {
            get => hasBounds ? bounds : Mesh() ? Mesh().bounds : default;
            set
            {
                bounds = value;
                hasBounds = true;
            }
        }

        internal virtual Mesh Mesh() => GetComponent<MeshFilter>()?.sharedMesh;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => Read(properties, 0);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => Read(properties, materialIndex + 1);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => Write(properties, 0);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => Write(properties, materialIndex + 1);

        private void Read(MaterialPropertyBlock target, int slot)
        {
            target.Clear();
            if (slot < blocks.Length && blocks[slot] != null)
            {
                target.CopyFrom(blocks[slot]);
            }
        }

        private void Write(MaterialPropertyBlock source, int slot)
        {
            if (slot >= blocks.Length)
            {
                System.Array.Resize(ref blocks, slot + 1);
            }
            blocks[slot] = source == null || source.isEmpty ? null : new MaterialPropertyBlock().CopyFrom(source);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] weights = new float[0];

        public Transform rootBone { get; set; }

        private Transform[] boneArray = new Transform[0];

        public Transform[] bones
        {
            get => (Transform[])boneArray.Clone();
            set => boneArray = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        public Mesh sharedMesh { get; set; }

        public SkinQuality quality { get; set; }

        public bool updateWhenOffscreen { get; set; }

        internal override Mesh Mesh() => sharedMesh;

        public float GetBlendShapeWeight(int index) => index >= 0 && index < weights.Length ? weights[index] : 0;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || !sharedMesh || index >= sharedMesh.blendShapeCount)
            {
                Debug.LogError("SetBlendShapeWeight: blend shape index " + index + " out of range.");
                return;
            }
            if (index >= weights.Length)
            {
                System.Array.Resize(ref weights, index + 1);
            }
            weights[index] = value;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private int[] triangleArray = new int[0];
        private Vector3[] normalArray = new Vector3[0];

        /// <summary>Setting the vertices recalculates the bounds, as in Unity.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set
            {
                vertexArray = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get => (int[])triangleArray.Clone();
            set => triangleArray = (int[])value.Clone();
        }

        /// <summary>
        /// Read-only in this stub and empty until RecalculateNormals runs; Unity's Mesh.normals
        /// also has a setter.
        /// </summary>
        public Vector3[] normals => (Vector3[])normalArray.Clone();

        public int vertexCount => vertexArray.Length;

        public int subMeshCount { get; set; } = 1;

        /// <summary>Settable in the stand-in so the host can make a mesh with blend shapes.</summary>
        public int blendShapeCount { get; set; }

        public Bounds bounds { get; set; }

        private void RecalculateBounds()
        {
            var b = new Bounds(vertexArray.Length > 0 ? vertexArray[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertexArray)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        /// <summary>Each vertex normal is the normalised sum of the face normals around it.</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangleArray.Length; i += 3)
            {
                int a = triangleArray[i], b = triangleArray[i + 1], c = triangleArray[i + 2];
                Vector3 n = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                sum[a] += n;
                sum[b] += n;
                sum[c] += n;
            }
            for (int i = 0; i < sum.Length; i++)
            {
                sum[i] = sum[i].normalized;
            }
            normalArray = sum;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        /// <summary>
        /// Unity's Material.color reads and writes the shader's main colour property; here it is a
        /// plain value kept on the material for any shader, starting white.
        /// </summary>
        public Color color { get; set; } = Color.white;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        /// <summary>One shader per non-empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Unity returns null for a name with no matching shader; this stub makes a shader for
            // any non-empty name and hands back the same one until it is destroyed.
            if (!shaders.TryGetValue(name, out Shader shader) || !shader)
            {
                shaders[name] = shader = new Shader { name = name };
            }
            return shader;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool isEmpty => values.Count == 0;

        public void Clear() => values.Clear();

        public void SetColor(string name, Color value) => values[name] = value;

        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : default;

        internal MaterialPropertyBlock CopyFrom(MaterialPropertyBlock source)
        {
            foreach (KeyValuePair<string, object> pair in source.values)
            {
                values[pair.Key] = pair.Value;
            }
            return this;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }
}
