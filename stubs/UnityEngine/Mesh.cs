// Stands in for the game engine's API (UnityEngine), which these machines lack: meshes, the
// components that show them, and a mesh collider that casts rays against them. Only the members
// that the library, the example and the tests call.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_vertices, m_normals;
        Vector4[] m_tangents;
        Color[] m_colors;
        BoneWeight[] m_boneWeights;
        Matrix4x4[] m_bindposes;
        Vector4[][] m_uvs = new Vector4[4][];
        List<int[]> m_subMeshes = new List<int[]> { new int[0] };

        // As in the engine, getters hand out copies, a channel that is not set reads as an empty
        // array, and setting null clears it.
        static T[] Copy<T>(T[] array) => array == null ? new T[0] : (T[])array.Clone();
        static T[] Keep<T>(T[] array) => array == null ? null : (T[])array.Clone();

        public Vector3[] vertices { get => Copy(m_vertices); set => m_vertices = Keep(value); }
        public Vector3[] normals { get => Copy(m_normals); set => m_normals = Keep(value); }
        public Vector4[] tangents { get => Copy(m_tangents); set => m_tangents = Keep(value); }
        public Color[] colors { get => Copy(m_colors); set => m_colors = Keep(value); }
        public BoneWeight[] boneWeights { get => Copy(m_boneWeights); set => m_boneWeights = Keep(value); }
        public Matrix4x4[] bindposes { get => Copy(m_bindposes); set => m_bindposes = Keep(value); }

        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }
        public Vector2[] uv3 { get => GetUV(2); set => SetUV(2, value); }
        public Vector2[] uv4 { get => GetUV(3); set => SetUV(3, value); }

        public int vertexCount => m_vertices == null ? 0 : m_vertices.Length;
        /// <summary>
        /// Always true in this stub. In the engine it depends on whether the mesh is readable from
        /// script; imported meshes with Read/Write off give false.
        /// </summary>
        public bool isReadable => true;
        /// <summary>
        /// Here bounds change only when RecalculateBounds is called and cannot be assigned from
        /// outside. In the engine, bounds can be set, and assigning triangles also recalculates
        /// them.
        /// </summary>
        public Bounds bounds { get; private set; }

        Vector2[] GetUV(int channel)
        {
            Vector4[] source = Copy(m_uvs[channel]);
            Vector2[] result = new Vector2[source.Length];
            for (int i = 0; i < source.Length; i++) result[i] = new Vector2(source[i].x, source[i].y);
            return result;
        }

        void SetUV(int channel, Vector2[] value)
        {
            List<Vector4> list = null;
            if (value != null)
            {
                list = new List<Vector4>();
                foreach (Vector2 v in value) list.Add(new Vector4(v.x, v.y, 0, 0));
            }
            SetUVs(channel, list);
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            uvs.AddRange(Copy(m_uvs[channel]));
        }

        public void SetUVs(int channel, List<Vector4> uvs) => m_uvs[channel] = uvs == null ? null : uvs.ToArray();

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]);
                if (m_subMeshes.Count > value) m_subMeshes.RemoveRange(value, m_subMeshes.Count - value);
            }
        }

        // All sub-meshes in order; setting it leaves one sub-mesh.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] s in m_subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_subMeshes[submesh].Clone();

        public void SetTriangles(int[] triangles, int submesh)
        {
            // This stub throws UnityException for a bad sub-mesh or vertex index. The engine logs
            // an error and leaves the sub-mesh unchanged.
            if (submesh < 0 || submesh >= subMeshCount)
                throw new UnityException("SetTriangles: sub-mesh index " + submesh + " is out of range.");
            // Unlike the engine, this stub does not reject an index count that is not a multiple
            // of three.
            foreach (int index in triangles)
                if (index < 0 || index >= vertexCount)
                    throw new UnityException("SetTriangles: vertex index " + index + " is out of range.");
            m_subMeshes[submesh] = (int[])triangles.Clone();
        }

        // Each vertex gets the normalised sum of the face normals of the triangles that use it;
        // vertices are not welded.
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[vertexCount];
            foreach (int[] tris in m_subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_vertices[tris[i]], b = m_vertices[tris[i + 1]], c = m_vertices[tris[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sum[tris[i]] += n;
                    sum[tris[i + 1]] += n;
                    sum[tris[i + 2]] += n;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            m_normals = sum;
        }

        public void RecalculateBounds()
        {
            if (vertexCount == 0) { bounds = new Bounds(); return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = new Vector3(System.Math.Min(min.x, v.x), System.Math.Min(min.y, v.y), System.Math.Min(min.z, v.z));
                max = new Vector3(System.Math.Max(max.x, v.x), System.Math.Max(max.y, v.y), System.Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) / 2, max - min);
        }

        protected override Object Clone()
        {
            Mesh copy = (Mesh)base.Clone();
            copy.m_uvs = (Vector4[][])m_uvs.Clone();
            copy.m_subMeshes = new List<int[]>(m_subMeshes);
            return copy;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshCollider : Component
    {
        public Mesh sharedMesh { get; set; }

        // Casts the ray against the mesh placed by this object's transform and reports the nearest
        // hit within maxDistance. Only front faces, the side their normal faces, are hit.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            // The vertices are read from sharedMesh on every cast, so later edits to the mesh are
            // seen at once. The engine's collider bakes the mesh when sharedMesh is assigned.
            Vector3[] vertices = sharedMesh.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i] = transform.TransformPoint(vertices[i]);

            bool hit = false;
            int[] tris = sharedMesh.triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = vertices[tris[i]];
                Vector3 e1 = vertices[tris[i + 1]] - a, e2 = vertices[tris[i + 2]] - a;
                if (Vector3.Dot(Vector3.Cross(e1, e2), ray.direction) >= 0) continue;

                Vector3 p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-12f) continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0 || u > 1) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(ray.direction, q) / det;
                if (v < 0 || u + v > 1) continue;
                float distance = Vector3.Dot(e2, q) / det;
                if (distance < 0 || distance > maxDistance || (hit && distance >= hitInfo.distance)) continue;

                hit = true;
                hitInfo.distance = distance;
            }
            return hit;
        }
    }
}
