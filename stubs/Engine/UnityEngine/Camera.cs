// Stand-in for Unity's Camera, Light, Animator and ScriptableObject: plain settings holders, nothing renders.
namespace UnityEngine;

using System;

public sealed class Camera : Behaviour
{
    // The stand-in's screen size in pixels.
    internal const float ScreenWidth = 1920f, ScreenHeight = 1080f;

    public float fieldOfView { get; set; } = 60f;
}

public enum LightType { Point = 2 }

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
}

public class Animator : Behaviour { }

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}
