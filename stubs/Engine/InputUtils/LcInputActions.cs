// Stand-in for LethalCompanyInputUtils' action API (LethalCompanyInputUtils.Api): each attributed InputAction
// property of a subclass gets an enabled action bound to its keyboard/mouse and gamepad paths.
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api;

[AttributeUsage(AttributeTargets.Property)]
public class InputActionAttribute : Attribute
{
    public string KbmPath { get; }
    public string Name { get; set; }
    public string GamepadPath { get; set; }

    public InputActionAttribute(string kbmPath) => KbmPath = kbmPath;
}

public abstract class LcInputActions
{
    public InputActionAsset Asset { get; } = new InputActionAsset();

    protected LcInputActions()
    {
        foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.PropertyType != typeof(InputAction) || p.GetCustomAttribute<InputActionAttribute>() is not { } attr) continue;
            var action = Asset.AddAction(attr.Name ?? p.Name, InputActionType.Button, attr.KbmPath);
            if (!string.IsNullOrEmpty(attr.GamepadPath)) action.AddBinding(attr.GamepadPath);
            action.Enable();
            p.SetValue(this, action);
        }
    }
}
