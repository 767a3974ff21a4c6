// Stand-in for Unity's Input System vector control (UnityEngine.InputSystem.Controls.Vector2Control): reads the
// vector set for its path through the stand-in-only InputSystem.SetVector.
namespace UnityEngine.InputSystem.Controls;

public class Vector2Control
{
    private readonly string _path;

    internal Vector2Control(string path) => _path = path;

    public Vector2 ReadValue() => InputSystem.Vectors.TryGetValue(_path, out var v) ? v : default;
}
