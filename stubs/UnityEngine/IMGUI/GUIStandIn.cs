// Stand-in for Unity's IMGUI event loop: runs OnGUI for Layout, the queued input events and Repaint, keeps the group/window/matrix state and records the drawn texts (Unity is not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class GUIStandIn
    {
        private sealed class WindowCall
        {
            public int Id;
            public Rect Rect;
            public GUI.WindowFunction Func;
            public GUIContent Title;
            public GUIStyle Style;
            public Matrix4x4 Matrix;
            public Color Color;
            public bool Enabled;
        }

        private sealed class WindowState
        {
            public bool Moved;
            public Rect MovedRect, DragRect;
            public Vector2 DragStart;
        }

        private static readonly List<Event> queued = new List<Event>();
        private static readonly List<int> windowOrder = new List<int>();   // back to front
        private static readonly Dictionary<int, WindowState> windows = new Dictionary<int, WindowState>();
        private static readonly List<WindowCall> calls = new List<WindowCall>();
        private static readonly Stack<(Vector2 Offset, Rect Clip)> clips = new Stack<(Vector2, Rect)>();
        private static List<(string Text, Rect ScreenRect, Color Color)> recording;
        private static WindowCall running;

        // A GUI point p is at screen pixel matrix * (offset + p); only the part inside clip shows.
        internal static Matrix4x4 matrix = Matrix4x4.identity;
        internal static Vector2 offset;
        internal static Rect clip;

        // The texts drawn in the last Repaint, in drawing order, with their screen rects (pixels
        // from the top-left corner) and colours.
        public static IReadOnlyList<(string Text, Rect ScreenRect, Color Color)> LastFrame { get; private set; }
            = new List<(string, Rect, Color)>();

        // An input event for the next frame; mousePosition in screen pixels from the top-left.
        public static void Queue(Event e)
        {
            queued.Add(e);
        }

        // One frame of OnGUI: a Layout event, each queued event, then a Repaint event.
        public static void RunPasses(IList<MonoBehaviour> behaviours)
        {
            Vector3 mouse = Input.mousePosition;
            List<Event> events = new List<Event> { new Event { type = EventType.Layout } };
            events.AddRange(queued);
            queued.Clear();
            events.Add(new Event { type = EventType.Repaint });
            recording = new List<(string, Rect, Color)>();
            bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            foreach (Event e in events)
            {
                bool input = e.type != EventType.Layout && e.type != EventType.Repaint;
                Vector2 screenMouse = input ? e.mousePosition : new Vector2(mouse.x, Screen.height - mouse.y);
                e.shift |= shiftHeld;
                bool mouseUp = e.type == EventType.MouseUp;
                foreach (MonoBehaviour b in behaviours)
                {
                    MethodInfo onGUI = Messages.Find(b.GetType(), "OnGUI");
                    if (onGUI == null || !b) continue;
                    Reset(e, screenMouse);
                    try
                    {
                        onGUI.Invoke(b, null);
                        RunWindows(e);
                    }
                    catch (TargetInvocationException ex)
                    {
                        Debug.LogException(ex.InnerException ?? ex);
                    }
                    calls.Clear();
                }
                // A press that no control saw released does not hold the mouse any longer.
                if (mouseUp) GUIUtility.hotControl = 0;
            }
            Event.current = null;
            LastFrame = recording;
            recording = null;
        }

        private static void Reset(Event e, Vector2 screenMouse)
        {
            matrix = Matrix4x4.identity;
            offset = Vector2.zero;
            clip = new Rect(0f, 0f, Screen.width, Screen.height);
            clips.Clear();
            calls.Clear();
            running = null;
            GUI.color = Color.white;
            GUI.enabled = true;
            e.mousePosition = screenMouse;
            Event.current = e;
        }

        // Windows come after the rest of OnGUI: painted back to front, input handled front to
        // back. A press inside a window brings it to the front.
        private static void RunWindows(Event e)
        {
            if (calls.Count == 0) return;
            Vector2 screenMouse = ToScreen(e.mousePosition);
            if (e.type == EventType.MouseDown)
            {
                WindowCall hit = calls.Where(c => Bounds(c.Matrix, Vector2.zero, c.Rect).Contains(screenMouse))
                    .OrderBy(c => windowOrder.IndexOf(c.Id)).LastOrDefault();
                if (hit != null) SetWindowOrder(hit.Id, true);
            }
            List<WindowCall> list = calls.OrderBy(c => windowOrder.IndexOf(c.Id)).ToList();
            calls.Clear();
            if (e.type != EventType.Repaint && e.type != EventType.Layout) list.Reverse();
            foreach (WindowCall c in list)
            {
                matrix = c.Matrix;
                offset = c.Rect.position;
                clip = Intersect(new Rect(0f, 0f, Screen.width, Screen.height), Bounds(c.Matrix, Vector2.zero, c.Rect));
                clips.Clear();
                GUI.color = c.Color;
                GUI.enabled = c.Enabled;
                e.mousePosition = ToLocal(screenMouse);
                running = c;
                if (e.type == EventType.Repaint && !string.IsNullOrEmpty(c.Title.text))
                    Record(new Rect(0f, 0f, c.Rect.width, c.Style.CalcSize(c.Title).y), c.Title, c.Style, c.Style.normal);
                try { c.Func(c.Id); }
                catch (Exception ex) { Debug.LogException(ex); }
                screenMouse = ToScreen(e.mousePosition);
            }
            running = null;
        }

        internal static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, GUIContent title, GUIStyle style)
        {
            WindowState state = State(id);
            Rect rect = state.Moved ? state.MovedRect : clientRect;
            state.Moved = false;
            calls.Add(new WindowCall
            {
                Id = id, Rect = rect, Func = func, Title = title, Style = style,
                Matrix = matrix, Color = GUI.color, Enabled = GUI.enabled
            });
            return rect;
        }

        // A new window opens in front of the others.
        private static WindowState State(int id)
        {
            if (!windows.TryGetValue(id, out WindowState state))
            {
                windows[id] = state = new WindowState();
                windowOrder.Add(id);
            }
            return state;
        }

        internal static void SetWindowOrder(int id, bool front)
        {
            State(id);
            windowOrder.Remove(id);
            if (front) windowOrder.Add(id);
            else windowOrder.Insert(0, id);
        }

        // Left-button drag anywhere in the running window moves it; GUI.Window returns the new rect.
        internal static void DragWindow()
        {
            WindowCall c = running;
            if (c == null) return;
            Event e = Event.current;
            WindowState state = State(c.Id);
            int id = HashCode.Combine(c.Id, "DragWindow") | 1;
            Vector2 mouse = c.Matrix.inverse.MultiplyPoint3x4(ToScreen(e.mousePosition));
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && Hit(new Rect(0f, 0f, c.Rect.width, c.Rect.height)))
                    {
                        GUIUtility.hotControl = id;
                        state.DragStart = mouse;
                        state.DragRect = c.Rect;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        state.MovedRect = new Rect(state.DragRect.position + mouse - state.DragStart, state.DragRect.size);
                        state.Moved = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
        }

        internal static void PushClip(Rect position)
        {
            KeepMouse(() =>
            {
                clips.Push((offset, clip));
                clip = Intersect(clip, Bounds(matrix, offset, position));
                offset += position.position;
            });
        }

        internal static void PopClip()
        {
            KeepMouse(() => (offset, clip) = clips.Pop());
        }

        // The event's mouse position stays on the same screen pixel while the GUI space changes.
        internal static void KeepMouse(Action change)
        {
            Event e = Event.current;
            Vector2 screen = e != null ? ToScreen(e.mousePosition) : default;
            change();
            if (e != null) e.mousePosition = ToLocal(screen);
        }

        internal static Vector2 ToScreen(Vector2 p)
        {
            return matrix.MultiplyPoint3x4(new Vector3(p.x + offset.x, p.y + offset.y, 0f));
        }

        private static Vector2 ToLocal(Vector2 screen)
        {
            return (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - offset;
        }

        // The screen rect that holds the GUI rect r (all four corners, for rotated matrices).
        private static Rect Bounds(Matrix4x4 m, Vector2 origin, Rect r)
        {
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            foreach (Vector2 corner in new[] { r.min, r.max, new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMin) })
            {
                Vector3 s = m.MultiplyPoint3x4(new Vector3(corner.x + origin.x, corner.y + origin.y, 0f));
                xMin = Math.Min(xMin, s.x); yMin = Math.Min(yMin, s.y);
                xMax = Math.Max(xMax, s.x); yMax = Math.Max(yMax, s.y);
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float xMin = Math.Max(a.xMin, b.xMin), yMin = Math.Max(a.yMin, b.yMin);
            return Rect.MinMaxRect(xMin, yMin, Math.Max(xMin, Math.Min(a.xMax, b.xMax)), Math.Max(yMin, Math.Min(a.yMax, b.yMax)));
        }

        // The mouse is over r and inside the visible part of the current group or window.
        internal static bool Hit(Rect r)
        {
            Vector2 mouse = Event.current.mousePosition;
            return r.Contains(mouse) && clip.Contains(ToScreen(mouse));
        }

        // A control is known by its window and its place on screen, the same in every pass.
        internal static int ControlId(Rect r)
        {
            Rect s = Bounds(matrix, offset, r);
            return HashCode.Combine(running?.Id ?? -1, (int)Math.Round(s.x), (int)Math.Round(s.y),
                (int)Math.Round(s.width), (int)Math.Round(s.height)) | 1;
        }

        // Text that shows (not clipped away, not fully transparent) is recorded once per place.
        internal static void Record(Rect position, GUIContent content, GUIStyle style, GUIStyleState state)
        {
            string text = style.Shown(content);
            if (recording == null || string.IsNullOrWhiteSpace(text)) return;
            Rect s = Bounds(matrix, offset, position);
            if (!(s.xMin < clip.xMax && s.xMax > clip.xMin && s.yMin < clip.yMax && s.yMax > clip.yMin)) return;
            Color color = state.textColor * GUI.color;
            if (!GUI.enabled) color.a *= 0.5f;
            if (color.a <= 0f || recording.Any(t => t.Text == text && t.ScreenRect == s)) return;
            recording.Add((text, s, color));
        }
    }
}
