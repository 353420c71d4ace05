// Stand-in for Unity's Canvas, CanvasGroup and RenderMode: sorting and fading settings of UI roots, nothing is rendered (Unity is not available here).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        // The outermost canvas above (or at) this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas[] above = GetComponentsInParent<Canvas>(true);
                return above.Length > 0 ? above[above.Length - 1] : this;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
