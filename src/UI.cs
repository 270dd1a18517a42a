/*
 * Builds the dark theme once and hands it to every drawing pass. Build turns a few colours into
 * 1×1 textures and GUIStyles kept in static fields, which stay null until it has run, so it must
 * be called before any OnGUI code reads them. WinTex paints a bordered background for a given
 * window size and caches it, so a window that asks on every pass gets the same texture back. Line
 * reserves a one-pixel row in the current layout and fills it with the hairline texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PEAKKILL
{
    // 深色主题：窗口、规则弹窗与屏幕覆盖层共用的颜色、贴图与样式。
    public static class UI
    {
        /// <summary>
        /// Status colours: Accent also backs AccentTex, which BtnPrimary and TabOn share, Warn
        /// colours the Cd text and Danger fills BtnDanger.
        /// </summary>
        public static readonly Color Accent = new Color(0.33f, 0.62f, 1f);
        public static readonly Color Ok = new Color(0.36f, 0.80f, 0.45f);
        public static readonly Color Warn = new Color(1f, 0.72f, 0.26f);
        public static readonly Color Danger = new Color(0.94f, 0.33f, 0.31f);
        /// <summary>
        /// Text colours from brightest to dimmest.
        /// </summary>
        public static readonly Color Text = new Color(0.93f, 0.94f, 0.96f);
        public static readonly Color Text2 = new Color(0.70f, 0.72f, 0.76f);
        public static readonly Color Text3 = new Color(0.47f, 0.49f, 0.53f);
        /// <summary>
        /// Only WinTex paints with these two; Hair is 10% white and also fills HairTex.
        /// </summary>
        private static readonly Color WinBg = new Color(0.09f, 0.10f, 0.12f, 0.97f);
        private static readonly Color Hair = new Color(1f, 1f, 1f, 0.10f);

        public static Texture2D WhiteTex, TrackTex, AccentTex, PlateTex, TagPlateTex, HairTex;
        public static GUIStyle Title, Sub, Author, EscBig, Banner, Cd, Tag, TagCell, Card, SectionTitle,
            Label, Small, Value, Status, Name, Notice, Btn, BtnPrimary, BtnDanger, TabOn, TabOff;
        /// <summary>
        /// One bordered background per window size, since the window and the notice ask every pass.
        /// </summary>
        private static readonly Dictionary<long, Texture2D> _winTex = new Dictionary<long, Texture2D>();

        /// <summary>
        /// Each call makes new textures and styles and overwrites the fields, so code that kept an
        /// earlier style keeps the earlier objects.
        /// </summary>
        public static void Build()
        {
            WhiteTex = Solid(Color.white);
            TrackTex = Solid(new Color(1f, 1f, 1f, 0.12f));
            AccentTex = Solid(Accent);
            PlateTex = Solid(new Color(0f, 0f, 0f, 0.62f));
            TagPlateTex = Solid(new Color(0.55f, 0.08f, 0.08f, 0.80f));
            HairTex = Solid(Hair);
            Texture2D cardTex = Solid(new Color(1f, 1f, 1f, 0.04f));
            Texture2D btnTex = Solid(new Color(1f, 1f, 1f, 0.08f));

            // The arguments are size, colour, anchor, bold and wrap; only Status and Notice wrap.
            Title = Style(18, Text, TextAnchor.MiddleLeft, true, false);
            Sub = Style(11, Text3, TextAnchor.MiddleLeft, false, false);
            Author = Style(11, Text3, TextAnchor.MiddleCenter, false, false);
            EscBig = Style(24, Color.white, TextAnchor.MiddleCenter, true, false);
            Banner = Style(30, Color.white, TextAnchor.MiddleCenter, true, false);
            Cd = Style(20, Warn, TextAnchor.MiddleCenter, true, false);
            Tag = Style(14, Color.white, TextAnchor.MiddleCenter, true, false);
            TagCell = Style(12, Color.white, TextAnchor.MiddleCenter, true, false);
            Card = Style(12, Text, TextAnchor.MiddleLeft, false, false);
            Card.normal.background = cardTex;
            Card.padding = new RectOffset(12, 12, 10, 10);
            SectionTitle = Style(14, Text, TextAnchor.MiddleLeft, true, false);
            Label = Style(13, Text, TextAnchor.MiddleLeft, false, false);
            Small = Style(11, Text2, TextAnchor.MiddleLeft, false, false);
            Value = Style(13, Text, TextAnchor.MiddleCenter, true, false);
            Status = Style(15, Text, TextAnchor.MiddleLeft, true, true);
            Name = Style(14, Color.white, TextAnchor.MiddleLeft, true, false);
            Notice = Style(13, Text2, TextAnchor.MiddleLeft, false, true);
            Btn = Button(btnTex, Text);
            BtnPrimary = Button(AccentTex, Color.white);
            BtnDanger = Button(Solid(Danger), Color.white);
            // The selected tab and a switched-on toggle share the accent look.
            TabOn = Button(AccentTex, Color.white);
            TabOff = Button(btnTex, Text2);
        }

        public static Texture2D WinTex(int w, int h)
        {
            // Width fills the high 32 bits and height the low 32; the uint cast keeps a negative
            // height from sign-extending over the width. For 420×300 the key is 420·2^32 + 300.
            long key = ((long)w << 32) | (uint)h;
            Texture2D tex;
            if (_winTex.TryGetValue(key, out tex)) return tex;
            tex = new Texture2D(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    tex.SetPixel(x, y, (x == 0 || y == 0 || x == w - 1 || y == h - 1) ? Hair : WinBg);
            // Apply uploads the SetPixel changes; without it the texture would not show them.
            tex.Apply();
            // Entries are never removed, so each distinct size keeps its texture for the rest of
            // the run.
            _winTex[key] = tex;
            return tex;
        }

        /// <summary>
        /// A 1 px hairline across the current layout width.
        /// </summary>
        public static void Line()
        {
            Rect r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            GUI.DrawTexture(r, HairTex);
        }

        private static Texture2D Solid(Color c)
        {
            // A 1×1 texture is stretched over the whole rect it is drawn into, so one pixel is
            // enough for a flat fill.
            Texture2D tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        private static GUIStyle Style(int size, Color color, TextAnchor anchor, bool bold, bool wrap)
        {
            // This starts from an empty GUIStyle rather than a skin, so every field not set below
            // keeps the GUIStyle default.
            GUIStyle s = new GUIStyle();
            s.fontSize = size;
            s.normal.textColor = color;
            s.alignment = anchor;
            s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            s.wordWrap = wrap;
            return s;
        }

        private static GUIStyle Button(Texture2D bg, Color color)
        {
            GUIStyle s = Style(13, color, TextAnchor.MiddleCenter, false, false);
            // All buttons are size 13, centred and not bold, with 8 px padding left and right and
            // 4 px top and bottom.
            s.normal.background = bg;
            s.padding = new RectOffset(8, 8, 4, 4);
            return s;
        }
    }
}
