// Stand-in for Unity's render pipeline core (UnityEngine.Rendering): shadow/compare enums and the Volume
// framework (Volume, VolumeProfile, VolumeComponent, parameters) as plain data; nothing is blended or drawn.
namespace UnityEngine.Rendering;

using System.Collections.Generic;

public enum ShadowCastingMode { Off, On }

public enum CompareFunction { Always = 8 }

public class Volume : MonoBehaviour
{
    private VolumeProfile _profile;

    public bool isGlobal = true;
    public float priority;
    public float weight = 1f;

    // This volume's own profile: the one set, else an empty one made on first read.
    public VolumeProfile profile
    {
        get
        {
            if (_profile == null)
                _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            return _profile;
        }
        set => _profile = value;
    }
}

public sealed class VolumeProfile : ScriptableObject
{
    public List<VolumeComponent> components = new();

    public T Add<T>(bool overrides = false) where T : VolumeComponent
    {
        if (Has<T>()) throw new System.InvalidOperationException("Component already exists in the volume");
        var c = CreateInstance<T>();
        components.Add(c);
        return c;
    }

    public bool Has<T>() where T : VolumeComponent => TryGet(out T _);

    public bool TryGet<T>(out T component) where T : VolumeComponent
    {
        foreach (var c in components)
            if (c != null && c.GetType() == typeof(T)) { component = (T)c; return true; }
        component = null;
        return false;
    }
}

public class VolumeComponent : ScriptableObject { }

public class VolumeParameter<T>
{
    protected T m_Value;

    protected VolumeParameter(T value) => m_Value = value;

    public T value { get => m_Value; set => m_Value = value; }

    public void Override(T x) => value = x;
}

public class FloatParameter : VolumeParameter<float>
{
    public FloatParameter(float value, bool overrideState = false) : base(value) { }
}

public class Vector4Parameter : VolumeParameter<Vector4>
{
    public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value) { }
}
