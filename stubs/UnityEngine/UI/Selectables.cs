// Stand-in for Unity's UI controls (the engine is not available here): Selectable, Button, Toggle,
// Slider, Scrollbar, Dropdown and InputField with their values, events and pointer handling as
// Unity's (a Behaviour that is disabled or inactive gets no events; see ExecuteEvents).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Unlike Unity, setting this to false here leaves the control selected if it was; Unity
        /// clears the EventSystem selection then.
        /// </summary>
        public bool interactable { get; set; } = true;

        /// <summary>
        /// Only the flag counts in this stub; Unity also returns false when an enclosing
        /// CanvasGroup blocks interaction.
        /// </summary>
        public virtual bool IsInteractable() => interactable;

        public virtual void Select()
        {
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable())
                Select();
        }

        /// <summary>
        /// Both are empty in this stub, so selecting changes nothing visible; in Unity they move
        /// the control into or out of its selected transition state, such as its colour tint.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    /// <summary>
    /// Unlike Unity's Button, this stub has no submit handler, so a submit event on the selected
    /// button does not raise onClick.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
                onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        bool on;

        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => on;
            set
            {
                if (on == value)
                    return;
                on = value;
                onValueChanged.Invoke(on);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
                isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        float current;

        public SliderEvent onValueChanged = new SliderEvent();
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }

        public virtual float value
        {
            get => wholeNumbers ? Mathf.Round(current) : current;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers)
                    v = Mathf.Round(v);
                if (current == v)
                    return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        float current;
        float handleSize = 0.2f;

        public ScrollEvent onValueChanged = new ScrollEvent();
        public float size { get => handleSize; set => handleSize = Mathf.Clamp01(value); }

        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp01(value);
                if (current == v)
                    return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    // The drop-down list itself is not shown: a choice is made with the console's `choose`.
    public class Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image)
            {
                this.text = text;
                this.image = image;
            }

            public string text { get; set; }
            public Sprite image { get; set; }
        }

        int current;

        public Text captionText;
        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options { get; set; } = new List<OptionData>();

        public int value
        {
            get => current;
            set
            {
                if (value == current || options.Count == 0)
                    return;
                current = Mathf.Clamp(value, 0, options.Count - 1);
                RefreshShownValue();
                onValueChanged.Invoke(current);
            }
        }

        public void RefreshShownValue()
        {
            var data = options.Count > 0 ? options[Mathf.Clamp(current, 0, options.Count - 1)] : null;
            if (captionText != null)
                captionText.text = data?.text ?? "";
        }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
            RefreshShownValue();
        }

        public void Show() { }
        public void Hide() { }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
                Show();
        }
    }

    // Focus comes in the LateUpdate after ActivateInputField, as in Unity; while focused, typed
    // characters and Backspace edit the text, and Return/Enter (or Escape, restoring the text) end
    // the edit. Ending it, also by losing the selection or being disabled, raises onEndEdit.
    public class InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        string current = "", original = "";
        bool focused, activateNext;

        public Text textComponent;
        public Graphic placeholder;
        public bool readOnly;
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public bool isFocused => focused;

        public string text
        {
            get => current;
            set
            {
                value = value ?? "";
                if (current == value)
                    return;
                current = value;
                UpdateLabel();
                onValueChanged.Invoke(current);
            }
        }

        void UpdateLabel()
        {
            if (textComponent != null)
                textComponent.text = current;
            if (placeholder != null)
                placeholder.enabled = current.Length == 0;
        }

        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable())
                activateNext = true;
        }

        // Focuses at once (the console's `type`).
        internal void Activate()
        {
            activateNext = false;
            if (focused)
                return;
            focused = true;
            original = current;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField() => EndEdit(false);

        void EndEdit(bool cancel)
        {
            activateNext = false;
            if (!focused)
                return;
            focused = false;
            if (cancel)
                text = original;
            onEndEdit.Invoke(current);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (eventData.button == PointerEventData.InputButton.Left)
                ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();

        /// <summary>
        /// This stub reads Input.inputString and has no caret, character limit or validation:
        /// typing only appends, and Backspace only trims the end. Unity's InputField takes key
        /// events through Event.PopEvent and edits at a movable caret.
        /// </summary>
        void Update()
        {
            if (!focused)
                return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                EndEdit(false);
            else if (Input.GetKeyDown(KeyCode.Escape))
                EndEdit(true);
            else if (!readOnly && Input.GetKeyDown(KeyCode.Backspace) && current.Length > 0)
                text = current.Substring(0, current.Length - 1);
            else if (!readOnly && Input.inputString.Length > 0)
                text = current + Input.inputString;
        }

        void LateUpdate()
        {
            if (activateNext)
                Activate();
        }

        void OnDisable() => EndEdit(false);
    }
}
