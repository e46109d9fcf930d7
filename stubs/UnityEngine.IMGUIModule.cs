// Stand-in for Unity's UnityEngine.IMGUIModule (GUI, GUILayout, GUIStyle, Event), written from the plug-in's calls; not Unity's code.
// Nothing is drawn: each pass records what was drawn (GUI.Drawn) with its screen rectangle, and
// queued clicks, drags, scrolls and keys reach the controls as Unity's event passes would.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine {
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum TextClipping { Overflow = 0, Clip = 1, Ellipsis = 2 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }
    public enum FocusType { Passive = 2, Keyboard = 1 }
    public enum KeyCode {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    public sealed partial class Event {
        // The pointer is kept in screen (GUI, top-left origin) pixels; mousePosition reads it
        // through the current GUI.matrix and groups, as Unity's does inside a scaled GUI. An event
        // without its own position (Repaint) follows the live pointer (Mouse.current).
        private Vector2? fixedScreen;
        internal Vector2 screenPosition { get => fixedScreen ?? GUI.Pointer; set => fixedScreen = value; }
        private EventType _type;
        public Event() { }
        /// <summary>
        /// The displayIndex argument is dropped and displayIndex stays 0 here, where Unity's
        /// constructor stores it.
        /// </summary>
        public Event(int displayIndex) { }
        public Event(Event other) {
            _type = other._type; rawType = other.rawType; fixedScreen = other.fixedScreen; delta = other.delta; button = other.button;
            clickCount = other.clickCount; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; pressure = other.pressure; commandName = other.commandName;
        }
        public EventType type { get => _type; set { _type = value; if (value != EventType.Used) rawType = value; } }
        public EventType rawType { get; private set; }
        public Vector2 mousePosition { get => GUIUtility.ScreenToGUIPoint(screenPosition); set => screenPosition = GUIUtility.GUIToScreenPoint(value); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public float pressure { get; set; }
        public string commandName { get; set; } = "";
        public int displayIndex { get; set; }
        public bool shift { get => (modifiers & EventModifiers.Shift) != 0; set => Flag(EventModifiers.Shift, value); }
        public bool control { get => (modifiers & EventModifiers.Control) != 0; set => Flag(EventModifiers.Control, value); }
        public bool alt { get => (modifiers & EventModifiers.Alt) != 0; set => Flag(EventModifiers.Alt, value); }
        public bool command { get => (modifiers & EventModifiers.Command) != 0; set => Flag(EventModifiers.Command, value); }
        public bool capsLock { get => (modifiers & EventModifiers.CapsLock) != 0; set => Flag(EventModifiers.CapsLock, value); }
        public bool numeric { get => (modifiers & EventModifiers.Numeric) != 0; set => Flag(EventModifiers.Numeric, value); }
        public bool functionKey => (modifiers & EventModifiers.FunctionKey) != 0;
        public bool isMouse => rawType is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag or EventType.ContextClick;
        public bool isKey => rawType is EventType.KeyDown or EventType.KeyUp;
        public bool isScrollWheel => rawType == EventType.ScrollWheel;
        private void Flag(EventModifiers m, bool on) => modifiers = on ? modifiers | m : modifiers & ~m;
        public void Use() => type = EventType.Used;
        /// <summary>
        /// controlID is ignored and the plain type always comes back, where Unity's can report
        /// Ignore, for instance for mouse events while some other control is hot; here every
        /// control sees every event.
        /// </summary>
        public EventType GetTypeForControl(int controlID) => type;
        /// <summary>
        /// Outside a pass this still gives a Repaint event, where Unity's Event.current is null
        /// outside OnGUI.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        /// <summary>
        /// Only a single character or a KeyCode name is understood here. Unity's also reads
        /// modifier prefixes such as ^ for Control, # for Shift, % for Command and &amp; for Alt.
        /// Here "^a" fails the name parse and gives keyCode None with no modifiers.
        /// </summary>
        public static Event KeyboardEvent(string key) {
            var e = new Event { type = EventType.KeyDown };
            if (!string.IsNullOrEmpty(key)) {
                if (key.Length == 1) { e.character = key[0]; e.keyCode = GUI.KeyCodeFor(key[0]); }
                else if (Enum.TryParse(key, true, out KeyCode code)) e.keyCode = code;
            }
            return e;
        }
        public override string ToString() => rawType == EventType.KeyDown || rawType == EventType.KeyUp
            ? $"Event:{type} {keyCode} '{character}'" : $"Event:{type} {screenPosition.x},{screenPosition.y} button {button}";
    }

    public partial class GUIContent {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { text = src?.text ?? ""; image = src?.image; tooltip = src?.tooltip ?? ""; }
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public static GUIContent none => new GUIContent("");
        internal static GUIContent Of(string text) => new GUIContent(text ?? "");
        public override string ToString() => text;
    }

    public partial class RectOffset {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    public partial class GUIStyleState {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background, scaledBackgrounds = (Texture2D[])scaledBackgrounds.Clone() };
    }

    public partial class GUIStyle {
        // Text is measured without a font: each character is taken as CharWidth of the font size
        // wide (a bit more when bold) and each line as LineFactor of it tall.
        internal const float CharWidth = 0.55f, LineFactor = 1.2f;
        internal const int DefaultFontSize = 13;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
        }
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public bool isHeightDependantOnWidth => wordWrap && fixedHeight == 0f;
        public float lineHeight => Mathf.Round(EffectiveSize * LineFactor);
        public static GUIStyle none => noneStyle ??= new GUIStyle { name = "none" };
        private static GUIStyle noneStyle;
        public static implicit operator GUIStyle(string str) => GUI.skin.FindStyle(str) ?? none;

        internal int EffectiveSize => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : DefaultFontSize;
        internal float GlyphWidth => EffectiveSize * CharWidth * (fontStyle is FontStyle.Bold or FontStyle.BoldAndItalic ? 1.08f : 1f);
        internal string Visible(string text) => richText ? GUI.StripTags(text ?? "") : text ?? "";
        private float TextWidth(string line) => Mathf.Ceil(line.Length * GlyphWidth);

        public Vector2 CalcSize(GUIContent content) {
            string[] lines = Visible(content?.text).Split('\n');
            float w = 0f;
            foreach (string line in lines) w = Math.Max(w, TextWidth(line));
            float h = string.IsNullOrEmpty(content?.text) ? (content?.image != null ? 0f : lineHeight) : lines.Length * lineHeight;
            if (content?.image != null && imagePosition != ImagePosition.TextOnly) {
                w += content.image.width; h = Math.Max(h, content.image.height);
            }
            return new Vector2(fixedWidth > 0f ? fixedWidth : w + padding.horizontal, fixedHeight > 0f ? fixedHeight : h + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width) {
            if (fixedHeight > 0f) return fixedHeight;
            return Lines(Visible(content?.text), width - padding.horizontal) * lineHeight + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) {
            maxWidth = CalcSize(content).x;
            float longestWord = 0f;
            foreach (string word in Visible(content?.text).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)) longestWord = Math.Max(longestWord, TextWidth(word));
            minWidth = fixedWidth > 0f ? fixedWidth : (wordWrap ? longestWord : maxWidth - padding.horizontal) + padding.horizontal;
        }

        public Vector2 CalcScreenSize(Vector2 contentSize) => new Vector2(fixedWidth > 0f ? fixedWidth : contentSize.x + padding.horizontal, fixedHeight > 0f ? fixedHeight : contentSize.y + padding.vertical);

        // Greedy word wrap at the estimated glyph width; without wordWrap each '\n' line counts once.
        internal int Lines(string text, float width) {
            if (string.IsNullOrEmpty(text)) return 1;
            int count = 0;
            int perLine = Math.Max(1, (int)Math.Floor(Math.Max(width, 0f) / GlyphWidth));
            foreach (string line in text.Split('\n')) {
                if (!wordWrap || line.Length <= perLine) { count++; continue; }
                int used = 0;
                int lines = 1;
                foreach (string word in line.Split(' ')) {
                    int len = word.Length;
                    int need = used == 0 ? len : used + 1 + len;
                    if (need <= perLine) { used = need; continue; }
                    if (used > 0) lines++;
                    while (len > perLine) { len -= perLine; lines++; }
                    used = len;
                }
                count += lines;
            }
            return count;
        }

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record(position, "", "style", this, null);
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record(position, content?.text, "style", this, content?.image);
        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record(position, text, "style", this, null);
        public void Draw(Rect position, GUIContent content, int controlID, bool on = false) => GUI.Record(position, content?.text, "style", this, content?.image);
        public override string ToString() => $"GUIStyle '{name}'";
    }

    public partial class GUISkin : ScriptableObject {
        public GUISkin() { name = "Stand-in skin"; Build(); }
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalSlider { get; set; }
        public GUIStyle verticalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        private void Build() {
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            GUIStyle Make(string n, TextAnchor a, RectOffset pad, RectOffset margin, bool wrap = false) {
                var s = new GUIStyle { name = n, alignment = a, padding = pad, margin = margin, wordWrap = wrap };
                s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
                s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = text;
                return s;
            }
            label = Make("label", TextAnchor.UpperLeft, new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2), true);
            box = Make("box", TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4), true);
            button = Make("button", TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 3, 3));
            toggle = Make("toggle", TextAnchor.UpperLeft, new RectOffset(15, 0, 3, 0), new RectOffset(4, 4, 2, 2));
            textField = Make("textfield", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2));
            textArea = Make("textarea", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2), true);
            window = Make("window", TextAnchor.UpperCenter, new RectOffset(8, 8, 20, 8), new RectOffset(0, 0, 0, 0), true);
            horizontalSlider = Make("horizontalslider", TextAnchor.UpperLeft, new RectOffset(-1, -1, 0, 0), new RectOffset(4, 4, 4, 4));
            horizontalSlider.fixedHeight = 12f;
            horizontalSliderThumb = Make("horizontalsliderthumb", TextAnchor.UpperLeft, new RectOffset(7, 7, 0, 0), new RectOffset());
            horizontalSliderThumb.fixedHeight = 12f;
            verticalSlider = Make("verticalslider", TextAnchor.UpperLeft, new RectOffset(0, 0, -1, -1), new RectOffset(4, 4, 4, 4));
            verticalSlider.fixedWidth = 12f; verticalSlider.stretchWidth = false; verticalSlider.stretchHeight = true;
            verticalSliderThumb = Make("verticalsliderthumb", TextAnchor.UpperLeft, new RectOffset(0, 0, 7, 7), new RectOffset());
            verticalSliderThumb.fixedWidth = 12f;
            horizontalScrollbar = Make("horizontalscrollbar", TextAnchor.UpperLeft, new RectOffset(), new RectOffset(4, 4, 1, 4));
            verticalScrollbar = Make("verticalscrollbar", TextAnchor.UpperLeft, new RectOffset(), new RectOffset(1, 4, 4, 4));
            scrollView = Make("scrollview", TextAnchor.UpperLeft, new RectOffset(), new RectOffset());
        }
        private IEnumerable<GUIStyle> All() {
            yield return box; yield return label; yield return textField; yield return textArea; yield return button; yield return toggle; yield return window;
            yield return horizontalSlider; yield return horizontalSliderThumb; yield return verticalSlider; yield return verticalSliderThumb;
            yield return horizontalScrollbar; yield return verticalScrollbar; yield return scrollView;
            foreach (var s in customStyles ?? new GUIStyle[0]) yield return s;
        }
        public GUIStyle FindStyle(string styleName) {
            foreach (var s in All()) if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
        /// <summary>
        /// A name with no match gives GUIStyle.none here, with no message, where Unity logs a
        /// warning and returns the skin's error style. The implicit string conversion to GUIStyle
        /// falls back to GUIStyle.none in the same way.
        /// </summary>
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
    }

    public partial class ExitGUIException : Exception { }

    public static partial class GUIUtility {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// A plain string in memory that never reaches or reads the system clipboard, unlike
        /// Unity's.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// Always false here, because ModalWindow below runs as an ordinary Window and nothing is
        /// ever modal.
        /// </summary>
        public static bool hasModalWindow => false;
        /// <summary>
        /// The hint, focus type and rect are ignored in all four overloads. Ids only count up from
        /// the per-pass counter that the GUI controls also draw from, so an id depends on call
        /// order alone, where Unity's uses the hint and focus type in choosing it.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++GUI.nextControlId;
        public static int GetControlID(int hint, FocusType focus) => ++GUI.nextControlId;
        public static int GetControlID(FocusType focus, Rect position) => ++GUI.nextControlId;
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++GUI.nextControlId;
        public static void ExitGUI() => throw new ExitGUIException();

        // The pivot is given in GUI space (group offsets apply), the turn is laid over the
        // current matrix from the screen side, as Unity's does.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) {
            Vector2 p = GUI.Unclip(pivotPoint);
            float rad = angle * (float)(Math.PI / 180.0), c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            var turn = GUI.Affine(c, -s, s, c, p.x - c * p.x + s * p.y, p.y - s * p.x - c * p.y);
            GUI.matrix = GUI.Mul(turn, GUI.matrix);
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) {
            Vector2 p = GUI.Unclip(pivotPoint);
            var zoom = GUI.Affine(scale.x, 0f, 0f, scale.y, p.x - scale.x * p.x, p.y - scale.y * p.y);
            GUI.matrix = GUI.Mul(zoom, GUI.matrix);
        }
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.Apply(GUI.matrix, GUI.Unclip(guiPoint));
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUI.Clip(GUI.Apply(GUI.Inverse(GUI.matrix), screenPoint));
        public static Rect GUIToScreenRect(Rect guiRect) => GUI.ToScreen(guiRect);
        public static Rect ScreenToGUIRect(Rect screenRect) {
            Vector2 a = ScreenToGUIPoint(new Vector2(screenRect.x, screenRect.y)), b = ScreenToGUIPoint(new Vector2(screenRect.x + screenRect.width, screenRect.y + screenRect.height));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }
    }

    public static partial class GUI {
        // One drawn element of the last pass: rect is on screen (matrix and groups applied),
        // local is what the caller passed.
        public partial struct Drawing {
            public Rect rect;
            public string text;
            public string kind;
            public Rect local;
            public Color color;
            public GUIStyle style;
            public Texture image;
            public int depth;
            public bool enabled;
            public string plain => StripTags(text ?? "");
            public Vector2 center => new Vector2(rect.x + rect.width * 0.5f, rect.y + rect.height * 0.5f);
            public bool Contains(Vector2 screenPoint) => screenPoint.x >= rect.x && screenPoint.x < rect.x + rect.width && screenPoint.y >= rect.y && screenPoint.y < rect.y + rect.height;
            public void Deconstruct(out Rect rect, out string text, out string kind) { rect = this.rect; text = this.text; kind = this.kind; }
            public override string ToString() => $"{kind} '{text}' at ({rect.x:0.#}, {rect.y:0.#}, {rect.width:0.#}, {rect.height:0.#})";
        }

        public static readonly List<Drawing> Drawn = new List<Drawing>();
        // Events waiting for the next frame's GUI passes (see UnityEngine.StandIn.ImGui).
        public static readonly List<Event> Pending = new List<Event>();

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        /// <summary>
        /// No control ever fills this in here, so it keeps whatever was last assigned, where Unity
        /// sets it from the tooltip of the GUIContent under the mouse.
        /// </summary>
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Identity;
        public static GUISkin skin { get => _skin ??= new GUISkin(); set => _skin = value; }
        private static GUISkin _skin;

        internal static int nextControlId;
        internal static readonly List<Vector2> groups = new List<Vector2>();
        private static string nextControlName;
        private static string focusRequest;
        private static readonly Dictionary<string, int> namedControls = new Dictionary<string, int>();
        private static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();

        // ---- test and loop side: queue input for the next frame's passes ----
        // Points are screen pixels in GUI orientation (top-left origin), the same space as Drawn.
        public static void ClickAt(Vector2 screenPoint, int button = 0) { PressAt(screenPoint, button); ReleaseAt(screenPoint, button); }
        public static void PressAt(Vector2 screenPoint, int button = 0) => Queue(EventType.MouseDown, screenPoint, button, 1);
        public static void ReleaseAt(Vector2 screenPoint, int button = 0) => Queue(EventType.MouseUp, screenPoint, button, 0);
        public static void DragTo(Vector2 screenPoint, int button = 0) => Queue(EventType.MouseDrag, screenPoint, button, 0);
        public static void ScrollAt(Vector2 screenPoint, float deltaY) { var e = Queue(EventType.ScrollWheel, screenPoint, 0, 0); e.delta = new Vector2(0f, deltaY); }
        public static void MoveMouseTo(Vector2 screenPoint) => SetPointer(screenPoint);
        public static bool ClickOn(string text, string kind = null) {
            var hit = Find(text, kind);
            if (hit == null) return false;
            ClickAt(hit.Value.center);
            return true;
        }
        public static Drawing? Find(string text, string kind = null) {
            for (int i = Drawn.Count - 1; i >= 0; i--) {
                var d = Drawn[i];
                if ((kind == null || d.kind == kind) && d.plain.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return d;
            }
            return null;
        }
        public static void KeyDown(KeyCode key, char character = '\0', EventModifiers modifiers = EventModifiers.None) {
            var e = new Event { type = EventType.KeyDown, keyCode = key, character = character, modifiers = modifiers };
            Pending.Add(e);
        }
        public static void TypeText(string text) { foreach (char c in text ?? "") KeyDown(KeyCodeFor(c), c); }
        // The pointer in GUI screen space follows Mouse.current (whose y is from the bottom).
        public static Vector2 Pointer {
            get {
                var mouse = UnityEngine.InputSystem.Mouse.current;
                if (mouse == null) return pointer;
                Vector2 p = mouse.position.ReadValue();
                return new Vector2(p.x, Screen.height - p.y);
            }
        }
        private static Vector2 pointer;
        private static void SetPointer(Vector2 screenPoint) {
            pointer = screenPoint;
            UnityEngine.InputSystem.Mouse.current?.position.Set(new Vector2(screenPoint.x, Screen.height - screenPoint.y));
        }
        private static Event Queue(EventType type, Vector2 at, int button, int clicks) {
            var e = new Event { type = type, button = button, clickCount = clicks, screenPosition = at };
            Pending.Add(e);
            return e;
        }
        internal static KeyCode KeyCodeFor(char c) {
            if (c >= 'a' && c <= 'z') return (KeyCode)c;
            if (c >= 'A' && c <= 'Z') return (KeyCode)char.ToLowerInvariant(c);
            if (c >= '0' && c <= '9') return (KeyCode)c;
            return c switch { ' ' => KeyCode.Space, '\n' or '\r' => KeyCode.Return, '\b' => KeyCode.Backspace, '\t' => KeyCode.Tab, _ => c < 128 && Enum.IsDefined(typeof(KeyCode), (int)c) ? (KeyCode)c : KeyCode.None };
        }

        // ---- pass life-cycle, driven by UnityEngine.StandIn.ImGui ----
        internal static void BeginPass(Event e) {
            if (e.rawType != EventType.Repaint && e.rawType != EventType.Layout && e.rawType != EventType.Used) SetPointer(e.screenPosition);
            Event.current = e;
            Drawn.Clear();
            nextControlId = 0;
            namedControls.Clear(); controlNames.Clear();
            ResetState();
        }
        internal static void ResetState() {
            matrix = Identity; color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; depth = 0;
            groups.Clear(); nextControlName = null;
            GUILayout.Reset();
        }

        // ---- geometry ----
        internal static Matrix4x4 Identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };
        internal static Matrix4x4 Affine(float a, float b, float c, float d, float tx, float ty) => new Matrix4x4 { m00 = a, m01 = b, m03 = tx, m10 = c, m11 = d, m13 = ty, m22 = 1f, m33 = 1f };
        internal static Matrix4x4 Mul(Matrix4x4 l, Matrix4x4 r) => new Matrix4x4 {
            m00 = l.m00 * r.m00 + l.m01 * r.m10 + l.m02 * r.m20 + l.m03 * r.m30, m01 = l.m00 * r.m01 + l.m01 * r.m11 + l.m02 * r.m21 + l.m03 * r.m31,
            m02 = l.m00 * r.m02 + l.m01 * r.m12 + l.m02 * r.m22 + l.m03 * r.m32, m03 = l.m00 * r.m03 + l.m01 * r.m13 + l.m02 * r.m23 + l.m03 * r.m33,
            m10 = l.m10 * r.m00 + l.m11 * r.m10 + l.m12 * r.m20 + l.m13 * r.m30, m11 = l.m10 * r.m01 + l.m11 * r.m11 + l.m12 * r.m21 + l.m13 * r.m31,
            m12 = l.m10 * r.m02 + l.m11 * r.m12 + l.m12 * r.m22 + l.m13 * r.m32, m13 = l.m10 * r.m03 + l.m11 * r.m13 + l.m12 * r.m23 + l.m13 * r.m33,
            m20 = l.m20 * r.m00 + l.m21 * r.m10 + l.m22 * r.m20 + l.m23 * r.m30, m21 = l.m20 * r.m01 + l.m21 * r.m11 + l.m22 * r.m21 + l.m23 * r.m31,
            m22 = l.m20 * r.m02 + l.m21 * r.m12 + l.m22 * r.m22 + l.m23 * r.m32, m23 = l.m20 * r.m03 + l.m21 * r.m13 + l.m22 * r.m23 + l.m23 * r.m33,
            m30 = l.m30 * r.m00 + l.m31 * r.m10 + l.m32 * r.m20 + l.m33 * r.m30, m31 = l.m30 * r.m01 + l.m31 * r.m11 + l.m32 * r.m21 + l.m33 * r.m31,
            m32 = l.m30 * r.m02 + l.m31 * r.m12 + l.m32 * r.m22 + l.m33 * r.m32, m33 = l.m30 * r.m03 + l.m31 * r.m13 + l.m32 * r.m23 + l.m33 * r.m33,
        };
        // GUI matrices are used in the x/y plane only, so the 2D affine part is what is inverted.
        internal static Matrix4x4 Inverse(Matrix4x4 m) {
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (Math.Abs(det) < 1e-12f) return Identity;
            float a = m.m11 / det, b = -m.m01 / det, c = -m.m10 / det, d = m.m00 / det;
            return Affine(a, b, c, d, -(a * m.m03 + b * m.m13), -(c * m.m03 + d * m.m13));
        }
        internal static Vector2 Apply(Matrix4x4 m, Vector2 p) => new Vector2(m.m00 * p.x + m.m01 * p.y + m.m03, m.m10 * p.x + m.m11 * p.y + m.m13);
        internal static Vector2 Unclip(Vector2 p) { foreach (var g in groups) { p.x += g.x; p.y += g.y; } return p; }
        internal static Vector2 Clip(Vector2 p) { foreach (var g in groups) { p.x -= g.x; p.y -= g.y; } return p; }
        internal static Rect ToScreen(Rect r) {
            Vector2 a = Apply(matrix, Unclip(new Vector2(r.x, r.y))), b = Apply(matrix, Unclip(new Vector2(r.x + r.width, r.y)));
            Vector2 c = Apply(matrix, Unclip(new Vector2(r.x, r.y + r.height))), d = Apply(matrix, Unclip(new Vector2(r.x + r.width, r.y + r.height)));
            float minX = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), maxX = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float minY = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), maxY = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }
        internal static bool Holds(Rect r, Vector2 p) => p.x >= r.x && p.x < r.x + r.width && p.y >= r.y && p.y < r.y + r.height;
        internal static string StripTags(string text) => text.IndexOf('<') < 0 ? text : Regex.Replace(text, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "");

        internal static void Record(Rect r, string text, string kind, GUIStyle style, Texture image) =>
            Drawn.Add(new Drawing { rect = ToScreen(r), local = r, text = text ?? "", kind = kind, color = color, style = style, image = image, depth = depth, enabled = enabled });

        private static bool MouseDownIn(Rect r) {
            var e = Event.current;
            return e != null && enabled && e.type == EventType.MouseDown && Holds(r, e.mousePosition);
        }
        private static int NextId() {
            int id = ++nextControlId;
            if (nextControlName != null) {
                namedControls[nextControlName] = id; controlNames[id] = nextControlName;
                if (focusRequest == nextControlName) { GUIUtility.keyboardControl = id; focusRequest = null; }
                nextControlName = null;
            }
            return id;
        }

        // ---- drawing ----
        public static void Label(Rect position, string text) => Label(position, GUIContent.Of(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Of(text), style);
        public static void Label(Rect position, Texture image) => Label(position, new GUIContent(image), skin.label);
        public static void Label(Rect position, Texture image, GUIStyle style) => Label(position, new GUIContent(image), style);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, GUIContent content, GUIStyle style) { NextId(); Record(position, content?.text, "label", style, content?.image); }

        public static void Box(Rect position, string text) => Box(position, GUIContent.Of(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Of(text), style);
        public static void Box(Rect position, Texture image) => Box(position, new GUIContent(image), skin.box);
        public static void Box(Rect position, Texture image, GUIStyle style) => Box(position, new GUIContent(image), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { NextId(); Record(position, content?.text, "box", style, content?.image); }

        public static bool Button(Rect position, string text) => Button(position, GUIContent.Of(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, GUIContent.Of(text), style);
        public static bool Button(Rect position, Texture image) => Button(position, new GUIContent(image), skin.button);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, new GUIContent(image), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Pressable(position, content, style, "button");

        public static bool RepeatButton(Rect position, string text) => RepeatButton(position, GUIContent.Of(text), skin.button);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => RepeatButton(position, GUIContent.Of(text), style);
        public static bool RepeatButton(Rect position, Texture image) => RepeatButton(position, new GUIContent(image), skin.button);
        public static bool RepeatButton(Rect position, Texture image, GUIStyle style) => RepeatButton(position, new GUIContent(image), style);
        public static bool RepeatButton(Rect position, GUIContent content) => RepeatButton(position, content, skin.button);
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style) => Pressable(position, content, style, "repeatbutton");

        /// <summary>
        /// A MouseDown inside makes Button, RepeatButton and Toggle act at once, even if the press
        /// is later dragged off. Unity's Button and Toggle act only on the MouseUp that ends a
        /// press begun on them, and its RepeatButton returns true for as long as it is held. Here a
        /// queued PressAt alone is enough to click.
        /// </summary>
        private static bool Pressable(Rect position, GUIContent content, GUIStyle style, string kind) {
            int id = NextId();
            Record(position, content?.text, kind, style, content?.image);
            if (!MouseDownIn(position)) return false;
            GUIUtility.hotControl = id;
            Event.current.Use();
            changed = true;
            return true;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, GUIContent.Of(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, GUIContent.Of(text), style);
        public static bool Toggle(Rect position, bool value, Texture image) => Toggle(position, value, new GUIContent(image), skin.toggle);
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) => Toggle(position, value, new GUIContent(image), style);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) =>
            Pressable(position, content, style, value ? "toggle:on" : "toggle:off") ? !value : value;
        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, texts, skin.button);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) {
            int n = texts?.Length ?? 0;
            for (int i = 0; i < n; i++)
                if (Pressable(new Rect(position.x + position.width * i / n, position.y, position.width / n, position.height), GUIContent.Of(texts[i]), style, i == selected ? "toolbar:on" : "toolbar")) selected = i;
            return selected;
        }

        public static string TextField(Rect position, string text) => Typed(position, text, -1, skin.textField, false);
        public static string TextField(Rect position, string text, int maxLength) => Typed(position, text, maxLength, skin.textField, false);
        public static string TextField(Rect position, string text, GUIStyle style) => Typed(position, text, -1, style, false);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Typed(position, text, maxLength, style, false);
        public static string TextArea(Rect position, string text) => Typed(position, text, -1, skin.textArea, true);
        public static string TextArea(Rect position, string text, int maxLength) => Typed(position, text, maxLength, skin.textArea, true);
        public static string TextArea(Rect position, string text, GUIStyle style) => Typed(position, text, -1, style, true);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => Typed(position, text, maxLength, style, true);
        /// <summary>
        /// maskChar is ignored in all three overloads, so Drawn keeps the unmasked password as the
        /// field's text, where Unity shows mask characters.
        /// </summary>
        public static string PasswordField(Rect position, string password, char maskChar) => Typed(position, password, -1, skin.textField, false);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => Typed(position, password, maxLength, skin.textField, false);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => Typed(position, password, -1, style, false);

        // A click inside focuses the field, a click elsewhere drops its focus; KeyDown events
        // edit the focused field (characters appended, Backspace removes the last one).
        private static string Typed(Rect position, string text, int maxLength, GUIStyle style, bool multiline) {
            int id = NextId();
            text ??= "";
            var e = Event.current;
            if (e != null && e.type == EventType.MouseDown) {
                if (enabled && Holds(position, e.mousePosition)) { GUIUtility.keyboardControl = id; e.Use(); }
                else if (GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
            } else if (e != null && e.type == EventType.KeyDown && enabled && GUIUtility.keyboardControl == id) {
                string before = text;
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                else if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.character == '\n') && multiline) text += "\n";
                else if (e.character != '\0' && !char.IsControl(e.character)) text += e.character;
                if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                if (before != text) { changed = true; e.Use(); }
            }
            Record(position, text, multiline ? "textarea" : "textfield", style, null);
            return text;
        }

        public static void SetNextControlName(string name) => nextControlName = name;
        public static string GetNameOfFocusedControl() => controlNames.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";
        public static void FocusControl(string name) {
            if (namedControls.TryGetValue(name ?? "", out int id)) GUIUtility.keyboardControl = id;
            else focusRequest = name;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => Slide(position, value, leftValue, rightValue, skin.horizontalSlider, true);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => Slide(position, value, leftValue, rightValue, slider, true);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => Slide(position, value, topValue, bottomValue, skin.verticalSlider, false);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) => Slide(position, value, topValue, bottomValue, slider, false);

        // A press inside jumps the value to the pointer and holds the slider for MouseDrag
        // events until MouseUp.
        private static float Slide(Rect position, float value, float start, float end, GUIStyle style, bool horizontal) {
            int id = NextId();
            var e = Event.current;
            bool grab = MouseDownIn(position);
            if (grab) GUIUtility.hotControl = id;
            if (grab || (e != null && e.type == EventType.MouseDrag && GUIUtility.hotControl == id)) {
                Vector2 p = e.mousePosition;
                float t = horizontal ? (position.width > 0f ? (p.x - position.x) / position.width : 0f) : (position.height > 0f ? (p.y - position.y) / position.height : 0f);
                float next = start + (end - start) * Mathf.Clamp01(t);
                if (next != value) changed = true;
                value = next;
                e.Use();
            } else if (e != null && e.rawType == EventType.MouseUp && GUIUtility.hotControl == id) GUIUtility.hotControl = 0;
            Record(position, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), horizontal ? "hslider" : "vslider", style, null);
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        /// <summary>
        /// scaleMode, alphaBlend and imageAspect are dropped here, as are the border, radius and
        /// texCoords arguments of the overloads that end up here. Only the rectangle, the texture
        /// with its name, and GUI.color (or the tint passed) reach Drawn.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => Record(position, image != null ? image.name : "", "texture", null, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => DrawTinted(position, image, color);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) => DrawTinted(position, image, color);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) => DrawTinted(position, image, color);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);
        private static void DrawTinted(Rect position, Texture image, Color tint) {
            Color before = color;
            color = tint;
            DrawTexture(position, image);
            color = before;
        }

        public static void BeginGroup(Rect position) => BeginGroup(position, GUIContent.none, GUIStyle.none);
        public static void BeginGroup(Rect position, string text) => BeginGroup(position, GUIContent.Of(text), GUIStyle.none);
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position, GUIContent.none, style);
        /// <summary>
        /// Only an offset is pushed here. Later drawing is never clipped to the group's rectangle,
        /// where Unity clips to it, so Drawn can list rectangles that lie outside the group.
        /// BeginClip behaves the same way.
        /// </summary>
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style) {
            if (!string.IsNullOrEmpty(content?.text)) Record(position, content.text, "group", style, content.image);
            groups.Add(new Vector2(position.x, position.y));
        }
        public static void EndGroup() { if (groups.Count > 0) groups.RemoveAt(groups.Count - 1); }
        public static void BeginClip(Rect position) => BeginGroup(position);
        public static void EndClip() => EndGroup();
        /// <summary>
        /// viewRect is ignored and no scrollbars or clipping are made here. The scroll position
        /// always comes back unchanged, and ScrollWheel events never move it, where Unity's scroll
        /// view can change it through its scrollbars and the wheel.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) {
            groups.Add(new Vector2(position.x - scrollPosition.x, position.y - scrollPosition.y));
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => BeginScrollView(position, scrollPosition, viewRect);
        public static void EndScrollView() => EndGroup();
        public static void EndScrollView(bool handleScrollWheel) => EndGroup();
        /// <summary>
        /// Empty here in both overloads, so a window can never be dragged and Window always returns
        /// clientRect as passed.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        /// <summary>
        /// FocusWindow and BringWindowToFront do nothing here, so windows have no order beyond the
        /// order of their Window calls.
        /// </summary>
        public static void FocusWindow(int windowID) { }
        public static void BringWindowToFront(int windowID) { }
        public delegate void WindowFunction(int id);
        // Windows run their function at once inside a group at the window's rectangle.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, GUIContent.Of(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, GUIContent.Of(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);
        /// <summary>
        /// Unity's Window queues the function and runs windows after OnGUI, in their own order.
        /// Here the body runs inside the caller, so its controls take control ids from the caller's
        /// counter and land in Drawn right after the window's own entry.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) {
            Record(clientRect, content?.text, "window", style, content?.image);
            BeginGroup(clientRect);
            try { func?.Invoke(id); } finally { EndGroup(); }
            return clientRect;
        }
        /// <summary>
        /// Other controls stay live while this window is open here, with no modality, so
        /// hasModalWindow stays false.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
    }

    public sealed partial class GUILayoutOption {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    // A one-pass layout: each group hands out rectangles one after the other, with a fixed
    // spacing, in the same GUI space as GUI.* calls.
    public static partial class GUILayout {
        internal sealed class Group {
            public Rect area;
            public bool horizontal, fixedWidth, fixedHeight;
            public float cursor, extent;
            public Vector2 scroll;
            public Rect Next(float width, float height) {
                Rect r = horizontal ? new Rect(area.x + cursor, area.y, width, height) : new Rect(area.x, area.y + cursor, width, height);
                cursor += (horizontal ? width : height) + Spacing;
                extent = Math.Max(extent, horizontal ? height : width);
                return r;
            }
            public Vector2 Used => horizontal ? new Vector2(Math.Max(0f, cursor - Spacing), extent) : new Vector2(extent, Math.Max(0f, cursor - Spacing));
        }
        internal const float Spacing = 4f;
        internal static readonly List<Group> stack = new List<Group>();
        internal static void Reset() => stack.Clear();
        internal static Group Top {
            get {
                if (stack.Count == 0) stack.Add(new Group { area = new Rect(0f, 0f, Screen.width, Screen.height) });
                return stack[stack.Count - 1];
            }
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => Label(GUIContent.Of(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(GUIContent.Of(text), style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(new GUIContent(image), GUI.skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);
        public static void Box(string text, params GUILayoutOption[] options) => Box(GUIContent.Of(text), GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(GUIContent.Of(text), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(GUILayoutUtility.GetRect(content, style, options), content, style);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(GUIContent.Of(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(GUIContent.Of(text), style, options);
        public static bool Button(Texture image, params GUILayoutOption[] options) => Button(new GUIContent(image), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => RepeatButton(text, GUI.skin.button, options);
        public static bool RepeatButton(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.RepeatButton(GUILayoutUtility.GetRect(GUIContent.Of(text), style, options), text, style);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(GUILayoutUtility.GetRect(GUIContent.Of(text), style, options), value, text, style);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(GUILayoutUtility.GetRect(content, style, options), value, content, style);
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(GUILayoutUtility.GetRect(GUIContent.Of(text), style, options), text, maxLength, style);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.TextArea(GUILayoutUtility.GetRect(GUIContent.Of(text), GUI.skin.textArea, options), text);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextArea(GUILayoutUtility.GetRect(GUIContent.Of(text), style, options), text, style);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GUILayoutUtility.GetRect(GUIContent.none, GUI.skin.horizontalSlider, options), value, leftValue, rightValue);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) =>
            GUI.HorizontalSlider(GUILayoutUtility.GetRect(GUIContent.none, slider, options), value, leftValue, rightValue, slider, thumb);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => Toolbar(selected, texts, GUI.skin.button, options);
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) {
            var widest = new GUIContent(texts == null || texts.Length == 0 ? "" : texts[0]);
            return GUI.Toolbar(GUILayoutUtility.GetRect(widest, style, options), selected, texts, style);
        }

        public static void Space(float pixels) {
            var g = Top;
            g.cursor += pixels;
        }
        /// <summary>
        /// Does nothing here and pushes no later control aside, where Unity's takes up the spare
        /// room of its group.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void BeginArea(Rect screenRect) => stack.Add(new Group { area = screenRect, fixedWidth = true, fixedHeight = true });
        public static void BeginArea(Rect screenRect, string text) => BeginArea(screenRect, GUIContent.Of(text), GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIStyle style) => BeginArea(screenRect, GUIContent.none, style);
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => BeginArea(screenRect, GUIContent.Of(text), style);
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style) {
            if (!string.IsNullOrEmpty(content?.text)) GUI.Record(screenRect, content.text, "area", style, content.image);
            var pad = style?.padding ?? new RectOffset();
            BeginArea(pad.Remove(screenRect));
        }
        public static void EndArea() { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, GUIContent.none, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, GUIContent.none, style, options);
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => Begin(true, GUIContent.Of(text), style, options);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, GUIContent.none, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, GUIContent.none, style, options);
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) => Begin(false, GUIContent.Of(text), style, options);
        public static void EndVertical() => End();
        /// <summary>
        /// No clipping and no scrollbars are made here. The scroll position always comes back
        /// unchanged, and the style and always-show arguments of the other overloads are dropped.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) {
            Begin(false, GUIContent.none, GUIStyle.none, options);
            Top.scroll = scrollPosition;
            Top.area = new Rect(Top.area.x - scrollPosition.x, Top.area.y - scrollPosition.y, Top.area.width, Top.area.height);
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, options);
        public static void EndScrollView() => End();

        private static void Begin(bool horizontal, GUIContent content, GUIStyle style, GUILayoutOption[] options) {
            var parent = Top;
            float w = Option(options, GUILayoutOption.Kind.Width) ?? (parent.horizontal ? 0f : parent.area.width);
            float h = Option(options, GUILayoutOption.Kind.Height) ?? (parent.horizontal ? parent.area.height : 0f);
            Rect at = parent.horizontal ? new Rect(parent.area.x + parent.cursor, parent.area.y, w, h) : new Rect(parent.area.x, parent.area.y + parent.cursor, w, h);
            var pad = style?.padding ?? new RectOffset();
            if (!string.IsNullOrEmpty(content?.text)) GUI.Record(at, content.text, "group", style, content.image);
            stack.Add(new Group {
                area = pad.Remove(at), horizontal = horizontal,
                fixedWidth = Option(options, GUILayoutOption.Kind.Width).HasValue, fixedHeight = Option(options, GUILayoutOption.Kind.Height).HasValue,
            });
        }
        private static void End() {
            if (stack.Count < 2) { Reset(); return; }
            var done = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            Vector2 used = done.Used;
            float w = done.fixedWidth ? done.area.width : done.horizontal ? used.x : Math.Max(used.x, done.area.width);
            float h = done.fixedHeight ? done.area.height : used.y;
            Top.Next(w, h);
        }
        internal static float? Option(GUILayoutOption[] options, GUILayoutOption.Kind kind) {
            if (options == null) return null;
            for (int i = options.Length - 1; i >= 0; i--) if (options[i] != null && options[i].kind == kind) return options[i].value;
            return null;
        }
    }

    public static partial class GUILayoutUtility {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) {
            style ??= GUIStyle.none;
            var g = GUILayout.Top;
            Vector2 size = style.CalcSize(content ?? GUIContent.none);
            float? ow = GUILayout.Option(options, GUILayoutOption.Kind.Width), oh = GUILayout.Option(options, GUILayoutOption.Kind.Height);
            // Only ExpandWidth or style.stretchWidth is read, and it widens a control to the full
            // group width only inside a vertical group. ExpandHeight and stretchHeight are never
            // read here, where Unity shares spare room among expanding controls in both
            // directions.
            bool expand = (GUILayout.Option(options, GUILayoutOption.Kind.ExpandWidth) ?? (style.stretchWidth ? 1f : 0f)) > 0f;
            float w = ow ?? (style.fixedWidth > 0f ? style.fixedWidth : !g.horizontal && expand && g.area.width > 0f ? g.area.width : size.x);
            w = Math.Max(w, GUILayout.Option(options, GUILayoutOption.Kind.MinWidth) ?? 0f);
            w = Math.Min(w, GUILayout.Option(options, GUILayoutOption.Kind.MaxWidth) ?? float.MaxValue);
            float h = oh ?? (style.fixedHeight > 0f ? style.fixedHeight : style.wordWrap && !string.IsNullOrEmpty(content?.text) ? style.CalcHeight(content, w) : size.y);
            h = Math.Max(h, GUILayout.Option(options, GUILayoutOption.Kind.MinHeight) ?? 0f);
            h = Math.Min(h, GUILayout.Option(options, GUILayoutOption.Kind.MaxHeight) ?? float.MaxValue);
            return g.Next(w, h);
        }
        public static Rect GetRect(float width, float height) => GUILayout.Top.Next(width, height);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, height, GUIStyle.none, options);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) =>
            GUILayout.Top.Next(GUILayout.Option(options, GUILayoutOption.Kind.Width) ?? width, GUILayout.Option(options, GUILayoutOption.Kind.Height) ?? height);
        /// <summary>
        /// Unity returns the rectangle of the last control laid out. This returns the current
        /// group's origin with the room used so far, spacing included. For example, a vertical
        /// group holding two 20-pixel-high labels gives a height of 20 + 4 + 20 + 4 = 48.
        /// </summary>
        public static Rect GetLastRect() {
            var g = GUILayout.Top;
            return g.horizontal ? new Rect(g.area.x, g.area.y, g.cursor, g.extent) : new Rect(g.area.x, g.area.y, g.extent, g.cursor);
        }
    }
}

namespace UnityEngine.StandIn {
    // The IMGUI side of the frame loop, hooked into Engine at load: before the engine's OnGUI pass,
    // every queued event (GUI.ClickAt, TypeText, Keyboard presses …) gets its own OnGUI pass;
    // the engine's own pass is then the Repaint pass. Each pass clears GUI.Drawn, so after a frame
    // it holds what the Repaint pass drew. Input devices step at the start of every frame.
    public static partial class ImGui {
        private static bool inRepaint;
#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
        internal static void Hook() {
            Engine.BeforeFrame += UnityEngine.InputSystem.InputSystem.Update;
            Engine.BeforeOnGUI += BeforeEngineOnGUI;
            Engine.AfterOnGUI += AfterEngineOnGUI;
        }
        private static void BeforeEngineOnGUI() {
            foreach (var e in TakePending()) {
                BeginPass(e);
                try { Engine.RunOnGUI(); } finally { EndPass(); }
            }
            BeginPass(new Event { type = EventType.Repaint });
            inRepaint = true;
        }
        private static void AfterEngineOnGUI() { if (inRepaint) { inRepaint = false; EndPass(); } }
        private static List<Event> TakePending() {
            var events = new List<Event>(GUI.Pending);
            GUI.Pending.Clear();
            return events;
        }

        // For driving passes without Engine.Frame: queued events then Repaint, each over every call.
        public static void RunFrame(IEnumerable<Action> onGuiCalls) {
            var calls = new List<Action>(onGuiCalls ?? Array.Empty<Action>());
            var events = TakePending();
            events.Add(new Event { type = EventType.Repaint });
            foreach (var e in events) {
                BeginPass(e);
                try {
                    foreach (var call in calls) {
                        BeginBehaviour();
                        try { call(); } catch (ExitGUIException) { }
                    }
                } finally { EndPass(); }
            }
        }
        public static void RunFrame(Action onGui) => RunFrame(new[] { onGui });
        public static void BeginPass(Event e) => GUI.BeginPass(e);
        public static void BeginBehaviour() => GUI.ResetState();
        public static void EndPass() {
            if (Event.current != null && Event.current.rawType == EventType.MouseUp) GUIUtility.hotControl = 0;
            GUI.ResetState();
            Event.current = new Event { type = EventType.Repaint };
        }
        // Drops queued GUI events, drawn items, focus and the GUI state (between tests).
        public static void Reset() {
            GUI.Pending.Clear(); GUI.Drawn.Clear();
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
            GUI.ResetState();
            Event.current = new Event { type = EventType.Repaint };
        }
    }
}
