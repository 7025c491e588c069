// Stand-in for UnityEngine's IMGUI (GUI, GUILayout, GUILayoutUtility, Event): each pass records its controls, a plain flow layout places them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    public sealed class ExitGUIException : Exception { }

    // One control drawn in a pass: its kind ("Label", "Box", "Button"), text, rect and whether GUI.enabled was on.
    public sealed class ImguiRecord
    {
        public readonly string Kind, Text;
        public readonly Rect Rect;
        public readonly bool Enabled;
        internal ImguiRecord(string kind, string text, Rect rect, bool enabled) { Kind = kind; Text = text; Rect = rect; Enabled = enabled; }
        public override string ToString() => Kind + " \"" + Text + "\"";
    }

    // Test and example hooks: what the last frame showed, where the mouse is, and clicks to deliver.
    public static class Imgui
    {
        public static IReadOnlyList<ImguiRecord> LastFrame { get; private set; } = Array.Empty<ImguiRecord>();
        // Handed to Event.current.mousePosition in every pass, in the same units as the recorded rects.
        public static Vector2 Mouse;
        private static readonly List<(string text, int nth)> clicks = new();
        private static readonly Dictionary<string, int> drawn = new();
        private static List<ImguiRecord> pass;
        private static bool repaint;

        // The next Repaint pass that draws the nth (from 0) button with this text returns true for it, once.
        public static void Click(string text, int nth = 0) => clicks.Add((text, nth));

        internal static void Start(bool isRepaint) { pass = new List<ImguiRecord>(); drawn.Clear(); repaint = isRepaint; }

        internal static void Finish()
        {
            if (repaint) LastFrame = pass;
            pass = null;
        }

        internal static void Record(string kind, string text, Rect rect) => pass?.Add(new ImguiRecord(kind, text ?? "", rect, GUI.enabled));

        internal static bool Button(string text, Rect rect)
        {
            Record("Button", text, rect);
            if (!repaint) return false;
            text ??= "";
            drawn.TryGetValue(text, out var n);
            drawn[text] = n + 1;
            var index = clicks.FindIndex(c => c.text == text && c.nth == n);
            if (index < 0) return false;
            clicks.RemoveAt(index);
            return GUI.enabled;
        }
    }

    // Called by the engine driver around the OnGUI calls of each pass.
    internal static class ImguiPass
    {
        internal static void Begin(EventType type)
        {
            Event.current = new Event { type = type, mousePosition = Imgui.Mouse };
            GUI.skin = null;
            GUI.enabled = true;
            GUI.color = Color.white;
            GUILayoutUtility.Reset();
            Imgui.Start(type == EventType.Repaint);
        }

        internal static void End() => Imgui.Finish();
    }

    public class GUI
    {
        private static GUISkin current, standard;
        public static GUISkin skin { get => current ?? (standard ??= new GUISkin()); set => current = value; }
        /// <summary>
        /// A plain property that starts as an all-zero matrix and moves no rect; Unity's starts as
        /// identity and transforms everything the GUI draws.
        /// </summary>
        public static Matrix4x4 matrix { get; set; }
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        /// <summary>
        /// Box and Label only record the control: style and GUI.color are ignored and nothing is
        /// drawn, where Unity draws them in Repaint passes.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Imgui.Record("Box", content.text, position);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Imgui.Record("Label", content.text, position);
        /// <summary>
        /// Returns true only in a Repaint pass, for a click queued with Imgui.Click; Unity's button
        /// returns true when a mouse press and release land on it, outside Repaint.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Imgui.Button(content.text, position);
        /// <summary>
        /// Draws nothing; Unity draws the texture in Repaint passes.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    public sealed class GUILayoutOption
    {
        internal readonly char kind;   // W width, H height, w expand width, h expand height
        internal readonly float value;
        internal GUILayoutOption(char kind, float value) { this.kind = kind; this.value = value; }
    }

    public class GUILayout
    {
        private static readonly GUIContent content = new();

        public static GUILayoutOption Width(float width) => new('W', width);
        public static GUILayoutOption Height(float height) => new('H', height);
        public static GUILayoutOption ExpandWidth(bool expand) => new('w', expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new('h', expand ? 1f : 0f);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            Imgui.Record("Label", text, GUILayoutUtility.Control(Content(text), style, options));
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            Imgui.Button(text, GUILayoutUtility.Control(Content(text), style, options));

        public static void Space(float pixels) => GUILayoutUtility.Space(pixels);
        /// <summary>
        /// Takes no room here; Unity gives it the group's spare space.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.Open(true, options, null);
        /// <summary>
        /// The style is ignored, so its padding and margin take no room, unlike Unity.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Open(true, options, null);
        public static void EndHorizontal() => GUILayoutUtility.Close(true);
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.Open(false, options, null);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Open(false, options, null);
        public static void EndVertical() => GUILayoutUtility.Close(true);
        // An area and a scroll view lay out from their own top left, as Unity's groups do.
        public static void BeginArea(Rect screenRect) => GUILayoutUtility.Open(false, Array.Empty<GUILayoutOption>(), screenRect.width);
        public static void EndArea() => GUILayoutUtility.Close(false);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            GUILayoutUtility.Open(false, options, GUILayoutUtility.Find(options, 'W') ?? GUILayoutUtility.Room);
            // The position comes back unchanged, and nothing is clipped or scrolled; Unity's
            // scroll view moves with its scrollbars and clips its content.
            return scrollPosition;
        }

        public static void EndScrollView() => GUILayoutUtility.Close(true);

        private static GUIContent Content(string text)
        {
            content.text = text;
            return content;
        }
    }

    // A flow layout: each group stacks its controls across (horizontal) or down (vertical).
    public class GUILayoutUtility
    {
        private sealed class Group
        {
            internal float X, Y, Width, Used, Across, Down;
            internal bool Horizontal, Own;
            internal GUILayoutOption[] Options;
        }

        private static readonly Stack<Group> groups = new();
        private static Rect last;

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            Place(Find(options, 'W') ?? (Find(options, 'w') > 0f ? Room : width), Find(options, 'H') ?? height);

        public static Rect GetLastRect() => last;

        internal static void Reset()
        {
            groups.Clear();
            groups.Push(new Group { Width = Screen.width, Options = Array.Empty<GUILayoutOption>() });
            last = default;
        }

        internal static float? Find(GUILayoutOption[] options, char kind)
        {
            foreach (var option in options) if (option.kind == kind) return option.value;
            return null;
        }

        // The width left in the current group.
        internal static float Room => groups.Peek().Horizontal ? groups.Peek().Width - groups.Peek().Used : groups.Peek().Width;

        internal static Rect Control(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var width = Find(options, 'W') ?? (Find(options, 'w') > 0f ? Room : style.fixedWidth > 0f ? style.fixedWidth : style.CalcSize(content).x);
            return Place(width, Find(options, 'H') ?? (style.fixedHeight > 0f ? style.fixedHeight : style.CalcHeight(content, width)));
        }

        internal static void Space(float pixels)
        {
            var group = groups.Peek();
            group.Used += pixels;
            if (group.Horizontal) group.Across = Math.Max(group.Across, group.Used);
            else group.Down = Math.Max(group.Down, group.Used);
        }

        /// <summary>
        /// Places each control as soon as it is called, in every pass; Unity sizes groups in the
        /// Layout pass, hands out rects in later passes and adds margins, which this leaves out.
        /// </summary>
        internal static Rect Place(float width, float height)
        {
            var group = groups.Peek();
            var rect = group.Horizontal ? new Rect(group.X + group.Used, group.Y, width, height) : new Rect(group.X, group.Y + group.Used, width, height);
            Space(group.Horizontal ? width : height);
            if (group.Horizontal) group.Down = Math.Max(group.Down, height);
            else group.Across = Math.Max(group.Across, width);
            return last = rect;
        }

        // ownWidth set: an area or scroll view, laid out from (0, 0) with that width.
        internal static void Open(bool horizontal, GUILayoutOption[] options, float? ownWidth)
        {
            var parent = groups.Peek();
            var own = ownWidth != null;
            groups.Push(new Group
            {
                X = own ? 0f : parent.Horizontal ? parent.X + parent.Used : parent.X,
                Y = own ? 0f : parent.Horizontal ? parent.Y : parent.Y + parent.Used,
                Width = ownWidth ?? Find(options, 'W') ?? Room,
                Horizontal = horizontal,
                Own = own,
                Options = options,
            });
        }

        internal static void Close(bool place)
        {
            if (groups.Count == 1) return;
            var group = groups.Pop();
            if (!place) return;
            var width = Find(group.Options, 'W') ?? (group.Own || Find(group.Options, 'w') > 0f ? group.Width : group.Across);
            Place(width, Find(group.Options, 'H') ?? group.Down);
        }
    }

    public class GUIUtility
    {
        /// <summary>
        /// A string kept in memory; Unity's reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
