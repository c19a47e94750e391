// Stand-in for TextMesh Pro (ships with the host engine, not served by any registry): text graphics
// hold their text and style (nothing draws); TMP_InputField edits text: setting text or typing fires
// onValueChanged, a focused single-line field submits on a typed newline (onSubmit, then onEndEdit as it
// loses focus), selecting the field focuses it. Typed input comes from the host: EngineHost.TypeText.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_text = "";

        public virtual string text { get => m_text; set { value = value ?? ""; if (m_text == value) return; m_text = value; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string m_Text = "";
        OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        SubmitEvent m_OnSubmit = new SubmitEvent();
        SubmitEvent m_OnEndEdit = new SubmitEvent();
        bool focused, replaceAll;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool richText { get; set; } = true;
        public float pointSize { get; set; }
        public int caretWidth { get; set; } = 1;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool isFocused => focused;

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent) textComponent.text = value;
            if (placeholder) placeholder.enabled = value.Length == 0;
            if (notify) m_OnValueChanged.Invoke(value);
        }

        /// <summary>
        /// Focuses at once, so isFocused is true on return; in TextMesh Pro the activation waits
        /// for the field's next update.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || focused) return;
            focused = true;
            replaceAll = onFocusSelectAll && m_Text.Length > 0;
        }

        /// <summary>
        /// clearSelection is ignored, since the stub keeps no selection range beyond the select-all
        /// flag; TextMesh Pro clears the selection when it is true.
        /// </summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!focused) return;
            focused = false;
            replaceAll = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }
        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsInteractable()) return;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            ActivateInputField();
            base.OnPointerDown(eventData);
        }
        /// <summary>
        /// Does nothing in this stub, where pointer down already focuses the field; TextMesh Pro
        /// activates the field on a left click here.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { }
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !focused) ActivateInputField();
        }
        protected virtual void OnDisable() => DeactivateInputField();

        // Typing into the focused field: characters (validated, up to the limit), '\b' deletes the
        // last one, '\n' submits a single-line field and ends editing.
        internal bool Type(string typed)
        {
            if (!focused) return false;
            foreach (char ch in typed)
            {
                if (!focused) break;
                if (ch == '\n' || ch == '\r')
                {
                    if (lineType == LineType.MultiLineNewline) { Insert('\n'); continue; }
                    m_OnSubmit.Invoke(m_Text);
                    DeactivateInputField();
                    continue;
                }
                if (ch == '\b')
                {
                    if (replaceAll) { replaceAll = false; SetText("", true); }
                    else if (m_Text.Length > 0) SetText(m_Text.Substring(0, m_Text.Length - 1), true);
                    continue;
                }
                if (Valid(ch)) Insert(ch);
            }
            return true;
        }

        void Insert(char ch)
        {
            string basis = replaceAll ? "" : m_Text;
            replaceAll = false;
            if (characterLimit > 0 && basis.Length >= characterLimit) return;
            SetText(basis + ch, true);
        }

        bool Valid(char ch)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Digit: return ch >= '0' && ch <= '9';
                case CharacterValidation.Integer: return ch >= '0' && ch <= '9' || ch == '-' && m_Text.Length == 0;
                case CharacterValidation.Decimal: return ch >= '0' && ch <= '9' || ch == '.' && !m_Text.Contains(".") || ch == '-' && m_Text.Length == 0;
                case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(ch);
                // Name and EmailAddress fall through to this default and accept any non-control
                // character, while TextMesh Pro limits them to name and e-mail characters.
                default: return !char.IsControl(ch);
            }
        }
    }
}
