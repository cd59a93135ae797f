// Stand-in for the Unity engine (not the engine): UnityEngine.EventSystems (event system, pointer data, handler interfaces, raycasts against canvas rects).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    /// <summary>One hit of a UI raycast.</summary>
    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float index;
        public int depth;
        public int sortingOrder;
    }

    /// <summary>A pointer event: where, which button, and the object it was pressed on.</summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public const int kMouseLeftId = -1;

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerPress { get; set; }
        public int pointerId { get; set; } = kMouseLeftId;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }
    }

    /// <summary>Sends an event to the handlers of one object, or of the first object up the
    /// hierarchy that has one; a handler on a disabled behaviour is skipped, as the engine does.</summary>
    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        private static void Handlers<T>(GameObject go, List<T> into) where T : IEventSystemHandler
        {
            into.Clear();
            if (go == null || !go.activeInHierarchy) return;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (!(c is T handler)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                into.Add(handler);
            }
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            var list = new List<T>();
            Handlers(go, list);
            return list.Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            }
            return null;
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var list = new List<T>();
            Handlers(target, list);
            foreach (T handler in list)
            {
                try
                {
                    functor(handler, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return list.Count > 0;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            if (handler != null) Execute(handler, eventData, callbackFunction);
            return handler;
        }

        /// <summary>
        /// A data object of the wrong type becomes null here, and the handler still runs with it;
        /// Unity's ExecuteEvents throws an ArgumentException when the event data is not of the
        /// expected type.
        /// </summary>
        private static T Cast<T>(BaseEventData data) where T : BaseEventData { return data as T; }

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(Cast<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(Cast<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(Cast<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(Cast<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(Cast<PointerEventData>(d));
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
    }

    /// <summary>The event system: the selected object, the drag threshold, and raycasts through
    /// every active raycaster. The first one enabled is current.</summary>
    public partial class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        private GameObject selected;
        private bool selecting;

        public static EventSystem current
        {
            get { return Systems.Count > 0 ? Systems[0] : null; }
        }

        public int pixelDragThreshold { get; set; } = 10;
        public GameObject currentSelectedGameObject { get { return selected; } }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!Systems.Contains(this)) Systems.Add(this);
        }

        protected override void OnDisable()
        {
            Systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected) { SetSelectedGameObject(selected, new BaseEventData(this)); }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A call made while a selection change is already running returns silently here;
            // Unity's EventSystem also refuses it, but first logs an error.
            if (selecting || this.selected == selected) return;
            selecting = true;
            try
            {
                ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.deselectHandler);
                this.selected = selected;
                ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                selecting = false;
            }
        }

        /// <summary>Hits of every active raycaster, the nearest (highest sorting, last drawn) first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster raycaster in BaseRaycaster.All.ToArray())
            {
                if (raycaster == null || !raycaster.IsActive()) continue;
                raycaster.Raycast(eventData, raycastResults);
            }
            // Hits are ordered only by sorting order, then depth, then arrival index; Unity's
            // comparer first weighs camera depth, sort and render priorities and sorting layer,
            // and also compares distance, so hits from several cameras or layers can come out in
            // another order.
            raycastResults.Sort((a, b) =>
            {
                if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
                if (a.depth != b.depth) return b.depth.CompareTo(a.depth);
                return a.index.CompareTo(b.index);
            });
        }

        /// <summary>True when the pointer (the mouse) is over a raycast target of the UI.</summary>
        public bool IsPointerOverGameObject() { return IsPointerOverGameObject(PointerEventData.kMouseLeftId); }

        /// <summary>
        /// The answer comes from a fresh raycast at the mouse's current position, and the pointer
        /// id only labels the data; Unity asks the current input module whether that pointer's last
        /// event entered an object, and gives false when there is no input module.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            InputSystem.Mouse mouse = InputSystem.Mouse.current;
            if (mouse == null) return false;
            var data = new PointerEventData(this) { position = mouse.position.ReadValue(), pointerId = pointerId };
            var hits = new List<RaycastResult>();
            RaycastAll(data, hits);
            return hits.Count > 0;
        }

        internal static void ResetAll() { Systems.Clear(); }
    }

    public abstract partial class BaseInputModule : UIBehaviour { }

    /// <summary>Base of the raycasters; each active one is listed for EventSystem.RaycastAll.</summary>
    public abstract partial class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> All = new List<BaseRaycaster>();

        public abstract Camera eventCamera { get; }

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!All.Contains(this)) All.Add(this);
        }

        protected override void OnDisable()
        {
            All.Remove(this);
            base.OnDisable();
        }
    }

    /// <summary>
    /// Only five pointer events are routed; Unity's EventTrigger also has entries for drag, drop,
    /// scroll, select, move, submit and cancel.
    /// </summary>
    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4,
    }

    /// <summary>Routes each received pointer event to the entries of its type.</summary>
    public partial class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        private List<Entry> entries;

        public List<Entry> triggers
        {
            get { return entries ??= new List<Entry>(); }
            set { entries = value; }
        }

        private void Fire(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry e in triggers.ToArray())
            {
                if (e != null && e.eventID == id) e.callback?.Invoke(eventData);
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { Fire(EventTriggerType.PointerEnter, eventData); }
        public virtual void OnPointerExit(PointerEventData eventData) { Fire(EventTriggerType.PointerExit, eventData); }
        public virtual void OnPointerDown(PointerEventData eventData) { Fire(EventTriggerType.PointerDown, eventData); }
        public virtual void OnPointerUp(PointerEventData eventData) { Fire(EventTriggerType.PointerUp, eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { Fire(EventTriggerType.PointerClick, eventData); }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Hits the raycast-target graphics of its own canvas (not of a nested one) whose rect
    /// holds the screen point, inside their masks, where no CanvasGroup lets raycasts through.</summary>
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        private Canvas Canvas { get { return GetComponent<Canvas>(); } }

        public override Camera eventCamera
        {
            get
            {
                Canvas c = Canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                // For a world-space canvas with no camera set, this gives null; Unity falls back
                // to Camera.main there.
                return c.worldCamera;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = Canvas;
            if (c == null) return;
            Camera cam = eventCamera;
            int depth = 0;
            foreach (Graphic g in GetComponentsInChildren<Graphic>(false))
            {
                // Depth counts every listed graphic, skipped ones included; Unity uses the
                // renderer's absolute depth and skips graphics that were not drawn.
                depth++;
                if (!g.isActiveAndEnabled || !g.raycastTarget || g.rectTransform == null) continue;
                if (g.canvas != c) continue;
                if (!CanvasGroup.Allows(g.transform, true)) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                if (!InsideMasks(g.transform, eventData.position, cam)) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    depth = depth,
                    sortingOrder = SortingOrder(g.transform),
                    index = resultAppendList.Count,
                });
            }
        }

        /// <summary>The sorting order of the nearest canvas above that overrides sorting, else the root's.</summary>
        private static int SortingOrder(Transform t)
        {
            Canvas last = null;
            for (; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c == null || !c.enabled) continue;
                if (c.overrideSorting) return c.sortingOrder;
                last = c;
            }
            return last != null ? last.sortingOrder : 0;
        }

        private static bool InsideMasks(Transform t, Vector2 point, Camera cam)
        {
            for (Transform up = t.parent; up != null; up = up.parent)
            {
                bool clips = (up.GetComponent<Mask>() is Mask m && m.isActiveAndEnabled)
                    || (up.GetComponent<RectMask2D>() is RectMask2D r && r.isActiveAndEnabled);
                if (clips && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)up, point, cam)) return false;
            }
            return true;
        }
    }
}
