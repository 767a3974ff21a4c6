// Stand-in for TextMeshPro (TMPro.TMP_Text, TextMeshProUGUI): text settings and the per-text font material;
// no layout or glyphs.
namespace TMPro;

using UnityEngine;
using UnityEngine.UI;

public enum TextAlignmentOptions { TopLeft = 257 }

public enum TextOverflowModes { Overflow }

public abstract class TMP_Text : MaskableGraphic
{
    private static Material _defaultFont;
    // Copies made by Instantiate share this reference, as real TMP copies share their font material.
    private Material _fontMaterial;

    public virtual string text { get; set; } = "";
    public float fontSize { get; set; } = 36f;
    public virtual Vector4 margin { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
    public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

    // The text's own material, made on first read from the shared default font material.
    public virtual Material fontMaterial
    {
        get
        {
            if (_fontMaterial == null)
            {
                if (_defaultFont == null)
                    _defaultFont = new Material(new Shader("TextMeshPro/Distance Field")) { name = "Default Font Material" };
                _fontMaterial = new Material(_defaultFont) { name = _defaultFont.name + " (Instance)" };
            }
            return _fontMaterial;
        }
        set => _fontMaterial = value;
    }
}

public class TextMeshProUGUI : TMP_Text { }
