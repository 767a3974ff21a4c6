// Stand-in for Unity's meshes, renderers, materials and shaders (UnityEngine.Mesh, MeshFilter, Renderer,
// Material, Shader, GameObject.CreatePrimitive): plain data with real geometry maths, nothing is drawn.
namespace UnityEngine;

using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

public sealed class Mesh : Object
{
    private Vector3[] _vertices = new Vector3[0];
    private int[] _triangles = new int[0];

    public Bounds bounds { get; set; }
    public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
    // Assigning triangles recalculates the bounds, as in Unity.
    public int[] triangles { get => (int[])_triangles.Clone(); set { _triangles = (int[])value.Clone(); RecalculateBounds(); } }

    public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
    public void SetTriangles(List<int> triangles, int submesh) { _triangles = triangles.ToArray(); RecalculateBounds(); }

    // Nothing is lit or drawn here, so there are no normals to keep.
    public void RecalculateNormals() { }

    public void RecalculateBounds()
    {
        if (_vertices.Length == 0) { bounds = default; return; }
        var b = new Bounds(_vertices[0], Vector3.zero);
        foreach (var v in _vertices) b.Encapsulate(v);
        bounds = b;
    }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    private Bounds? _bounds;

    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;

    // World-space box: a set value, else the world AABB of the MeshFilter mesh's bounds corners, else an
    // empty box at the transform's position.
    public Bounds bounds
    {
        get
        {
            if (_bounds.HasValue) return _bounds.Value;
            var mf = GetComponent<MeshFilter>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            if (m == null) return new Bounds(transform.position, Vector3.zero);
            Bounds local = m.bounds, w = default;
            for (int i = 0; i < 8; i++)
            {
                var c = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = transform.TransformPoint(c);
                if (i == 0) w = new Bounds(p, Vector3.zero); else w.Encapsulate(p);
            }
            return w;
        }
        set => _bounds = value;
    }
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer { }

public enum PrimitiveType { Sphere, Cube = 3 }

public partial class GameObject
{
    private static Mesh _sphere, _cube;

    // Sphere and Cube only: a GameObject with a MeshFilter holding the shared built-in mesh, and a MeshRenderer.
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        Mesh mesh;
        if (type == PrimitiveType.Sphere) { if (_sphere == null) _sphere = MakeSphere(); mesh = _sphere; }
        else if (type == PrimitiveType.Cube) { if (_cube == null) _cube = MakeCube(); mesh = _cube; }
        else throw new NotSupportedException("CreatePrimitive(" + type + ") is not in the stand-in.");
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>();
        return go;
    }

    // UV sphere of radius 0.5: 24 longitude segments by 16 latitude rings, faces wound clockwise from outside.
    private static Mesh MakeSphere()
    {
        const int lon = 24, lat = 16;
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int y = 0; y <= lat; y++)
        {
            float th = MathF.PI * y / lat;
            for (int x = 0; x <= lon; x++)
            {
                float ph = 2f * MathF.PI * x / lon;
                v.Add(new Vector3(MathF.Sin(th) * MathF.Cos(ph), MathF.Cos(th), MathF.Sin(th) * MathF.Sin(ph)) * 0.5f);
            }
        }
        for (int y = 0; y < lat; y++)
            for (int x = 0; x < lon; x++)
            {
                int a = y * (lon + 1) + x, b = a + lon + 1;
                if (y > 0) { t.Add(a); t.Add(a + 1); t.Add(b); }
                if (y < lat - 1) { t.Add(a + 1); t.Add(b + 1); t.Add(b); }
            }
        var m = new Mesh { name = "Sphere" };
        m.SetVertices(v);
        m.SetTriangles(t, 0);
        return m;
    }

    // Unit cube centred on the origin: 4 vertices per face, 24 in all, as Unity's built-in cube has.
    private static Mesh MakeCube()
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (var d in dirs)
        {
            // u, w span the face with u x w = d, so the order 0, 1, 2 / 0, 2, 3 is clockwise seen from outside.
            Vector3 u = Mathf.Abs(d.y) > 0.5f ? Vector3.right : Vector3.up, w = Vector3.Cross(d, u);
            int s = v.Count;
            v.Add((d - u - w) * 0.5f); v.Add((d + u - w) * 0.5f); v.Add((d + u + w) * 0.5f); v.Add((d - u + w) * 0.5f);
            t.Add(s); t.Add(s + 1); t.Add(s + 2); t.Add(s); t.Add(s + 2); t.Add(s + 3);
        }
        var m = new Mesh { name = "Cube" };
        m.SetVertices(v);
        m.SetTriangles(t, 0);
        return m;
    }
}

public class Material : Object
{
    private Dictionary<string, float> _floats = new();
    private Dictionary<string, Color> _colors = new();

    public Shader shader { get; set; }

    public Material(Shader shader) { this.shader = shader; }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        _floats = new Dictionary<string, float>(source._floats);
        _colors = new Dictionary<string, Color>(source._colors);
    }

    public void SetFloat(string name, float value) => _floats[name] = value;
    public void SetColor(string name, Color value) => _colors[name] = value;
    public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
    // A property exists once a value has been set under its name.
    public bool HasProperty(string name) => _floats.ContainsKey(name) || _colors.ContainsKey(name);
}

public sealed class Shader : Object
{
    private static readonly List<Shader> Loaded = new();

    // Game stand-in only: makes a shader and counts it as loaded, so Find can return it.
    internal Shader(string name) { this.name = name; Loaded.Add(this); }

    // The first loaded shader with this name that has not been destroyed, or null.
    public static Shader Find(string name)
    {
        foreach (var s in Loaded)
            if (s != null && s.name == name) return s;
        return null;
    }
}
