// Stand-in for UnityEngine.UI.Dropdown: the options list (text and image), value kept within the options (a change
// fires onValueChanged) and shown in the caption text and image. A click or submit shows the list (Show): a copy of
// the template with its Toggle item copied once per option (the item's Text shows the option), put on the dialog's
// canvas over the other controls (Unity draws it on a canvas sorted on top); a click on an item sets the value and
// hides the list.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            public string text { get { return m_Text; } set { m_Text = value; } }
            public Sprite image { get { return m_Image; } set { m_Image = value; } }
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
        }

        [Serializable]
        public class OptionDataList
        {
            [SerializeField] List<OptionData> m_Options = new List<OptionData>();
            public List<OptionData> options { get { return m_Options; } set { m_Options = value; } }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] RectTransform m_Template;
        [SerializeField] Text m_CaptionText;
        [SerializeField] Image m_CaptionImage;
        [SerializeField] Text m_ItemText;
        [SerializeField] Image m_ItemImage;
        [SerializeField] int m_Value;
        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        [SerializeField] float m_AlphaFadeSpeed = 0.15f;
        [NonSerialized] GameObject m_Dropdown;

        public RectTransform template { get { return m_Template; } set { m_Template = value; } }

        public Text captionText { get { return m_CaptionText; } set { m_CaptionText = value; RefreshShownValue(); } }
        public List<OptionData> options { get { return m_Options.options; } set { m_Options.options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        public int value { get { return m_Value; } set { Set(value); } }

        void Set(int value, bool sendCallback = true)
        {
            if (value == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(value, 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Value);
        }

        protected override void Start()
        {
            base.Start();
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            OptionData data = options.Count > 0 ? options[Mathf.Clamp(m_Value, 0, options.Count - 1)] : null;
            if (m_CaptionText != null)
                m_CaptionText.text = data != null && data.text != null ? data.text : "";
            if (m_CaptionImage != null)
            {
                m_CaptionImage.sprite = data != null ? data.image : null;
                m_CaptionImage.enabled = m_CaptionImage.sprite != null;
            }
        }

        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Template == null || m_Dropdown != null) return;
            // The list appears at once, with no fade-in and no blocker behind it, so a click
            // outside the list does not close it as it does in Unity.
            m_Dropdown = Instantiate(m_Template.gameObject, m_Template.parent, false);
            m_Dropdown.name = "Dropdown List";
            m_Dropdown.SetActive(true);
            m_Dropdown.transform.SetParent(GetComponentInParent<Canvas>().transform, true);
            var item = m_Dropdown.GetComponentInChildren<Toggle>(true);
            Vector3 first = item.transform.localPosition;
            float height = ((RectTransform)item.transform).rect.height;
            for (int i = 0; i < options.Count; i++)
            {
                var toggle = i == 0 ? item : Instantiate(item, item.transform.parent, false);
                toggle.transform.localPosition = first - new Vector3(0f, height * i, 0f);
                // Only the option's text is put on the item; Unity also shows the option's image
                // through m_ItemImage.
                toggle.GetComponentInChildren<Text>(true).text = options[i].text;
                toggle.SetIsOnWithoutNotify(i == m_Value);
                int index = i;
                toggle.onValueChanged.AddListener(on => { value = index; Hide(); });
            }
        }

        public void Hide()
        {
            // The list is destroyed at once; Unity fades it out over m_AlphaFadeSpeed and destroys
            // it afterwards.
            if (m_Dropdown != null) Destroy(m_Dropdown);
            m_Dropdown = null;
        }

        protected override void OnDisable()
        {
            Hide();
            base.OnDisable();
        }

        public virtual void OnPointerClick(PointerEventData eventData) { Show(); }
        public virtual void OnSubmit(BaseEventData eventData) { Show(); }
    }
}
