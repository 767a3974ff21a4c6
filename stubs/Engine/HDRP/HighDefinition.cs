// Stand-in for HDRP (UnityEngine.Rendering.HighDefinition): the two post-process volume components the
// plug-in drives and the HDMaterial helpers, as plain data.
namespace UnityEngine.Rendering.HighDefinition;

public sealed class ColorAdjustments : VolumeComponent
{
    public FloatParameter postExposure = new FloatParameter(0f);
}

public sealed class LiftGammaGain : VolumeComponent
{
    public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
}

public static class HDMaterial
{
    public static void SetSurfaceType(Material material, bool transparent) => material.SetFloat("_SurfaceType", transparent ? 1f : 0f);

    // No keywords or passes to sync in the stand-in.
    public static bool ValidateMaterial(Material material) => material != null;
}
