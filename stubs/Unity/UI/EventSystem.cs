// Stand-in for UnityEngine.EventSystems (Unity UI package): the EventSystem with its selection, the pointer event data,
// the handler interfaces, and a StandaloneInputModule that turns the Input mouse state into pointer events
// (enter/exit, down/up/click, drag, scroll) on the topmost raycast target of the enabled GraphicRaycasters.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    /// <summary>The base of the UI components (Graphic, Selectable, layout...): a MonoBehaviour with overridable messages.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() => isActiveAndEnabled;

        /// <summary>UI components live on a RectTransform; the event system and its input module don't need one.</summary>
        internal virtual bool NeedsRect => true;

        internal override void OnAttached()
        {
            if (NeedsRect)
            {
                UIUtil.EnsureRect(this);
            }
        }
    }

    public class BaseEventData
    {
        readonly EventSystem m_eventSystem;

        public BaseEventData(EventSystem eventSystem) => m_eventSystem = eventSystem;

        public bool used { get; private set; }
        public void Reset() => used = false;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public bool eligibleForClick { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public List<GameObject> hovered { get; } = new List<GameObject>();
        public bool IsPointerMoving() => delta.sqrMagnitude > 0f;
    }

    /// <summary>Sends events to handlers: the first object up the hierarchy that has one, as Unity's ExecuteEvents does.</summary>
    internal static class Dispatch
    {
        public static GameObject GetEventHandler<T>(GameObject go) where T : IEventSystemHandler
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                if (Has<T>(t.gameObject))
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        static bool Has<T>(GameObject go)
        {
            foreach (var c in go.GetComponents<T>())
            {
                if (!(c is Behaviour b) || b.isActiveAndEnabled)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Execute<T>(GameObject go, Action<T> call) where T : IEventSystemHandler
        {
            if (go == null)
            {
                return false;
            }
            bool any = false;
            foreach (var c in go.GetComponents<T>())
            {
                if (c is Behaviour b && !b.isActiveAndEnabled)
                {
                    continue;
                }
                any = true;
                try
                {
                    call(c);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return any;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call) where T : IEventSystemHandler
        {
            GameObject target = GetEventHandler<T>(go);
            Execute(target, call);
            return target;
        }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        GameObject m_selected;
        bool m_selecting;

        public static EventSystem current
        {
            get => s_systems.Count > 0 ? s_systems[0] : null;
            set
            {
                // This stub ignores an EventSystem that is not in the enabled list and logs
                // nothing, whereas Unity logs an error when current is set to an unknown
                // EventSystem.
                if (value != null && s_systems.Remove(value))
                {
                    s_systems.Insert(0, value);
                }
            }
        }

        public int pixelDragThreshold { get; set; } = 10;
        public GameObject currentSelectedGameObject => m_selected;
        public bool alreadySelecting => m_selecting;
        /// <summary>
        /// This stub always returns true, while Unity's isFocused follows the application's focus.
        /// </summary>
        public bool isFocused => true;

        internal override bool NeedsRect => false;

        protected override void OnEnable() => s_systems.Add(this);
        protected override void OnDisable() => s_systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_selecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == m_selected)
            {
                return;
            }
            m_selecting = true;
            try
            {
                var old = m_selected;
                m_selected = selected;
                Dispatch.Execute<IDeselectHandler>(old, h => h.OnDeselect(pointer));
                Dispatch.Execute<ISelectHandler>(selected, h => h.OnSelect(pointer));
            }
            finally
            {
                m_selecting = false;
            }
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        /// <summary>
        /// This stub ignores pointerId and makes a fresh raycast at the mouse position, whereas
        /// Unity asks the current input module about the pointer data it last stored for that id.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => GraphicRaycaster.RaycastTop(Input.mousePosition) != null;

        protected virtual void Update()
        {
            if (current != this)
            {
                return;
            }
            if (m_selected != null && !m_selected)
            {
                m_selected = null;
            }
            // This stub processes only an enabled BaseInputModule on this object and has no
            // ShouldActivateModule or ActivateModule step, whereas Unity ticks every input module
            // on the object and activates the first one that should run.
            if (TryGetComponent(out BaseInputModule module) && module.enabled)
            {
                module.Process();
            }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        internal override bool NeedsRect => false;
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
    }

    /// <summary>The mouse's left button as pointer events on the topmost raycast target.</summary>
    public class StandaloneInputModule : BaseInputModule
    {
        PointerEventData m_pointer;
        Vector2 m_last;

        /// <summary>
        /// Unlike Unity's StandaloneInputModule, this one reads only the left mouse button. It has
        /// no touch input and no right or middle button, and it sends no Move, Submit or Cancel
        /// events from the keyboard or axes.
        /// </summary>
        public override void Process()
        {
            var es = eventSystem;
            var e = m_pointer ??= new PointerEventData(es) { pointerId = -1 };
            Vector2 pos = Input.mousePosition;
            e.delta = pos - m_last;
            m_last = pos;
            e.position = pos;
            e.button = PointerEventData.InputButton.Left;
            e.Reset();
            GameObject over = GraphicRaycaster.RaycastTop(pos);

            if (Input.GetMouseButtonDown(0))
            {
                e.pressPosition = pos;
                e.eligibleForClick = true;
                e.dragging = false;
                e.useDragThreshold = true;
                GameObject selectable = Dispatch.GetEventHandler<ISelectHandler>(over);
                if (selectable != es.currentSelectedGameObject && !es.alreadySelecting)
                {
                    es.SetSelectedGameObject(null, e);
                }
                GameObject press = Dispatch.ExecuteHierarchy<IPointerDownHandler>(over, h => h.OnPointerDown(e))
                    ?? Dispatch.GetEventHandler<IPointerClickHandler>(over);
                e.pointerPress = press;
                e.rawPointerPress = over;
                e.clickTime = Time.unscaledTime;
                e.pointerDrag = Dispatch.GetEventHandler<IDragHandler>(over);
                Dispatch.Execute<IInitializePotentialDragHandler>(e.pointerDrag, h => h.OnInitializePotentialDrag(e));
            }

            HandleEnterExit(e, over);

            if (e.pointerDrag != null && Input.GetMouseButton(0))
            {
                if (!e.dragging && (!e.useDragThreshold || (pos - e.pressPosition).sqrMagnitude >= es.pixelDragThreshold * es.pixelDragThreshold))
                {
                    Dispatch.Execute<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e));
                    e.dragging = true;
                    e.eligibleForClick = false;
                }
                if (e.dragging && e.IsPointerMoving())
                {
                    Dispatch.Execute<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
                }
            }

            if (Input.GetMouseButtonUp(0))
            {
                Dispatch.Execute<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
                GameObject click = Dispatch.GetEventHandler<IPointerClickHandler>(over);
                if (e.pointerPress != null && e.pointerPress == click && e.eligibleForClick)
                {
                    // In this stub clickCount only grows and is never reset. Unity adds one only
                    // when the press comes within 0.3 seconds of the last click and otherwise
                    // starts again at 1.
                    e.clickCount++;
                    Dispatch.Execute<IPointerClickHandler>(click, h => h.OnPointerClick(e));
                }
                if (e.dragging)
                {
                    Dispatch.Execute<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e));
                }
                e.pointerPress = null;
                e.rawPointerPress = null;
                e.pointerDrag = null;
                e.dragging = false;
                e.eligibleForClick = false;
            }

            Vector2 scroll = Input.mouseScrollDelta;
            if (scroll.sqrMagnitude > 0f)
            {
                e.scrollDelta = scroll;
                Dispatch.ExecuteHierarchy<IScrollHandler>(over, h => h.OnScroll(e));
            }
        }

        /// <summary>Exit for the objects the pointer left, enter for the ones it entered (sharing parents stay entered).</summary>
        static void HandleEnterExit(PointerEventData e, GameObject over)
        {
            if (over == e.pointerEnter && (over == null || over))
            {
                return;
            }
            var now = new List<GameObject>();
            for (var t = over != null ? over.transform : null; t != null; t = t.parent)
            {
                now.Add(t.gameObject);
            }
            foreach (var go in e.hovered.ToArray())
            {
                if (!now.Contains(go))
                {
                    e.hovered.Remove(go);
                    if (go)
                    {
                        Dispatch.Execute<IPointerExitHandler>(go, h => h.OnPointerExit(e));
                    }
                }
            }
            e.pointerEnter = over;
            for (int i = now.Count - 1; i >= 0; i--)
            {
                if (!e.hovered.Contains(now[i]))
                {
                    e.hovered.Add(now[i]);
                    Dispatch.Execute<IPointerEnterHandler>(now[i], h => h.OnPointerEnter(e));
                }
            }
        }
    }
}
