// Stand-in for Unity's RectTransform and RectTransformUtility: rectangles anchored in the parent's rectangle (Unity is not available here).
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private static readonly Vector2 Half = new Vector2(0.5f, 0.5f);
        private Vector2 min = Half, max = Half, pivotPoint = Half, size, anchored;
        private Vector3 placed;   // localPosition as last placed from the anchors

        public Vector2 anchorMin { get { Sync(); return min; } set { Sync(); min = value; Place(); } }
        public Vector2 anchorMax { get { Sync(); return max; } set { Sync(); max = value; Place(); } }
        public Vector2 pivot { get { Sync(); return pivotPoint; } set { Sync(); pivotPoint = value; Place(); } }
        public Vector2 sizeDelta { get { Sync(); return size; } set { Sync(); size = value; Place(); } }

        // The pivot's offset from the anchor reference point.
        public Vector2 anchoredPosition { get { Sync(); return anchored; } set { Sync(); anchored = value; Place(); } }

        // Lower-left and upper-right corners relative to the anchors; setting one keeps the other.
        public Vector2 offsetMin
        {
            get { Sync(); return anchored - Scale(size, pivotPoint); }
            set
            {
                Vector2 change = value - offsetMin;
                size -= change;
                anchored += Scale(change, Vector2.one - pivotPoint);
                Place();
            }
        }

        public Vector2 offsetMax
        {
            get { Sync(); return anchored + Scale(size, Vector2.one - pivotPoint); }
            set
            {
                Vector2 change = value - offsetMax;
                size += change;
                anchored += Scale(change, pivotPoint);
                Place();
            }
        }

        // In local space, with the pivot at the origin.
        public Rect rect
        {
            get
            {
                Sync();
                Vector2 s = Scale(ParentRect().size, max - min) + size;
                return new Rect(-pivotPoint.x * s.x, -pivotPoint.y * s.y, s.x, s.y);
            }
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private static Vector2 Scale(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }

        // A root canvas in screen-space overlay covers the screen, lower-left corner at world (0,0).
        private static bool IsOverlayRoot(Transform t)
        {
            Canvas c = t.GetComponent<Canvas>();
            return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay && c.rootCanvas == c;
        }

        private Rect ParentRect()
        {
            if (parent is RectTransform p) return p.rect;
            return parent != null && IsOverlayRoot(parent) ? new Rect(0f, 0f, Screen.width, Screen.height) : Rect.zero;
        }

        private Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            return p.min + Scale(p.size, min + Scale(max - min, pivotPoint));
        }

        // localPosition (owned by Transform) and anchoredPosition describe the same place: a
        // localPosition written directly (or by SetParent/position) moves the anchored position,
        // otherwise the anchored position places the transform in the parent's current rect.
        private void Sync()
        {
            if (IsOverlayRoot(this))
            {
                min = max = Vector2.zero;
                pivotPoint = Half;
                size = new Vector2(Screen.width, Screen.height);
                rotation = Quaternion.identity;
                localScale = Vector3.one;
                position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            }
            Vector3 lp = localPosition;
            if (lp.x != placed.x || lp.y != placed.y)
                anchored = new Vector2(lp.x, lp.y) - AnchorReference();
            Place();
        }

        private void Place()
        {
            Vector2 p = AnchorReference() + anchored;
            placed = new Vector3(p.x, p.y, localPosition.z);
            localPosition = placed;
        }
    }

    public static class RectTransformUtility
    {
        // A null camera stands for a screen-space overlay, where world x and y are screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }

        // Where the screen point's ray meets the rect's plane, in the rect's local space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Ray ray = cam == null
                ? new Ray(new Vector3(screenPoint.x, screenPoint.y, 0f), Vector3.forward)
                : cam.ViewportPointToRay(new Vector3(screenPoint.x / cam.pixelWidth, screenPoint.y / cam.pixelHeight, 0f));
            Vector3 normal = rect.rotation * Vector3.forward;
            float along = Vector3.Dot(ray.direction, normal);
            localPoint = Vector2.zero;
            if (Mathf.Abs(along) < 1e-6f) return false;
            Vector3 hit = ray.GetPoint(Vector3.Dot(rect.position - ray.origin, normal) / along);
            localPoint = rect.InverseTransformPoint(hit);
            return true;
        }
    }
}
