// Stand-in for the Unity engine: the UI controls that the game's menus and HUD use, their
// events, and the event system's selected control.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        List<Action> listeners = new List<Action>();

        public void AddListener(Action call) => listeners.Add(call);

        public void Invoke() => new List<Action>(listeners).ForEach(l => l());

        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent)MemberwiseClone();
            copy.listeners = new List<Action>(listeners);
            return copy;
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        List<Action<T0>> listeners = new List<Action<T0>>();

        public void AddListener(Action<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg) => new List<Action<T0>>(listeners).ForEach(l => l(arg));

        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent<T0>)MemberwiseClone();
            copy.listeners = new List<Action<T0>>(listeners);
            return copy;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public GameObject firstSelectedGameObject;

        void Awake() => current = this;

        void Start() => SetSelectedGameObject(firstSelectedGameObject, null);

        /// <summary>
        /// This stub only stores the selection and ignores the event data. Unity's EventSystem also
        /// sends deselect and select events to the controls involved.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
    }

    public class RawImage : Graphic { }

    public class Selectable : UIBehaviour { }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        public SliderEvent onValueChanged = new SliderEvent();
        public bool wholeNumbers;
        [SerializeField] float m_MinValue, m_MaxValue = 1, m_Value;

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }

        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }

        /// <summary>Clamped to the range (and whole numbers if set); a change calls onValueChanged.</summary>
        public float value { get => m_Value; set => Set(value); }

        void Set(float input)
        {
            var v = Mathf.Clamp(wholeNumbers ? Mathf.Round(input) : input, m_MinValue, m_MaxValue);
            if (v == m_Value)
                return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }
    }

    public class InputField : Selectable
    {
        /// <summary>
        /// This stub keeps the entered text in a field named value. Unity's InputField exposes it
        /// as the text property.
        /// </summary>
        public string value = "";
    }
}
