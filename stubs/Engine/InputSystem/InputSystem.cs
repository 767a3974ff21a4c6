// Stand-in for Unity's Input System entry points (UnityEngine.InputSystem.InputSystem, Mouse,
// InputControlPath). There are no devices: the stand-in-only PressPath/ReleasePath/SetVector below replace
// them, holding control state by path (case-insensitive) for every action.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public static class InputSystem
{
    internal static readonly List<InputAction> AllActions = new();
    internal static readonly HashSet<string> Held = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly Dictionary<string, Vector2> Vectors = new(StringComparer.OrdinalIgnoreCase);

    public static InputActionAsset actions { get; set; }

    /// <summary>Stand-in only: holds a control down; each enabled action bound to it fires performed once.</summary>
    public static void PressPath(string path)
    {
        if (!Held.Add(path)) return;
        foreach (var a in AllActions.ToArray())
            if (a.enabled && a.IsBoundTo(path)) a.FirePerformed();
    }

    /// <summary>Stand-in only: lets a held control go.</summary>
    public static void ReleasePath(string path) => Held.Remove(path);

    /// <summary>Stand-in only: sets the vector a control reads (a stick, "&lt;Mouse&gt;/scroll"); it stays until set again.</summary>
    public static void SetVector(string path, Vector2 value) => Vectors[path] = value;
}

public class Mouse
{
    public static Mouse current { get; private set; } = new Mouse();
    public Vector2Control scroll { get; } = new Vector2Control("<Mouse>/scroll");
}

public static class InputControlPath
{
    [Flags]
    public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }

    // "<Gamepad>/buttonNorth" -> "Button North [Gamepad]": each part gets capitals and spaces between its words.
    public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
    {
        if (string.IsNullOrEmpty(path)) return path;
        var parts = path.Split('/');
        string device = null;
        if (parts[0].StartsWith("<") && parts[0].EndsWith(">"))
        {
            device = parts[0].Substring(1, parts[0].Length - 2);
            parts = parts.Skip(1).ToArray();
        }
        var text = string.Join("/", parts.Select(Words));
        return device == null || (options & HumanReadableStringOptions.OmitDevice) != 0 ? text : text + " [" + device + "]";
    }

    private static string Words(string part)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < part.Length; i++)
        {
            char c = part[i];
            if (i == 0) c = char.ToUpperInvariant(c);
            else if (char.IsUpper(c) && char.IsLower(part[i - 1])) sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }
}
