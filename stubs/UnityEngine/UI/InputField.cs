// Stand-in for UnityEngine.UI.InputField: text (truncated to the character limit, filtered by the content type's
// character validation; a change fires onValueChanged), focus (a click, submit or
// selection activates it; deselection deactivates it and fires the end-edit event), caret and selection positions, and
// the label (textComponent, placeholder) kept up to date. Keyboard text is set through `text` by the caller.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] InputType m_InputType = InputType.Standard;
        [SerializeField] char m_AsteriskChar = '*';
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] CharacterValidation m_CharacterValidation = CharacterValidation.None;
        [SerializeField] int m_CharacterLimit = 0;
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] bool m_ReadOnly;
        [SerializeField] float m_CaretBlinkRate = 0.85f;
        [SerializeField] int m_CaretWidth = 1;
        [SerializeField] Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        [NonSerialized] protected int m_CaretPosition, m_CaretSelectPosition;
        [NonSerialized] bool m_AllowInput, m_WasCanceled;
        [NonSerialized] string m_OriginalText = "";

        public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        public OnValidateInput onValidateInput { get; set; }
        public bool isFocused { get { return m_AllowInput; } }

        public LineType lineType { get { return m_LineType; } set { m_LineType = value; SetToCustomIfContentTypeIsNot(ContentType.Standard, ContentType.Autocorrected); } }

        public string text { get { return m_Text; } set { SetText(value, true); } }

        public int caretPosition
        {
            get { return m_CaretSelectPosition; }
            set { selectionAnchorPosition = value; selectionFocusPosition = value; }
        }
        public int selectionAnchorPosition { get { return m_CaretPosition; } set { m_CaretPosition = ClampPos(value); } }
        public int selectionFocusPosition { get { return m_CaretSelectPosition; } set { m_CaretSelectPosition = ClampPos(value); } }
        int ClampPos(int pos) { return Mathf.Clamp(pos, 0, text.Length); }

        void SetText(string value, bool sendCallback)
        {
            if (value == null) value = "";
            value = value.Replace("\0", string.Empty);
            if (m_LineType == LineType.SingleLine)
                value = value.Replace("\n", "").Replace("\t", "");
            if (m_Text == value) return;
            if (onValidateInput != null || m_CharacterValidation != CharacterValidation.None)
            {
                m_Text = "";
                foreach (char c in value)
                {
                    if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) break;
                    char ch = onValidateInput != null ? onValidateInput(m_Text, m_Text.Length, c) : Validate(m_Text, m_Text.Length, c);
                    if (ch != 0) m_Text += ch;
                }
            }
            else
                m_Text = m_CharacterLimit > 0 && value.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value;
            m_CaretPosition = ClampPos(m_CaretPosition);
            m_CaretSelectPosition = ClampPos(m_CaretSelectPosition);
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        protected char Validate(string text, int pos, char ch)
        {
            switch (m_CharacterValidation)
            {
                case CharacterValidation.Integer:
                case CharacterValidation.Decimal:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && !text.Contains("-")) return ch;
                    if ((ch == '.' || ch == ',') && m_CharacterValidation == CharacterValidation.Decimal && !text.Contains(".") && !text.Contains(",")) return ch;
                    return (char)0;
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(ch) && ch < 128 ? ch : (char)0;
                case CharacterValidation.Name:
                    if (char.IsLetter(ch)) return pos == 0 || text[pos - 1] == ' ' ? char.ToUpper(ch) : char.ToLower(ch);
                    if (ch == '\'' && !text.Contains("'")) return ch;
                    if (ch == ' ' && pos > 0 && text[pos - 1] != ' ' && text[pos - 1] != '\'') return ch;
                    return (char)0;
                case CharacterValidation.EmailAddress:
                    if (char.IsLetterOrDigit(ch) && ch < 128) return ch;
                    if (ch == '@' && !text.Contains("@")) return ch;
                    if ("!#$%&'*+-/=?^_`{|}~".IndexOf(ch) >= 0) return ch;
                    if (ch == '.' && pos > 0 && text[pos - 1] != '.') return ch;
                    return (char)0;
                default:
                    return ch;
            }
        }

        void SetToCustomIfContentTypeIsNot(params ContentType[] allowed)
        {
            if (Array.IndexOf(allowed, m_ContentType) < 0) m_ContentType = ContentType.Custom;
        }

        public void ForceLabelUpdate() { UpdateLabel(); }

        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_InputType == InputType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null)
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected void SelectAll() { m_CaretPosition = m_Text.Length; m_CaretSelectPosition = 0; }

        public void ActivateInputField()
        {
            // Focus is taken at once here; Unity only flags the field and activates it in its next
            // LateUpdate. Unity also refuses when there is no textComponent or its font is
            // missing.
            if (!IsActive() || !IsInteractable() || m_AllowInput) return;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject && !es.alreadySelecting)
                es.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            m_OriginalText = m_Text;
            m_WasCanceled = false;
            SelectAll();
            UpdateLabel();
        }

        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (IsInteractable())
            {
                // Nothing in this stub sets m_WasCanceled, so the text never reverts to what it
                // was before editing; in Unity, Escape sets it. Unity also skips the end-edit
                // event when there is no textComponent.
                if (m_WasCanceled) text = m_OriginalText;
                m_CaretPosition = m_CaretSelectPosition = 0;
                m_OnEndEdit.Invoke(m_Text);
            }
            UpdateLabel();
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

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !isFocused)
                ActivateInputField();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Text == null) m_Text = string.Empty;
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
