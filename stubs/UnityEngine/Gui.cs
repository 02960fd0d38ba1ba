/*
 * Stand-in for Unity's immediate-mode GUI (part of the Unity engine stand-in): nothing is
 * rendered. Each frame runs a Layout pass, a MouseDown pass when the example has a press or a drag
 * waiting, and a Repaint pass, whose controls are recorded in GUI.Drawn. A waiting press makes the
 * control with that text return true (a toggle its flipped value) in the MouseDown pass; a waiting
 * drag moves the window whose contents call GUI.DragWindow. The layout only stacks rows, to give
 * the window a height.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown,
        Repaint,
        Layout
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter
    }

    public class Event
    {
        internal Event(EventType type)
        {
            this.type = type;
        }

        public EventType type;

        public static Event current { get; internal set; } = new Event(EventType.Layout);
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyle
    {
        internal const float CharWidth = 7f;
        internal const float LineHeight = 16f;

        public bool richText;
        public bool wordWrap;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(6, 6, 4, 4);

        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies only these fields, unlike Unity's copy constructor, which copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        // One line of the text a line, each character CharWidth wide; rich text tags take no room.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content.text ?? "";
            string[] lines = (richText ? Regex.Replace(text, "<[^>]*>", "") : text).Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }
            return new Vector2(longest * CharWidth + padding.left + padding.right,
                lines.Length * LineHeight + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle window = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal float width = -1f;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; } = new GUISkin();

        // Stand-in only: what the last Repaint pass drew, one line a control.
        public static readonly List<string> Drawn = new List<string>();

        // Stand-in only: the text of the control to press, and the drag to make, in the next frame;
        // each goes back to null once a control took it.
        public static string PendingPress { get; set; }
        public static Vector2? PendingDrag { get; set; }

        /// <summary>
        /// The position and style are ignored. The result comes only from a waiting press whose
        /// text matches, where Unity tests the mouse against the rect.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Pressed("button", text);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Record("box " + Quote(content.text) + " rect=" + position);
        }

        /// <summary>
        /// Draws nothing, whereas Unity draws the texture into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image)
        {
        }

        public static void DragWindow()
        {
            if (Event.current.type == EventType.MouseDown && PendingDrag.HasValue && GUILayout.Move(PendingDrag.Value))
            {
                PendingDrag = null;
            }
        }

        internal static IEnumerable<EventType> Passes()
        {
            yield return EventType.Layout;
            if (PendingPress != null || PendingDrag.HasValue)
            {
                yield return EventType.MouseDown;
            }
            Drawn.Clear();
            yield return EventType.Repaint;
        }

        internal static bool Pressed(string kind, string text, string state = "")
        {
            text = text.Trim();
            Record(kind + " " + Quote(text) + state);
            if (Event.current.type != EventType.MouseDown || PendingPress != text)
            {
                return false;
            }
            PendingPress = null;
            return true;
        }

        internal static void Record(string line)
        {
            if (Event.current.type == EventType.Repaint)
            {
                Drawn.Add(line);
            }
        }

        internal static string Quote(string text)
        {
            return "\"" + text.Replace("\n", "\\n") + "\"";
        }
    }

    public static class GUILayout
    {
        private const float TitleHeight = 22f;
        private const float Margin = 8f;

        private static Rect window;
        private static bool inWindow;
        private static float cursor;
        private static bool inRow;
        private static float rowHeight;

        public static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            foreach (GUILayoutOption option in options)
            {
                if (option.width >= 0f)
                {
                    clientRect.width = option.width;
                }
            }
            int line = GUI.Drawn.Count;
            window = clientRect;
            cursor = TitleHeight;
            inWindow = true;
            func(id);
            inWindow = false;
            window.height = Mathf.Max(window.height, cursor + Margin);
            if (Event.current.type == EventType.Repaint)
            {
                GUI.Drawn.Insert(line, "window " + GUI.Quote(text) + " rect=" + window);
            }
            return window;
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption { width = width };
        }

        /// <summary>
        /// The argument is ignored and the option sets no width, unlike Unity, where it controls
        /// horizontal expansion.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption();
        }

        public static void Label(string text)
        {
            Label(text, GUI.skin.label);
        }

        // A wrapped label takes one more line for each full window width of text.
        public static void Label(string text, GUIStyle style)
        {
            GUI.Record("label " + GUI.Quote(text));
            Vector2 size = style.CalcSize(new GUIContent(text));
            float extraLines = style.wordWrap && inWindow ? (float)Math.Floor(size.x / (window.width - 2f * Margin)) : 0f;
            Advance(size.y + extraLines * GUIStyle.LineHeight);
        }

        public static bool Toggle(bool value, string text)
        {
            Advance(GUI.skin.label.CalcSize(new GUIContent(text)).y);
            return GUI.Pressed("toggle", text, value ? " on" : " off") ? !value : value;
        }

        public static bool Button(string text)
        {
            Advance(GUI.skin.button.CalcSize(new GUIContent(text)).y);
            return GUI.Pressed("button", text);
        }

        public static void Space(float pixels)
        {
            Advance(pixels);
        }

        /// <summary>
        /// Empty here, unlike Unity, which opens a vertical layout group. Rows still stack through
        /// the cursor.
        /// </summary>
        public static void BeginVertical()
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal()
        {
            inRow = true;
            rowHeight = 0f;
        }

        public static void EndHorizontal()
        {
            inRow = false;
            Advance(rowHeight);
        }

        internal static Rect Next(float height)
        {
            Rect next = new Rect(Margin, cursor, window.width - 2f * Margin, height);
            Advance(height);
            return next;
        }

        internal static bool Move(Vector2 by)
        {
            if (!inWindow)
            {
                return false;
            }
            window.x += by.x;
            window.y += by.y;
            return true;
        }

        private static void Advance(float height)
        {
            if (inRow)
            {
                rowHeight = Mathf.Max(rowHeight, height);
                return;
            }
            cursor += height;
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The width and options are ignored: the rect always spans the window less the margins at
        /// the cursor, whereas Unity reserves a rect of the asked size.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return GUILayout.Next(height);
        }
    }
}
