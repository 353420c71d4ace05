// Stand-in for Unity's GUI and GUIUtility: immediate-mode controls that hit-test the current event and record the texts they draw (Unity is not available here).
using System;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin defaultSkin;

        public static GUISkin skin => defaultSkin ??= GUISkin.MakeDefault();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        // Maps GUI points to screen pixels; the mouse position follows it.
        public static Matrix4x4 matrix
        {
            get { return GUIStandIn.matrix; }
            set { GUIStandIn.KeepMouse(() => GUIStandIn.matrix = value); }
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Label(position, new GUIContent(text), style);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint) GUIStandIn.Record(position, content, style, style.normal);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Button(position, new GUIContent(text), style);
        }

        // True on the mouse-up that follows a mouse-down on the same button, when the mouse is
        // still over it.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            int id = GUIStandIn.ControlId(position);
            bool over = GUIStandIn.Hit(position);
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && over)
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return over;
                    }
                    break;
                case EventType.Repaint:
                    bool hover = over && enabled && (GUIUtility.hotControl == 0 || GUIUtility.hotControl == id);
                    GUIStyleState state = GUIUtility.hotControl == id && over ? style.active : hover ? style.hover : style.normal;
                    GUIStandIn.Record(position, content, style, state);
                    break;
            }
            return false;
        }

        // There is no renderer: textures are not painted.
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        // The function runs after the OnGUI that called this, in window coordinates. The result is
        // the rect as last moved by GUI.DragWindow, otherwise the one passed in.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            return GUIStandIn.Window(id, clientRect, func, title, style);
        }

        public static void DragWindow()
        {
            GUIStandIn.DragWindow();
        }

        public static void BringWindowToFront(int windowID)
        {
            GUIStandIn.SetWindowOrder(windowID, true);
        }

        public static void BringWindowToBack(int windowID)
        {
            GUIStandIn.SetWindowOrder(windowID, false);
        }

        // Positions inside the group are relative to its corner, and drawing is clipped to it.
        public static void BeginGroup(Rect position)
        {
            GUIStandIn.PushClip(position);
        }

        public static void EndGroup()
        {
            GUIStandIn.PopClip();
        }
    }

    public static class GUIUtility
    {
        // The control that owns the mouse between a press and its release; 0 for none.
        public static int hotControl { get; set; }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
        {
            return GUIStandIn.ToScreen(guiPoint);
        }

        // Rotates all later drawing by angle degrees (clockwise on screen) around the GUI point pivotPoint.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = GUIStandIn.ToScreen(pivotPoint);
            Matrix4x4 turn = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(new Vector3(-p.x, -p.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix = turn * GUI.matrix;
        }
    }
}
