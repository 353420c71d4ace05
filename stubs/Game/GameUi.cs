// Stand-in helper for the game's UI: builds the RectTransform trees of Hud, InventoryGui, Minimap and EnemyHud (the game is not available here).
using UnityEngine;
using UnityEngine.UI;

internal static class GameUi
{
    private static Texture2D blank;

    // A box of the given size whose pivot sits on the parent's anchor point, moved by pos (pixels).
    internal static RectTransform Box(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        RectTransform rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = anchor;
        rt.anchorMax = anchor;
        rt.pivot = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    // A box filling its parent.
    internal static RectTransform Fill(string name, Transform parent)
    {
        RectTransform rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    internal static Image Image(RectTransform rt, string spriteName, Color color, bool sliced = false)
    {
        Image img = rt.gameObject.AddComponent<Image>();
        img.sprite = BlankSprite(spriteName, sliced ? 8f : 0f);
        img.color = color;
        if (sliced) img.type = UnityEngine.UI.Image.Type.Sliced;
        return img;
    }

    internal static Text Text(RectTransform rt, string text)
    {
        Text t = rt.gameObject.AddComponent<Text>();
        t.text = text;
        t.color = Color.white;
        return t;
    }

    // A sliced sprite keeps a border of that many pixels on each side.
    internal static Sprite BlankSprite(string name, float border = 0f)
    {
        if (blank == null) blank = new Texture2D(32, 32);
        Sprite s = Sprite.Create(blank, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f, new Vector4(border, border, border, border));
        s.name = name;
        return s;
    }

    // The UI of a game object hangs under a root canvas; the object gets one if none is above it.
    internal static RectTransform Root(Component owner)
    {
        if (owner.GetComponentInParent<Canvas>() == null) owner.gameObject.AddComponent<Canvas>();
        return owner.transform as RectTransform ?? Fill(owner.name + "_ui", owner.transform);
    }

    // Whether the pointer at mouse (bottom-left origin) reaches the element: no raycast target of a
    // higher-sorted canvas that takes clicks (one with a GraphicRaycaster) lies over it.
    internal static bool PointerReaches(RectTransform rt, Vector2 mouse)
    {
        if (!ScreenRect(rt).Contains(mouse)) return false;
        int order = SortingOrder(rt);
        foreach (Graphic g in Object.FindObjectsOfType<Graphic>())
            if (g.enabled && g.raycastTarget && g.rectTransform != null && !g.transform.IsChildOf(rt) && SortingOrder(g.transform) > order
                && g.GetComponentInParent<GraphicRaycaster>() != null && ScreenRect(g.rectTransform).Contains(mouse))
                return false;
        return true;
    }

    // The order of the nearest canvas that sorts on its own, else that of the root canvas.
    private static int SortingOrder(Transform t)
    {
        Canvas[] above = t.GetComponentsInParent<Canvas>();
        foreach (Canvas c in above)
            if (c.overrideSorting) return c.sortingOrder;
        return above.Length > 0 ? above[above.Length - 1].sortingOrder : 0;
    }

    // Screen rectangle (pixels, bottom-left origin) of an overlay UI element.
    internal static Rect ScreenRect(RectTransform rt)
    {
        Vector3[] c = new Vector3[4];
        rt.GetWorldCorners(c);
        return Rect.MinMaxRect(Mathf.Min(c[0].x, c[2].x), Mathf.Min(c[0].y, c[2].y), Mathf.Max(c[0].x, c[2].x), Mathf.Max(c[0].y, c[2].y));
    }
}
