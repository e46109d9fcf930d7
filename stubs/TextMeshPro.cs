// Stand-in for TextMesh Pro (namespace TMPro), written from the plug-in's calls; not Unity's code.
// Text components hold their values; sizes are estimated from font size and text length.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro {
    public enum TextAlignmentOptions {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextureMappingOptions { Character = 0, Line = 1, Paragraph = 2, MatchAspect = 3 }

    public abstract partial class TMP_Asset : ScriptableObject {
        public int hashCode { get; set; }
        public Material material { get; set; }
    }

    public partial class TMP_FontAsset : TMP_Asset {
        public Font sourceFontFile { get; set; }
        public Texture2D atlasTexture { get; set; }
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public bool isMultiAtlasTexturesEnabled { get; set; }
        /// <summary>
        /// Unlike TextMesh Pro, which also builds an atlas texture and material for the new asset,
        /// this stub sets only the source font and name, so atlasTexture stays null.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font) => font == null ? null : new TMP_FontAsset { sourceFontFile = font, name = font.name + " SDF" };
        /// <summary>
        /// With no source font this stub reports every character as present, whereas TextMesh Pro
        /// looks the character up in the asset's character table.
        /// </summary>
        public bool HasCharacter(char character) => sourceFontFile == null || sourceFontFile.HasCharacter(character);
        public bool HasCharacters(string text) { foreach (char c in text ?? "") if (!HasCharacter(c)) return false; return true; }
        /// <summary>
        /// This stub always returns true and adds nothing, while TextMesh Pro returns false when
        /// some characters could not be added to the atlas.
        /// </summary>
        public bool TryAddCharacters(string characters) => true;
    }

    public partial class TMP_SpriteAsset : TMP_Asset { }

    public abstract partial class TMP_Text : MaskableGraphic {
        private string _text = "";
        private TextWrappingModes wrapping = TextWrappingModes.Normal;
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public virtual Material[] fontSharedMaterials { get; set; } = new Material[0];
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool autoSizeTextContainer { get; set; }
        public TextWrappingModes textWrappingMode { get => wrapping; set => wrapping = value; }
        public bool enableWordWrapping { get => wrapping == TextWrappingModes.Normal || wrapping == TextWrappingModes.PreserveWhitespace; set => wrapping = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public float characterWidthAdjustment { get; set; }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public bool enableKerning { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool isOverlay { get; set; }
        public bool isOrthographic { get; set; }
        public bool enableVertexGradient { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }
        public int pageToDisplay { get; set; } = 1;
        public Vector4 margin { get; set; }
        public TextureMappingOptions horizontalMapping { get; set; }
        public TextureMappingOptions verticalMapping { get; set; }
        public bool havePropertiesChanged { get; set; }
        /// <summary>
        /// This stub always returns false, whereas TextMesh Pro reports true after layout when the
        /// text does not fit its container.
        /// </summary>
        public bool isTextOverflowing => false;
        public bool isUsingBold => (fontStyle & FontStyles.Bold) != 0 || fontWeight >= FontWeight.Bold;
        public Bounds bounds => new Bounds(new Vector3(0f, 0f, 0f), new Vector3(preferredWidth, preferredHeight, 0f));
        public Bounds textBounds => bounds;
        // What would be shown: rich-text tags removed, then cut to maxVisibleCharacters.
        public string GetParsedText() {
            // Anything between angle brackets is stripped here, whereas TextMesh Pro removes only
            // tags it recognizes and shows unknown ones as plain text.
            string plain = richText ? Regex.Replace(_text, "<[^<>]+>", "") : _text;
            return plain.Length > maxVisibleCharacters ? plain.Substring(0, Math.Max(0, maxVisibleCharacters)) : plain;
        }
        public float preferredWidth {
            // The width is estimated from character counts per line; unlike TextMesh Pro, no glyph
            // metrics, word wrapping, margins or auto sizing are applied.
            get {
                float widest = 0f;
                foreach (string line in GetParsedText().Split('\n')) widest = Math.Max(widest, line.Length * (fontSize * GUIStyle.CharWidth + characterSpacing * fontSize / 100f));
                return Mathf.Ceil(widest);
            }
        }
        public float preferredHeight => GetParsedText().Split('\n').Length * fontSize * GUIStyle.LineFactor;
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) { string keep = _text; _text = text ?? ""; var v = GetPreferredValues(); _text = keep; return v; }
        /// <summary>
        /// The width and height limits are ignored here, so wrapping inside them is never modelled,
        /// unlike TextMesh Pro.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public Vector2 GetRenderedValues() => GetPreferredValues();
        /// <summary>
        /// The argument is ignored, and rendered sizes always equal preferred sizes here.
        /// </summary>
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetPreferredValues();
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);
        public void SetText(System.Text.StringBuilder sourceText) => text = sourceText?.ToString();
        public void SetText(char[] sourceText) => text = sourceText == null ? "" : new string(sourceText);
        // TMP's SetText takes "{0:2}" as "two decimals".
        private static string Format(string source, params float[] args) =>
            Regex.Replace(source ?? "", @"\{(\d+)(?::(\d+))?\}", m => {
                int i = int.Parse(m.Groups[1].Value);
                if (i >= args.Length) return m.Value;
                return m.Groups[2].Success ? args[i].ToString("F" + m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : args[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            });
        /// <summary>
        /// This stub builds no mesh or text info, while TextMesh Pro regenerates the text geometry
        /// here.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public virtual void UpdateMeshPadding() { }
        public virtual void ClearMesh() { }
        public virtual void UpdateVertexData() { }
        public virtual void SetVerticesDirty2() { }
        public override string ToString() => GetType().Name + " '" + _text + "'";
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Renderer renderer => gameObject != null ? gameObject.GetComponent<Renderer>() : null;
    }

    public partial class TMP_InputField : Selectable, ISubmitHandler {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SelectionEvent : UnityEvent<string> { }
        private string _text = "";
        public string text {
            get => _text;
            set {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged?.Invoke(v);
            }
        }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; } = 14f;
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int caretPosition { get; set; }
        public int stringPosition { get; set; }
        public bool isFocused { get; private set; }
        public bool shouldHideMobileInput { get; set; }
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public void SetTextWithoutNotify(string input) { _text = input ?? ""; if (textComponent != null) textComponent.text = _text; }
        public void ActivateInputField() { if (IsActive() && IsInteractable()) { isFocused = true; onSelect?.Invoke(_text); } }
        public void DeactivateInputField(bool clearSelection = false) { if (!isFocused) return; isFocused = false; onEndEdit?.Invoke(_text); onDeselect?.Invoke(_text); }
        public void Select2() => ActivateInputField();
        public virtual void OnSubmit(BaseEventData eventData) { onSubmit?.Invoke(_text); DeactivateInputField(); }
        // Test side: typing into a focused, writable field.
        public void Type(string characters) { if (isFocused && !readOnly) text = _text + characters; }
    }
}
