// Stand-in for Unity's UI canvas types (UnityEngine.Canvas, CanvasGroup, RectTransform, RectTransformUtility):
// rect corners and screen projection computed plainly; no layout or drawing.
namespace UnityEngine;

public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
}

public sealed class CanvasRenderer : Component { }

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

    // The sizeDelta rect around the pivot, through this transform into world space; order bottom-left,
    // top-left, top-right, bottom-right.
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        float x0 = -pivot.x * sizeDelta.x, y0 = -pivot.y * sizeDelta.y, x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
        fourCornersArray[0] = TransformPoint(new Vector3(x0, y0, 0f));
        fourCornersArray[1] = TransformPoint(new Vector3(x0, y1, 0f));
        fourCornersArray[2] = TransformPoint(new Vector3(x1, y1, 0f));
        fourCornersArray[3] = TransformPoint(new Vector3(x1, y0, 0f));
    }
}

public static class RectTransformUtility
{
    // No camera (an overlay canvas): world x, y are already screen pixels. With a camera: a perspective
    // projection (vertical fieldOfView) onto the stand-in's 1920x1080 screen, origin bottom-left.
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
    {
        if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
        Transform t = cam.transform;
        Vector3 p = Quaternion.Inverse(t.rotation) * (worldPoint - t.position);
        float f = Camera.ScreenHeight * 0.5f / System.MathF.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        return new Vector2(Camera.ScreenWidth * 0.5f + p.x / p.z * f, Camera.ScreenHeight * 0.5f + p.y / p.z * f);
    }
}
