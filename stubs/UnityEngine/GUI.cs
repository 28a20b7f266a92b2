// Stand-in for the Unity engine's immediate-mode GUI. Each OnGUI pass records what it drew
// (window titles, control texts, images and their sizes) in StandIn.ImmediateGui, which the host
// prints as the screen; a control whose text the host clicks answers as a click would.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle window = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color backgroundColor { get; set; } = Color.white;

        public static bool Button(Rect position, string text) { return ImmediateGui.Control("[" + text + "]", text); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, text); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            ImmediateGui.Draw("<image " + (image == null ? "none" : image.name + " " + image.width + "x" + image.height)
                              + " drawn " + Mathf.RoundToInt(position.width) + "x" + Mathf.RoundToInt(position.height) + ">");
        }
        /// <summary>
        /// Does nothing here, so a window never moves, while Unity lets the player drag it by its
        /// title.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Returns screenRect as given, while Unity returns the rect that the layout sized; the
        /// window function still sees the mouse relative to the window's corner, as in the engine,
        /// and the mouse is put back afterwards even when the function throws.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            ImmediateGui.Draw("== " + text + " ==");
            ImmediateGui.depth++;
            var e = Event.current;
            var mouse = e.mousePosition;
            e.mousePosition = new Vector2(mouse.x - screenRect.x, mouse.y - screenRect.y);
            try { func(id); }
            finally { e.mousePosition = mouse; ImmediateGui.depth--; }
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) { ImmediateGui.Draw(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { ImmediateGui.Draw(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return ImmediateGui.Control("[" + text + "]", text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(text, options); }
        /// <summary>Answers the value it was given, flipped when the host clicks it.</summary>
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return ImmediateGui.Control((value ? "(x) " : "( ) ") + text, text) ? !value : value;
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, text, GUI.skin.toggle, options); }

        /// <summary>
        /// Returns the position it got, so the wheel and scroll bars never move it here and the
        /// view clips nothing, while Unity updates the position from the player's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static GUILayoutOption Width(float w) { return new GUILayoutOption("width", w); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption("height", h); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("expandWidth", expand ? 1 : 0); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("expandHeight", expand ? 1 : 0); }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Always at 0,0 with the size asked for, while Unity reserves that space in the current
        /// layout and returns where it lies.
        /// </summary>
        public static Rect GetRect(float width, float height) { return new Rect(0, 0, width, height); }
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>What the last OnGUI pass drew, and the clicks and scrolls that the host sends to the next.</summary>
    public static class ImmediateGui
    {
        internal static int depth;
        private static List<string> pass = new List<string>();
        private static string pendingClick;
        private static bool clicked;
        private static int skip;
        private static Vector2? pendingScroll;
        private static Vector2 scrollAt;

        /// <summary>The lines that the last pass drew, indented inside windows.</summary>
        public static IReadOnlyList<string> Screen { get; private set; } = new List<string>();

        /// <summary>Clicks the index-th control (0 first) whose text starts with textStart, in the next pass.</summary>
        public static void Click(string textStart, int index = 0) { pendingClick = textStart; skip = index; clicked = false; }
        public static void Scroll(float deltaY, float x = 960, float y = 540)
        {
            pendingScroll = new Vector2(0, deltaY);
            scrollAt = new Vector2(x, y);
        }

        internal static void Reset()
        {
            pass = new List<string>();
            Screen = new List<string>();
            pendingClick = null;
            pendingScroll = null;
            GUI.skin = new GUISkin();
        }

        internal static void Draw(string line) { pass.Add(new string(' ', depth * 2) + line); }

        internal static bool Control(string shown, string text)
        {
            Draw(shown);
            if (pendingClick == null || clicked || !text.StartsWith(pendingClick, StringComparison.Ordinal) || skip-- > 0) return false;
            clicked = true;
            return true;
        }

        internal static void BeginPass()
        {
            pass = new List<string>();
            depth = 0;
            Event.current = pendingScroll.HasValue
                ? new Event { type = EventType.ScrollWheel, delta = pendingScroll.Value, mousePosition = scrollAt }
                : new Event { mousePosition = scrollAt };
        }

        internal static void EndPass()
        {
            Screen = pass;
            if (pendingClick != null && !clicked) Engine.Print("[HOST] no control on screen starts with \"" + pendingClick + "\"");
            pendingClick = null;
            pendingScroll = null;
        }
    }
}
