// Stand-in for UnityEngine.UI's controls (Unity UI package): Selectable (interactable, colours, navigation, selection),
// Button (onClick from a pointer click, a submit or a test's onClick.Invoke()) and Slider (clamped value, fill and
// handle anchors, pointer dragging). Transitions are kept as settings; nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Imitates Unity UI controls without drawing. Selectable tracks pointer and selection flags
    /// and asks the EventSystem to select it on a left press. Button raises onClick on a left click
    /// or a submit when it is active and interactable. Slider clamps its value, moves the fill and
    /// handle anchors, and maps pointer positions to a normalized value.
    /// </summary>
    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Automatic = 3 }

        public Mode mode { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler
    {
        bool m_interactable = true;

        public bool interactable
        {
            get => m_interactable;
            set
            {
                if (m_interactable == value)
                {
                    return;
                }
                m_interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject
                    && !EventSystem.current.alreadySelecting)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        protected bool isPointerInside { get; private set; }
        protected bool isPointerDown { get; private set; }
        protected bool hasSelection { get; private set; }

        /// <summary>Interactable, and no enclosing CanvasGroup turns interaction off.</summary>
        public virtual bool IsInteractable() => m_interactable && CanvasGroup.Allows(transform, false);

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es != null && !es.alreadySelecting)
            {
                es.SetSelectedGameObject(gameObject);
            }
        }

        protected override void OnDisable()
        {
            isPointerInside = false;
            isPointerDown = false;
            hasSelection = false;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
            isPointerDown = true;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                isPointerDown = false;
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => isPointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => isPointerInside = false;
        public virtual void OnSelect(BaseEventData eventData) => hasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => hasSelection = false;
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (IsActive() && IsInteractable())
            {
                onClick.Invoke();
            }
        }

        /// <summary>A left click on an active, interactable button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        /// <summary>
        /// Unlike Unity, no pressed-state transition follows a submit.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, TopToBottom = 3 }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        float m_value;
        float m_min;
        float m_max = 1f;
        /// <summary>
        /// This is never set, so values are never rounded; Unity exposes it as a settable
        /// wholeNumbers.
        /// </summary>
        bool m_wholeNumbers;
        RectTransform m_fillRect;
        RectTransform m_handleRect;
        Direction m_direction;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get => m_fillRect; set { m_fillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_handleRect; set { m_handleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_direction; set { m_direction = value; UpdateVisuals(); } }
        public float minValue { get => m_min; set { m_min = value; Set(m_value, true); } }
        public float maxValue { get => m_max; set { m_max = value; Set(m_value, true); } }
        public virtual float value { get => m_value; set => Set(value, true); }

        public float normalizedValue
        {
            get => Mathf.Approximately(m_min, m_max) ? 0f : Mathf.InverseLerp(m_min, m_max, m_value);
            set => this.value = Mathf.Lerp(m_min, m_max, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_min, m_max), Mathf.Max(m_min, m_max));
            if (m_wholeNumbers)
            {
                v = Mathf.Round(v);
            }
            if (m_value == v)
            {
                UpdateVisuals();
                return;
            }
            m_value = v;
            UpdateVisuals();
            if (sendCallback)
            {
                onValueChanged.Invoke(v);
            }
        }

        bool Reversed => m_direction == Direction.RightToLeft || m_direction == Direction.TopToBottom;
        int Axis => m_direction == Direction.LeftToRight || m_direction == Direction.RightToLeft ? 0 : 1;

        /// <summary>Places the fill and the handle by their anchors, as Unity's slider does.</summary>
        void UpdateVisuals()
        {
            float n = normalizedValue;
            // The fill always moves by its anchors; Unity sets fillAmount instead for a Filled
            // fill image.
            if (m_fillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (Reversed)
                {
                    SetAxis(ref min, Axis, 1f - n);
                }
                else
                {
                    SetAxis(ref max, Axis, n);
                }
                m_fillRect.anchorMin = min;
                m_fillRect.anchorMax = max;
            }
            if (m_handleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                float at = Reversed ? 1f - n : n;
                SetAxis(ref min, Axis, at);
                SetAxis(ref max, Axis, at);
                m_handleRect.anchorMin = min;
                m_handleRect.anchorMax = max;
            }
        }

        static void SetAxis(ref Vector2 v, int axis, float value)
        {
            if (axis == 0)
            {
                v.x = value;
            }
            else
            {
                v.y = value;
            }
        }

        void UpdateDrag(PointerEventData eventData)
        {
            // Unlike Unity, this keeps no pointer-to-handle offset and uses no press camera, so
            // the handle jumps to the pointer.
            RectTransform area = (m_handleRect != null ? m_handleRect.parent : m_fillRect != null ? m_fillRect.parent : null) as RectTransform;
            if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out Vector2 local))
            {
                return;
            }
            Rect r = area.rect;
            float size = Axis == 0 ? r.width : r.height;
            if (size <= 0f)
            {
                return;
            }
            float t = Mathf.Clamp01(((Axis == 0 ? local.x - r.xMin : local.y - r.yMin)) / size);
            normalizedValue = Reversed ? 1f - t : t;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
            {
                UpdateDrag(eventData);
            }
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
            {
                UpdateDrag(eventData);
            }
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }
}
