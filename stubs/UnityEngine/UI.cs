// Stand-in for the Unity engine (host program): its UI (UnityEngine.UI), events, pointer
// interfaces and TextMesh Pro's two components. Only the members the project calls.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var call in _calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
    }

    public class Text : Graphic
    {
        [SerializeField] private string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    public class Image : Graphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Math.Clamp(value, 0f, 1f); }
    }

    /// <summary>Only assigned whole by the project; its colours are not modelled.</summary>
    public struct ColorBlock { }

    public class Selectable : MonoBehaviour
    {
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private ColorBlock m_Colors;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        [SerializeField] private bool m_IsOn;
        public UnityEvent<bool> onValueChanged { get; set; } = new UnityEvent<bool>();

        /// <summary>Raises onValueChanged only when the value changes.</summary>
        public bool isOn
        {
            get => m_IsOn;
            set { if (m_IsOn == value) return; m_IsOn = value; onValueChanged.Invoke(value); }
        }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        public UnityEvent<int> onValueChanged { get; set; } = new UnityEvent<int>();

        public List<OptionData> options { get => m_Options; set => m_Options = value ?? new List<OptionData>(); }

        /// <summary>Kept within the options; raises onValueChanged only when it changes.</summary>
        public int value
        {
            get => m_Value;
            set { if (value == m_Value || m_Options.Count == 0) return; SetValueWithoutNotify(value); onValueChanged.Invoke(m_Value); }
        }

        public void SetValueWithoutNotify(int input) => m_Value = Math.Clamp(input, 0, Math.Max(0, m_Options.Count - 1));
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; }
        public void AddOptions(List<OptionData> options) => m_Options.AddRange(options);
        /// <summary>
        /// Does nothing in this stub; in Unity it updates the dropdown's caption text and image to
        /// show the selected option.
        /// </summary>
        public void RefreshShownValue() { }
    }

    public class InputField : Selectable
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [SerializeField] private string m_Text = "";
        public OnValidateInput onValidateInput { get; set; }
        public UnityEvent<string> onValueChanged { get; set; } = new UnityEvent<string>();

        /// <summary>Raises onValueChanged when the text changes.</summary>
        public string text
        {
            get => m_Text;
            set { value ??= ""; if (m_Text == value) return; m_Text = value; onValueChanged.Invoke(value); }
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it makes this field the EventSystem's selected
        /// object.
        /// </summary>
        public void Select() { }

        /// <summary>Typing: the character goes through onValidateInput ('\0' drops it), then is appended.</summary>
        internal void Type(char c)
        {
            if (onValidateInput != null) c = onValidateInput(m_Text, m_Text.Length, c);
            if (c != '\0') text = m_Text + c;
        }
    }

    public class Slider : Selectable
    {
        [SerializeField] private float m_MaxValue = 1f, m_Value;
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; this.value = m_Value; } }
        /// <summary>
        /// Clamps to 0 through maxValue because this stub has no minValue, and it raises no event;
        /// Unity's Slider clamps to minValue through maxValue and invokes its onValueChanged when
        /// the value changes.
        /// </summary>
        public float value { get => m_Value; set => m_Value = Math.Clamp(value, 0f, Math.Max(0f, m_MaxValue)); }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        [UnityEngine.SerializeField] private string m_text = "";
        public string text { get => m_text; set => m_text = value ?? ""; }
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        [UnityEngine.SerializeField] private string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
