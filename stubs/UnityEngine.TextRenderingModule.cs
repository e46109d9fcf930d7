// Stand-in for Unity's UnityEngine.TextRenderingModule (Font, FontStyle, TextAnchor), written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    // Holds a name and a size; characters are "requested" by remembering them.
    public partial class Font : Object {
        public Font() { }
        public Font(string name) { this.name = name; }
        public static event Action<Font> textureRebuilt;
        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; set; }
        public bool dynamic { get; set; } = true;
        public int lineHeight => Mathf.RoundToInt((fontSize > 0 ? fontSize : 16) * 1.2f);
        public int ascent => fontSize > 0 ? fontSize : 16;
        public Material material { get; set; }
        internal readonly HashSet<char> requested = new HashSet<char>();
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontNames = new[] { fontname }, fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "") { fontNames = fontnames ?? new string[0], fontSize = size };
        /// <summary>
        /// A fixed list in this stub, unlike Unity, which asks the operating system for its
        /// installed fonts.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new[] { "Arial", "Consolas", "Courier New", "Lucida Console" };
        public static string[] GetPathsToOSFonts() => new string[0];
        /// <summary>
        /// Any non-control character counts as present in this stub, whereas Unity checks the
        /// font's actual glyphs.
        /// </summary>
        public bool HasCharacter(char c) => !char.IsControl(c);
        public void RequestCharactersInTexture(string characters) => RequestCharactersInTexture(characters, 0, FontStyle.Normal);
        public void RequestCharactersInTexture(string characters, int size) => RequestCharactersInTexture(characters, size, FontStyle.Normal);
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) {
            bool added = false;
            foreach (char c in characters ?? "") added |= requested.Add(c);
            if (added) textureRebuilt?.Invoke(this);
        }
    }
}
