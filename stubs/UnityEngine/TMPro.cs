// Stand-in for TextMeshPro: TMP_Text / TextMeshProUGUI (settings and an estimated preferredHeight), TMP_FontAsset,
// and TMP_InputField (one focused field at a time, typing from Input.inputString, Enter ends the edit).
using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        TopJustified = 264,
        Left = 513,
        Center = 514,
        Right = 516,
        Justified = 520,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        BottomJustified = 1032,
        BaselineLeft = 2049,
        Baseline = 2050,
        BaselineRight = 2052,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
        CaplineLeft = 8193,
        Capline = 8194,
        CaplineRight = 8196
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private string _text = "";

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        // In hundredths of an em, added between lines.
        public float lineSpacing { get; set; }
        public bool richText { get; set; } = true;

        private string Plain => richText ? Tags.Replace(_text, "") : _text;

        // An estimate: characters half an em wide, lines 1.2 em tall; wrapping at the rect's width when on.
        public float preferredHeight
        {
            get
            {
                string s = Plain;
                if (s.Length == 0)
                    return 0f;
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int lines = 0;
                foreach (var line in s.Split('\n'))
                    lines += enableWordWrapping && width > 0f
                        ? Math.Max(1, (int)Math.Ceiling(line.Length * fontSize * 0.5f / width))
                        : 1;
                return lines * fontSize * 1.2f + (lines - 1) * fontSize * lineSpacing / 100f;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private static TMP_InputField _focused;

        private string _text = "";
        private TMP_Text _textComponent;
        private Graphic _placeholder;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public RectTransform textViewport { get; set; }
        public LineType lineType { get; set; }
        // 0: no limit.
        public int characterLimit { get; set; }

        internal static TMP_InputField Focused => _focused;
        public bool isFocused => ReferenceEquals(_focused, this);

        public TMP_Text textComponent
        {
            get => _textComponent;
            set
            {
                _textComponent = value;
                Show();
            }
        }

        public Graphic placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                Show();
            }
        }

        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }

        // Setting a new value fires onValueChanged.
        public string text
        {
            get => _text;
            set => SetText(value, true);
        }

        private void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit)
                value = value.Substring(0, characterLimit);
            bool changed = value != _text;
            _text = value;
            Show();
            if (changed && notify)
                onValueChanged.Invoke(value);
        }

        // The shown text follows text; the placeholder shows while it is empty.
        private void Show()
        {
            if (_textComponent != null)
                _textComponent.text = _text;
            if (_placeholder != null)
                _placeholder.enabled = _text.Length == 0;
        }

        public override void Select() => ActivateInputField();

        // Takes the focus, ending another field's edit first. Needs an active, interactable field.
        public void ActivateInputField()
        {
            if (isFocused || !IsActive() || !IsInteractable())
                return;
            _focused?.DeactivateInputField();
            // The other field's end of edit may have hidden this one.
            if (IsActive() && IsInteractable())
                _focused = this;
        }

        // Ends the edit: the focus goes, then onEndEdit(text).
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused)
                return;
            _focused = null;
            onEndEdit.Invoke(_text);
        }

        // Deactivated, disabled or destroyed: the focus goes without an end of edit.
        internal override void Deactivated()
        {
            if (isFocused)
                _focused = null;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                ActivateInputField();
        }

        private void Update()
        {
            if (!isFocused)
                return;
            string typed = Input.inputString;
            bool back = Input.GetKeyDown(KeyCode.Backspace) && typed.IndexOf('\b') < 0;
            if (typed.Length > 0 || back)
            {
                var sb = new StringBuilder(_text);
                if (back && sb.Length > 0)
                    sb.Length--;
                foreach (char ch in typed)
                {
                    if (ch == '\b')
                    {
                        if (sb.Length > 0)
                            sb.Length--;
                    }
                    else if ((ch == '\n' || ch == '\r') ? lineType == LineType.MultiLineNewline : !char.IsControl(ch))
                    {
                        if (characterLimit <= 0 || sb.Length < characterLimit)
                            sb.Append(ch == '\r' ? '\n' : ch);
                    }
                }
                text = sb.ToString();
            }
            if (isFocused && lineType != LineType.MultiLineNewline
                && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                onSubmit.Invoke(_text);
                DeactivateInputField();
            }
        }
    }
}
