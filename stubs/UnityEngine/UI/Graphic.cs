// Stand-in for Unity's UI graphics (Graphic, Image, RawImage, Text) and Material: what they show is kept, nothing is rendered (Unity is not available here).
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Material : Object
    {
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        // The nearest canvas at or above this graphic.
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public bool IsInteractable()
        {
            return interactable;
        }
    }

    public class Button : Selectable
    {
    }

    // Lets the canvas it sits on take clicks.
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
