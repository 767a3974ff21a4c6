// Stand-in for Unity's render pipeline core (UnityEngine.Rendering): shadow/compare enums and the Volume
// framework (Volume, VolumeProfile, VolumeComponent, parameters) as plain data; nothing is blended or drawn.
namespace UnityEngine.Rendering;

using System.Collections.Generic;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always = 8 }

public class Volume : MonoBehaviour
{
    private VolumeProfile _profile;

    public bool isGlobal = true;
    public float priority;
    public float weight = 1f;
    public VolumeProfile sharedProfile;

    // This volume's own profile: the one set, else a copy of sharedProfile (or an empty one) made on first read.
    public VolumeProfile profile
    {
        get
        {
            if (_profile == null)
                _profile = sharedProfile != null ? Object.Instantiate(sharedProfile) : ScriptableObject.CreateInstance<VolumeProfile>();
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
        c.SetAllOverridesTo(overrides);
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

    // A copied profile holds copies of the components.
    protected internal override void OnInstantiated()
    {
        base.OnInstantiated();
        components = components.ConvertAll(c => c != null ? Object.Instantiate(c) : null);
    }
}

public class VolumeComponent : ScriptableObject
{
    public bool active = true;

    private IEnumerable<System.Reflection.FieldInfo> ParameterFields()
    {
        foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType)) yield return f;
    }

    public void SetAllOverridesTo(bool state)
    {
        foreach (var f in ParameterFields())
            if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
    }

    // A copied component holds copies of its parameters.
    protected internal override void OnInstantiated()
    {
        base.OnInstantiated();
        foreach (var f in ParameterFields())
            if (f.GetValue(this) is VolumeParameter p) f.SetValue(this, p.Clone());
    }
}

public abstract class VolumeParameter
{
    public bool overrideState { get; set; }
    internal VolumeParameter Clone() => (VolumeParameter)MemberwiseClone();
}

public class VolumeParameter<T> : VolumeParameter
{
    protected T m_Value;

    public VolumeParameter() { }
    protected VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }

    public virtual T value { get => m_Value; set => m_Value = value; }

    public void Override(T x) { overrideState = true; value = x; }
}

public class FloatParameter : VolumeParameter<float>
{
    public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
}

public class ClampedFloatParameter : FloatParameter
{
    public float min, max;

    public ClampedFloatParameter(float value, float min, float max, bool overrideState = false)
        : base(value, overrideState) { this.min = min; this.max = max; }

    public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
}

public class Vector4Parameter : VolumeParameter<Vector4>
{
    public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { }
}
