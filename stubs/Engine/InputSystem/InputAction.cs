// Stand-in for Unity's Input System actions (UnityEngine.InputSystem.InputAction, InputBinding, InputActionAsset):
// actions bound to control paths, read from the shared control state that InputSystem keeps.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum InputActionType { Value, Button }

public struct InputBinding
{
    public string path { get; set; }
    /// <summary>
    /// Always the plain path; in the Input System it gives the override path when one is set.
    /// </summary>
    public string effectivePath => path;
}

public sealed class InputAction
{
    public struct CallbackContext
    {
        public bool performed { get; internal set; }
    }

    private readonly List<InputBinding> _bindings = new();

    public string name { get; }
    public IReadOnlyList<InputBinding> bindings => _bindings;
    public bool enabled { get; private set; }

    public event Action<CallbackContext> performed;

    public InputAction(string name = null, InputActionType type = default, string binding = null,
        string interactions = null, string processors = null, string expectedControlType = null)
    {
        this.name = name;
        if (binding != null) AddBinding(binding);
        InputSystem.AllActions.Add(this);
    }

    public void AddBinding(string path) => _bindings.Add(new InputBinding { path = path });

    public void Enable() => enabled = true;
    public void Disable() => enabled = false;

    public bool IsPressed()
    {
        if (!enabled) return false;
        foreach (var b in _bindings)
            if (b.effectivePath != null && InputSystem.Held.Contains(b.effectivePath)) return true;
        return false;
    }

    public TValue ReadValue<TValue>() where TValue : struct
    {
        if (enabled)
            foreach (var b in _bindings)
                if (b.effectivePath != null && InputSystem.Vectors.TryGetValue(b.effectivePath, out var v)) return (TValue)(object)v;
        return default;
    }

    internal bool IsBoundTo(string path)
    {
        foreach (var b in _bindings)
            if (string.Equals(b.effectivePath, path, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    internal void FirePerformed() => performed?.Invoke(new CallbackContext { performed = true });
}

// The real asset is a ScriptableObject holding action maps; this one holds its actions directly.
public class InputActionAsset
{
    private readonly List<InputAction> _actions = new();

    public InputAction AddAction(string name, InputActionType type = default, string binding = null)
    {
        var a = new InputAction(name, type, binding);
        _actions.Add(a);
        return a;
    }

    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        // Matches only a bare action name; the Input System also accepts map-qualified names such
        // as map/action, and action ids.
        var a = _actions.Find(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
        if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in asset");
        return a;
    }

    public void Enable() => _actions.ForEach(a => a.Enable());
}
