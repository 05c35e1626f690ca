// Stand-in for Unity's UnityEngine.EventSystems (the engine is not available here): the event
// system with the standalone input module's mouse handling folded in, the handler interfaces,
// event data, ExecuteEvents and EventTrigger. The UI is a screen-space overlay: a Graphic with
// raycastTarget under an enabled Canvas is hit where its RectTransform's world corners (screen
// pixels) contain the pointer; later siblings and deeper children lie on top.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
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
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped here; Unity's BaseEventData keeps it and exposes
        /// the current input module and selected object through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }

        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public Vector2 screenPosition;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public bool useDragThreshold { get; set; } = true;
        internal GameObject pointerClick;
        // Overlay canvases take no camera.
        public Camera pressEventCamera => null;
        public bool IsPointerMoving() => delta.sqrMagnitude > 0f;
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T>(T handler, BaseEventData eventData);

        // Sends to every enabled handler on the object; true when there was one.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null)
                return false;
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
            {
                try
                {
                    functor(h, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        // Sends to the first object from root up its parents that handles T; returns that object.
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var target = GetEventHandler<T>(root);
            Execute(target, eventData, functor);
            return target;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root == null ? null : root.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0)
                    return t.gameObject;
            return null;
        }

        static List<T> Handlers<T>(GameObject go) =>
            go.GetComponents<Component>().Where(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>().ToList();
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        readonly PointerEventData[] pointers = new PointerEventData[3];
        readonly GameObject[] lastPress = new GameObject[3];
        GameObject selected;
        bool selecting;
        Vector2 lastPosition;

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        public int pixelDragThreshold { get; set; } = 10;
        public GameObject currentSelectedGameObject => selected;

        void OnEnable() => systems.Add(this);
        void OnDisable() => systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected)
        {
            // A call made while a selection is already being sent returns silently here; Unity
            // logs an error in that case.
            if (selecting || selected == this.selected)
                return;
            selecting = true;
            var data = new BaseEventData(this);
            ExecuteEvents.Execute<IDeselectHandler>(this.selected, data, (h, d) => h.OnDeselect(d));
            this.selected = selected;
            ExecuteEvents.Execute<ISelectHandler>(selected, data, (h, d) => h.OnSelect(d));
            selecting = false;
        }

        /// <summary>
        /// Casts at the current mouse position when called; Unity instead answers from the input
        /// module's pointer data of its last update, that is, whether that data has an entered
        /// object.
        /// </summary>
        public bool IsPointerOverGameObject() => RaycastAll(Input.mousePosition).Count > 0;

        // The UI objects under a screen point, topmost first.
        internal static List<GameObject> RaycastAll(Vector2 position)
        {
            var hits = new List<GameObject>();
            // Every enabled Canvas is tested with no GraphicRaycaster needed, and a Graphic counts
            // on its rectangle alone; in Unity a canvas needs a GraphicRaycaster, and raycast
            // filters such as masks can reject a hit.
            var canvases = GameObject.All.Where(g => g.InScene && g.transform.parent == null && g.activeSelf).Reverse()
                .Select(g => g.GetComponentInChildren<Canvas>()).Where(c => c != null).OrderByDescending(c => c.sortingOrder);
            foreach (var canvas in canvases)
                foreach (var t in canvas.transform.root.Tree().Reverse())
                {
                    var g = t.GetComponent<Graphic>();
                    if (g != null && g.raycastTarget && g.isActiveAndEnabled && Contains(t as RectTransform, position))
                    {
                        var c = t.GetComponentInParent<Canvas>();
                        if (c != null && c.isActiveAndEnabled)
                            hits.Add(t.gameObject);
                    }
                }
            return hits;
        }

        internal static bool Contains(RectTransform rt, Vector2 position)
        {
            if (rt == null)
                return false;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // Corners 0 and 2 are taken as an axis-aligned box, so a rotated rectangle is tested
            // by its bounds; Unity tests the point in the rectangle's own local space.
            return position.x >= corners[0].x && position.x <= corners[2].x && position.y >= corners[0].y && position.y <= corners[2].y;
        }

        internal static GameObject Raycast(Vector2 position) => RaycastAll(position).FirstOrDefault();

        // The mouse as Unity's StandaloneInputModule handles it: enter/exit, press, release, click,
        // drag (past the threshold), drop and scroll, each to the handler found from the object hit
        // up its parents.
        void Update()
        {
            // Only the mouse is handled: unlike Unity's StandaloneInputModule there is no touch,
            // no move, submit or cancel from keys or gamepad, and no update-selected event to the
            // selected object.
            if (current != this)
                return;
            Vector2 position = Input.mousePosition;
            var hit = Raycast(position);
            var delta = position - lastPosition;
            lastPosition = position;
            for (int b = 0; b < 3; b++)
            {
                var data = pointers[b] ?? (pointers[b] = new PointerEventData(this) { button = (PointerEventData.InputButton)b });
                data.position = position;
                data.delta = delta;
                data.scrollDelta = b == 0 ? Input.mouseScrollDelta : Vector2.zero;
                data.pointerCurrentRaycast = new RaycastResult { gameObject = hit, screenPosition = position };
                if (Input.GetMouseButtonDown(b))
                    Press(data, hit);
                if (Input.GetMouseButtonUp(b))
                    Release(data, hit);
                else if (Input.GetMouseButton(b))
                    Drag(data);
            }
            var mouse = pointers[0];
            EnterExit(mouse, hit);
            if (mouse.scrollDelta.sqrMagnitude > 0f)
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(hit, mouse, (h, d) => h.OnScroll((PointerEventData)d));
        }

        void Press(PointerEventData data, GameObject hit)
        {
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = data.position;
            data.pointerPressRaycast = data.pointerCurrentRaycast;
            // Only a left press can clear the selection here; Unity's standalone module does this
            // on right and middle presses as well.
            if (data.button == PointerEventData.InputButton.Left)
                DeselectIfSelectionChanged(hit);
            data.pointerClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
            var press = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(hit, data, (h, d) => h.OnPointerDown((PointerEventData)d)) ?? data.pointerClick;
            float time = Time.unscaledTime;
            data.clickCount = press != null && press == lastPress[(int)data.button] && time - data.clickTime < 0.3f ? data.clickCount + 1 : 1;
            data.clickTime = time;
            lastPress[(int)data.button] = press;
            data.pointerPress = press;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(hit);
            ExecuteEvents.Execute<IInitializePotentialDragHandler>(data.pointerDrag, data, (h, d) => h.OnInitializePotentialDrag((PointerEventData)d));
        }

        void Release(PointerEventData data, GameObject hit)
        {
            ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, data, (h, d) => h.OnPointerUp((PointerEventData)d));
            if (data.pointerClick != null && data.pointerClick == ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit) && data.eligibleForClick)
                ExecuteEvents.Execute<IPointerClickHandler>(data.pointerClick, data, (h, d) => h.OnPointerClick((PointerEventData)d));
            else if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.ExecuteHierarchy<IDropHandler>(hit, data, (h, d) => h.OnDrop((PointerEventData)d));
            data.eligibleForClick = false;
            data.pointerPress = data.pointerClick = null;
            if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.Execute<IEndDragHandler>(data.pointerDrag, data, (h, d) => h.OnEndDrag((PointerEventData)d));
            data.dragging = false;
            data.pointerDrag = null;
        }

        void Drag(PointerEventData data)
        {
            // Cursor lock is not checked; Unity's module also skips dragging while the cursor is
            // locked.
            if (!data.IsPointerMoving() || data.pointerDrag == null)
                return;
            if (!data.dragging && (!data.useDragThreshold || (data.pressPosition - data.position).sqrMagnitude >= pixelDragThreshold * pixelDragThreshold))
            {
                ExecuteEvents.Execute<IBeginDragHandler>(data.pointerDrag, data, (h, d) => h.OnBeginDrag((PointerEventData)d));
                data.dragging = true;
            }
            if (!data.dragging)
                return;
            if (data.pointerPress != data.pointerDrag)
            {
                ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, data, (h, d) => h.OnPointerUp((PointerEventData)d));
                data.eligibleForClick = false;
                data.pointerPress = null;
            }
            ExecuteEvents.Execute<IDragHandler>(data.pointerDrag, data, (h, d) => h.OnDrag((PointerEventData)d));
        }

        // Exit to the objects left, enter to the objects newly under the pointer (with their parents).
        void EnterExit(PointerEventData data, GameObject hit)
        {
            if (hit == data.pointerEnter)
                return;
            var before = Chain(data.pointerEnter);
            var after = Chain(hit);
            foreach (var go in before.Where(g => !after.Contains(g)))
                ExecuteEvents.Execute<IPointerExitHandler>(go, data, (h, d) => h.OnPointerExit((PointerEventData)d));
            data.pointerEnter = hit;
            foreach (var go in after.Where(g => !before.Contains(g)))
                ExecuteEvents.Execute<IPointerEnterHandler>(go, data, (h, d) => h.OnPointerEnter((PointerEventData)d));
        }

        static List<GameObject> Chain(GameObject go)
        {
            var list = new List<GameObject>();
            for (var t = go == null ? null : go.transform; t != null; t = t.parent)
                list.Add(t.gameObject);
            return list;
        }

        void DeselectIfSelectionChanged(GameObject hit)
        {
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(hit) != selected)
                SetSelectedGameObject(null);
        }

        // A left click on the object as the pointer would make it, at the middle of its rectangle
        // (the console's `click`); false when nothing there handles a press or click.
        internal static bool Click(GameObject target)
        {
            var system = current;
            var corners = new Vector3[4];
            (target.transform as RectTransform)?.GetWorldCorners(corners);
            var data = new PointerEventData(system) { position = (corners[0] + corners[2]) / 2f, eligibleForClick = true, clickCount = 1, clickTime = Time.unscaledTime };
            data.pressPosition = data.position;
            data.pointerCurrentRaycast = data.pointerPressRaycast = new RaycastResult { gameObject = target, screenPosition = data.position };
            system?.DeselectIfSelectionChanged(target);
            var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            data.pointerPress = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(target, data, (h, d) => h.OnPointerDown((PointerEventData)d)) ?? click;
            ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, data, (h, d) => h.OnPointerUp((PointerEventData)d));
            ExecuteEvents.Execute<IPointerClickHandler>(click, data, (h, d) => h.OnPointerClick((PointerEventData)d));
            return data.pointerPress != null;
        }
    }

    public enum EventTriggerType
    {
        PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected, Select,
        Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel
    }

    /// <summary>
    /// Handler interfaces for UpdateSelected, Move, Submit and Cancel are not implemented here, so
    /// entries with those IDs never fire; Unity's EventTrigger handles all four.
    /// </summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler,
        IScrollHandler, ISelectHandler, IDeselectHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        void Fire(EventTriggerType id, BaseEventData eventData)
        {
            // A null callback throws here, while Unity skips it; under ExecuteEvents.Execute the
            // exception is logged and later entries in the list do not run.
            foreach (var e in triggers.ToArray())
                if (e.eventID == id)
                    e.callback.Invoke(eventData);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => Fire(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerExit(PointerEventData eventData) => Fire(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerDown(PointerEventData eventData) => Fire(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Fire(EventTriggerType.PointerUp, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Fire(EventTriggerType.PointerClick, eventData);
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => Fire(EventTriggerType.InitializePotentialDrag, eventData);
        public virtual void OnBeginDrag(PointerEventData eventData) => Fire(EventTriggerType.BeginDrag, eventData);
        public virtual void OnDrag(PointerEventData eventData) => Fire(EventTriggerType.Drag, eventData);
        public virtual void OnEndDrag(PointerEventData eventData) => Fire(EventTriggerType.EndDrag, eventData);
        public virtual void OnDrop(PointerEventData eventData) => Fire(EventTriggerType.Drop, eventData);
        public virtual void OnScroll(PointerEventData eventData) => Fire(EventTriggerType.Scroll, eventData);
        public virtual void OnSelect(BaseEventData eventData) => Fire(EventTriggerType.Select, eventData);
        public virtual void OnDeselect(BaseEventData eventData) => Fire(EventTriggerType.Deselect, eventData);
    }
}

namespace UnityEngine
{
    public static class RectTransformUtility
    {
        // UI world space is screen pixels here, so the camera (null for an overlay canvas) is not needed.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null) =>
            EventSystems.EventSystem.Contains(rect, screenPoint);
    }
}
