// Stand-in for Unity's renderer and collider components: they hold the meshes, materials and
// bounds the mod sets and reads; nothing is drawn and there is no physics simulation.
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
        /// <summary>
        /// In Unity, reading material or materials creates per-renderer copies of the shared
        /// materials. This stub returns and sets the shared array itself.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                // Unity's bounds is the world-space box around the rotated mesh bounds. This stub
                // moves only the center and multiplies the size by lossyScale, so rotation is
                // ignored.
                return mesh ? new Bounds(transform.TransformPoint(mesh.bounds.center), Vector3.Scale(mesh.bounds.size, transform.lossyScale)) : new Bounds(transform.position, Vector3.zero);
            }
        }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// In Unity, reading mesh gives an instanced copy. This stub returns sharedMesh itself.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, value);
        }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>World-space bounds of the local box (axis-aligned after rotation).</summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var result = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                    result.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return result;
            }
        }
        /// <summary>
        /// Unity finds the closest point on the collider's real shape. This stub uses the world
        /// axis-aligned bounds box, and the convex setting has no effect here.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 point) => bounds.ClosestPoint(point);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds LocalBounds => new Bounds(center, size);
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        protected override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : base.LocalBounds;
    }
}
