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
    public enum FontStyles
    {
        Italic = 2
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        MidlineLeft = 4097
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : Graphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private string _text = "";

        public string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        // In hundredths of an em, added between lines.
        public float lineSpacing { get; set; }

        // An estimate: characters half an em wide, lines 1.2 em tall; wrapping at the rect's width when on.
        public float preferredHeight
        {
            get
            {
                string s = Tags.Replace(_text, "");
                if (s.Length == 0)
                    return 0f;
                float width = rectTransform.rect.width;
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

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine = 0 }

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

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public RectTransform textViewport { get; set; }
        public LineType lineType { get; set; }
        // 0: no limit.
        public int characterLimit { get; set; }

        internal static TMP_InputField Focused => _focused;
        public bool isFocused => ReferenceEquals(_focused, this);

        /// <summary>
        /// Set-only in this stub, while TMP's textComponent can also be read; setting it shows the
        /// current text at once.
        /// </summary>
        public TMP_Text textComponent
        {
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

        /// <summary>
        /// Only stored here, while TMP's fontAsset and pointSize setters also apply the value to
        /// the text component and placeholder.
        /// </summary>
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }

        // Setting a new value fires onValueChanged.
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit)
                    value = value.Substring(0, characterLimit);
                bool changed = value != _text;
                _text = value;
                Show();
                if (changed)
                    onValueChanged.Invoke(value);
            }
        }

        // The shown text follows text; the placeholder shows while it is empty.
        private void Show()
        {
            if (_textComponent != null)
                _textComponent.text = _text;
            if (_placeholder != null)
                _placeholder.enabled = _text.Length == 0;
        }

        public void Select() => ActivateInputField();

        // Takes the focus, ending another field's edit first. Needs an active field.
        public void ActivateInputField()
        {
            if (isFocused || !IsActive())
                return;
            _focused?.DeactivateInputField();
            // The other field's end of edit may have hidden this one.
            if (IsActive())
                _focused = this;
        }

        // Ends the edit: the focus goes, then onEndEdit(text).
        public void DeactivateInputField()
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
                    else if (!char.IsControl(ch))
                    {
                        if (characterLimit <= 0 || sb.Length < characterLimit)
                            sb.Append(ch);
                    }
                }
                text = sb.ToString();
            }
            if (isFocused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
                DeactivateInputField();
        }
    }
}
