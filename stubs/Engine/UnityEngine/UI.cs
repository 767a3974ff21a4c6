// Stand-in for Unity UI graphics (UnityEngine.UI.Graphic, MaskableGraphic, RawImage): colour and raycast
// flags only; nothing is drawn.
namespace UnityEngine.UI;

public abstract class Graphic : Behaviour
{
    private Color _color = Color.white;

    public virtual Color color { get => _color; set => _color = value; }
    public virtual bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}

public abstract class MaskableGraphic : Graphic { }

public class RawImage : MaskableGraphic { }
