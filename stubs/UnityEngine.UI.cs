// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems) and the UIModule (Canvas, CanvasGroup, RectTransform), written from the plug-in's calls; not Unity's code.
// Nothing is drawn. RectTransform computes its rectangle from anchors, pivot and size like
// Unity's does (a root Canvas spans the screen), so screen-point tests work; the rest holds values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine {
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public partial class RectTransform : Transform {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition, _sizeDelta = new Vector2(100f, 100f);
        public static event Action<RectTransform> reapplyDrivenProperties;
        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        /// <summary>
        /// The setter drops value.z in this stub, whereas Unity also writes it to the local
        /// position's z.
        /// </summary>
        public Vector3 anchoredPosition3D { get => new Vector3(_anchoredPosition.x, _anchoredPosition.y, localPosition.z); set { _anchoredPosition = new Vector2(value.x, value.y); } }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        // Edges relative to the anchors, kept consistent with anchoredPosition and sizeDelta.
        public Vector2 offsetMin {
            get => new Vector2(_anchoredPosition.x - _sizeDelta.x * _pivot.x, _anchoredPosition.y - _sizeDelta.y * _pivot.y);
            set {
                Vector2 now = offsetMin, d = new Vector2(value.x - now.x, value.y - now.y);
                _sizeDelta = new Vector2(_sizeDelta.x - d.x, _sizeDelta.y - d.y);
                _anchoredPosition = new Vector2(_anchoredPosition.x + d.x * (1f - _pivot.x), _anchoredPosition.y + d.y * (1f - _pivot.y));
            }
        }
        public Vector2 offsetMax {
            get => new Vector2(_anchoredPosition.x + _sizeDelta.x * (1f - _pivot.x), _anchoredPosition.y + _sizeDelta.y * (1f - _pivot.y));
            set {
                Vector2 now = offsetMax, d = new Vector2(value.x - now.x, value.y - now.y);
                _sizeDelta = new Vector2(_sizeDelta.x + d.x, _sizeDelta.y + d.y);
                _anchoredPosition = new Vector2(_anchoredPosition.x + d.x * _pivot.x, _anchoredPosition.y + d.y * _pivot.y);
            }
        }
        public Object drivenByObject { get; set; }

        // The parent's rectangle: a RectTransform parent's rect; for a root Canvas (or a RectTransform
        // without a RectTransform parent) the screen.
        internal Vector2 ParentSize() {
            if (parent is RectTransform p) { Rect r = p.rect; return new Vector2(r.width, r.height); }
            var canvas = gameObject != null ? gameObject.GetComponent<Canvas>() : null;
            if (canvas != null && canvas.renderMode == RenderMode.WorldSpace) return new Vector2(0f, 0f);
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            return new Vector2(Screen.width / scale, Screen.height / scale);
        }
        private bool IsScreenRoot => !(parent is RectTransform) && gameObject != null && gameObject.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace;
        public Rect rect {
            get {
                if (IsScreenRoot) {
                    Vector2 s = ParentSize();
                    return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y);
                }
                Vector2 ps = ParentSize();
                float w = ps.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x, h = ps.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y;
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }
        // Where the pivot sits in screen pixels (y up), following the RectTransform parents up to
        // the screen; scale and rotation are not applied.
        internal Vector2 ScreenPivot() {
            if (IsScreenRoot) return new Vector2(_pivot.x * Screen.width, _pivot.y * Screen.height);
            if (parent is RectTransform p) {
                Rect pr = p.rect;
                Vector2 pp = p.ScreenPivot();
                float ax = _anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x, ay = _anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y;
                float scale = p.CanvasScale();
                return new Vector2(pp.x + (pr.x + pr.width * ax + _anchoredPosition.x) * scale, pp.y + (pr.y + pr.height * ay + _anchoredPosition.y) * scale);
            }
            return new Vector2(localPosition.x + _anchoredPosition.x, localPosition.y + _anchoredPosition.y);
        }
        internal float CanvasScale() {
            for (Transform t = this; t != null; t = t.parent) {
                var c = t.gameObject != null ? t.gameObject.GetComponent<Canvas>() : null;
                if (c != null && !(t.parent is RectTransform)) return c.scaleFactor > 0f ? c.scaleFactor : 1f;
            }
            return 1f;
        }
        public Rect ScreenRect() {
            Rect r = rect;
            Vector2 p = ScreenPivot();
            float s = CanvasScale();
            return new Rect(p.x + r.x * s, p.y + r.y * s, r.width * s, r.height * s);
        }
        public void GetLocalCorners(Vector3[] fourCornersArray) {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.x, r.y, 0f); fourCornersArray[1] = new Vector3(r.x, r.y + r.height, 0f);
            fourCornersArray[2] = new Vector3(r.x + r.width, r.y + r.height, 0f); fourCornersArray[3] = new Vector3(r.x + r.width, r.y, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray) {
            Rect r = ScreenRect();
            fourCornersArray[0] = new Vector3(r.x, r.y, 0f); fourCornersArray[1] = new Vector3(r.x, r.y + r.height, 0f);
            fourCornersArray[2] = new Vector3(r.x + r.width, r.y + r.height, 0f); fourCornersArray[3] = new Vector3(r.x + r.width, r.y, 0f);
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) {
            Vector2 ps = ParentSize();
            if (axis == Axis.Horizontal) _sizeDelta = new Vector2(size - ps.x * (_anchorMax.x - _anchorMin.x), _sizeDelta.y);
            else _sizeDelta = new Vector2(_sizeDelta.x, size - ps.y * (_anchorMax.y - _anchorMin.y));
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) {
            bool horizontal = edge == Edge.Left || edge == Edge.Right;
            float anchor = edge == Edge.Right || edge == Edge.Top ? 1f : 0f;
            if (horizontal) {
                _anchorMin = new Vector2(anchor, _anchorMin.y); _anchorMax = new Vector2(anchor, _anchorMax.y);
                _sizeDelta = new Vector2(size, _sizeDelta.y);
                _anchoredPosition = new Vector2(anchor == 0f ? inset + size * _pivot.x : -inset - size * (1f - _pivot.x), _anchoredPosition.y);
            } else {
                _anchorMin = new Vector2(_anchorMin.x, anchor); _anchorMax = new Vector2(_anchorMax.x, anchor);
                _sizeDelta = new Vector2(_sizeDelta.x, size);
                _anchoredPosition = new Vector2(_anchoredPosition.x, anchor == 0f ? inset + size * _pivot.y : -inset - size * (1f - _pivot.y));
            }
        }
        /// <summary>
        /// Does nothing in this stub, since rect is computed afresh on every read; Unity
        /// recalculates the rect transforms here.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }

    public static partial class RectTransformUtility {
        // Screen points are pixels with y from the bottom; cameras are not modelled, so every
        // canvas is treated as covering the screen the way an overlay canvas does.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) {
            if (rect == null) return false;
            Rect r = rect.ScreenRect();
            return screenPoint.x >= r.x && screenPoint.x <= r.x + r.width && screenPoint.y >= r.y && screenPoint.y <= r.y + r.height;
        }
        /// <summary>
        /// The offset is dropped in this stub, whereas Unity adjusts the tested rectangle by it.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset) => RectangleContainsScreenPoint(rect, screenPoint, cam);
        /// <summary>
        /// Always succeeds for a non-null rect here and ignores cam; Unity returns false when the
        /// screen ray misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) {
            localPoint = new Vector2(0f, 0f);
            if (rect == null) return false;
            Vector2 p = rect.ScreenPivot();
            float s = rect.CanvasScale();
            localPoint = new Vector2((screenPoint.x - p.x) / s, (screenPoint.y - p.y) / s);
            return true;
        }
        /// <summary>
        /// Camera and rectangle play no part beyond the null check: the screen point comes back
        /// with z 0, where Unity intersects the screen ray with the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint) {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, 0f);
            return rect != null;
        }
        /// <summary>
        /// Copies x and y in this stub even when a camera is given, whereas Unity then uses that
        /// camera's projection.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
        /// <summary>
        /// No pixel snapping in this stub, whereas Unity rounds to whole pixels on a pixel-perfect
        /// canvas.
        /// </summary>
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) => rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
        /// <summary>
        /// Returned unchanged in this stub, whereas Unity snaps it on a pixel-perfect canvas.
        /// </summary>
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas) => point;
        /// <summary>
        /// Only the transform's own rectangle is used here; Unity's bounds also enclose the
        /// rectangles of all its children.
        /// </summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) {
            var rt = trans as RectTransform;
            if (rt == null) return new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
            Rect r = rt.rect;
            return new Bounds(new Vector3(r.x + r.width * 0.5f, r.y + r.height * 0.5f, 0f), new Vector3(r.width, r.height, 0f));
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public bool overridePixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int targetDisplay { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => transform == null || !(transform.parent is RectTransform) || rootCanvas == this;
        public Canvas rootCanvas {
            get {
                Canvas root = this;
                for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent) {
                    var c = t.gameObject != null ? t.gameObject.GetComponent<Canvas>() : null;
                    if (c != null) root = c;
                }
                return root;
            }
        }
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);
        public float renderOrder => sortingOrder;
        public static event Action willRenderCanvases;
        public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();
        /// <summary>
        /// Null in this stub, whereas Unity returns its built-in default UI material.
        /// </summary>
        public static Material GetDefaultCanvasMaterial() => null;
    }

    public sealed partial class CanvasGroup : Behaviour {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed partial class CanvasRenderer : Component {
        private float alpha = 1f;
        private Color color = Color.white;
        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        public int materialCount { get; set; }
        public bool hasMoved => false;
        public void SetAlpha(float value) => alpha = value;
        public float GetAlpha() => alpha;
        public void SetColor(Color value) => color = value;
        public Color GetColor() => color;
        /// <summary>
        /// Only this renderer's own alpha here; Unity multiplies in the alphas of enclosing
        /// CanvasGroups.
        /// </summary>
        public float GetInheritedAlpha() => alpha;
        /// <summary>
        /// Clear, SetMaterial and SetTexture do nothing in this stub, where Unity updates what the
        /// renderer draws.
        /// </summary>
        public void Clear() { }
        public void SetMaterial(Material material, int index) { }
        public void SetTexture(Texture texture) { }
    }
}

namespace UnityEngine.EventSystems {
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6, Scroll = 7, UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11, InitializePotentialDrag = 12, BeginDrag = 13, EndDrag = 14, Submit = 15, Cancel = 16 }

    public abstract partial class AbstractEventData {
        public virtual bool used { get; private set; }
        public virtual void Use() => used = true;
        public virtual void Reset() => used = false;
    }

    public partial class BaseEventData : AbstractEventData {
        public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
        public EventSystem eventSystem { get; }
        public GameObject selectedObject { get => eventSystem != null ? eventSystem.currentSelectedGameObject : null; set => eventSystem?.SetSelectedGameObject(value, this); }
    }

    public partial class PointerEventData : BaseEventData {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject lastPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public bool eligibleForClick { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public Camera enterEventCamera => null;
        public Camera pressEventCamera => null;
        public List<GameObject> hovered { get; set; } = new List<GameObject>();
        public bool IsPointerMoving() => delta.x != 0f || delta.y != 0f;
        public bool IsScrolling() => scrollDelta.x != 0f || scrollDelta.y != 0f;
    }

    public abstract partial class UIBehaviour : MonoBehaviour {
        public virtual bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => this == null;
    }

    public partial class EventSystem : UIBehaviour {
        private static EventSystem _current;
        public static EventSystem current { get => _current; set => _current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public GameObject firstSelectedGameObject { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        /// <summary>
        /// Always false here, whereas Unity reports true while a selection change is under way.
        /// </summary>
        public bool alreadySelecting => false;
        public bool isFocused => true;
        protected virtual void OnEnable() { if (_current == null) _current = this; }
        protected virtual void OnDisable() { if (_current == this) _current = null; }
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) {
            // Unlike Unity, which stores the new selection only after the old object's OnDeselect,
            // this stub updates currentSelectedGameObject first, so deselect handlers already see
            // the new object; it also calls handlers on inactive or disabled components, which
            // Unity skips.
            if (currentSelectedGameObject == selected) return;
            var previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (previous != null) foreach (var h in previous.GetComponents<IDeselectHandler>()) h.OnDeselect(pointer);
            if (selected != null) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(pointer);
        }
        /// <summary>
        /// Always false in this stub, whereas Unity asks the current input module whether its last
        /// raycast hit a UI object.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
        public bool IsPointerOverGameObject(int pointerId) => false;
        /// <summary>
        /// Empty here, whereas Unity refreshes its list of input modules.
        /// </summary>
        public void UpdateModules() { }
        // Each frame the active input module on this object turns the pointer into UI events.
        protected virtual void Update() {
            if (_current != this) return;
            foreach (var module in GetComponents<BaseInputModule>()) if (module.isActiveAndEnabled) { module.Process(); break; }
        }
        // Every active raycaster's hits at the pointer, topmost first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) {
            raycastResults.Clear();
            foreach (var raycaster in Object.FindObjectsOfType<BaseRaycaster>()) if (raycaster.isActiveAndEnabled) raycaster.Raycast(eventData, raycastResults);
            // Only sortingOrder and then depth order the hits here; Unity's comparer also weighs
            // camera, sorting layer, render order and distance.
            raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth.CompareTo(a.depth));
        }
    }

    public partial struct RaycastResult {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public int depth, sortingOrder, index;
        public Vector2 screenPosition;
        public bool isValid => module != null && gameObject != null;
    }

    public abstract partial class BaseInputModule : UIBehaviour {
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        /// <summary>
        /// Empty, and StandaloneInputModule does not override it, so no pointer or keyboard events
        /// are produced in this stub; Unity's standalone module reads the input and dispatches
        /// them.
        /// </summary>
        public virtual void Process() { }
    }
    public partial class StandaloneInputModule : BaseInputModule { }
    public abstract partial class BaseRaycaster : UIBehaviour {
        public virtual void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }

    // Runs handlers on a GameObject's components, as a pointer or submit would.
    public static partial class ExecuteEvents {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler => (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static EventFunction<IPointerExitHandler> pointerExitHandler => (h, e) => h.OnPointerExit((PointerEventData)e);
        public static EventFunction<IPointerDownHandler> pointerDownHandler => (h, e) => h.OnPointerDown((PointerEventData)e);
        public static EventFunction<IPointerUpHandler> pointerUpHandler => (h, e) => h.OnPointerUp((PointerEventData)e);
        public static EventFunction<IPointerClickHandler> pointerClickHandler => (h, e) => h.OnPointerClick((PointerEventData)e);
        public static EventFunction<IBeginDragHandler> beginDragHandler => (h, e) => h.OnBeginDrag((PointerEventData)e);
        public static EventFunction<IDragHandler> dragHandler => (h, e) => h.OnDrag((PointerEventData)e);
        public static EventFunction<IEndDragHandler> endDragHandler => (h, e) => h.OnEndDrag((PointerEventData)e);
        public static EventFunction<IScrollHandler> scrollHandler => (h, e) => h.OnScroll((PointerEventData)e);
        public static EventFunction<ISubmitHandler> submitHandler => (h, e) => h.OnSubmit(e);
        public static EventFunction<ICancelHandler> cancelHandler => (h, e) => h.OnCancel(e);
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler {
            if (target == null) return false;
            var handlers = target.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
            // A handler that throws stops the remaining handlers and reaches the caller here;
            // Unity catches and logs each exception and carries on.
            foreach (var h in handlers) functor(h, eventData);
            return handlers.Length > 0;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }
        /// <summary>
        /// Counts every matching component, active or not, in this stub, whereas Unity counts only
        /// active, enabled ones; this also affects GetEventHandler.
        /// </summary>
        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => go != null && go.GetComponents<T>().Length > 0;
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }

    public partial class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IScrollHandler, ISelectHandler, IDeselectHandler, ISubmitHandler, ICancelHandler {
        public partial class TriggerEvent : UnityEvent<BaseEventData> { }
        public partial class Entry {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }
        private List<Entry> entries = new List<Entry>();
        public List<Entry> triggers { get => entries ??= new List<Entry>(); set => entries = value; }
        private void Execute(EventTriggerType id, BaseEventData eventData) {
            // Entries for UpdateSelected, Move and InitializePotentialDrag never fire here,
            // because this stub lacks the handler interfaces that Unity's EventTrigger implements
            // for them.
            foreach (var entry in triggers.ToArray()) if (entry != null && entry.eventID == id) entry.callback?.Invoke(eventData);
        }
        public virtual void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public virtual void OnBeginDrag(PointerEventData eventData) => Execute(EventTriggerType.BeginDrag, eventData);
        public virtual void OnDrag(PointerEventData eventData) => Execute(EventTriggerType.Drag, eventData);
        public virtual void OnEndDrag(PointerEventData eventData) => Execute(EventTriggerType.EndDrag, eventData);
        public virtual void OnDrop(PointerEventData eventData) => Execute(EventTriggerType.Drop, eventData);
        public virtual void OnScroll(PointerEventData eventData) => Execute(EventTriggerType.Scroll, eventData);
        public virtual void OnSelect(BaseEventData eventData) => Execute(EventTriggerType.Select, eventData);
        public virtual void OnDeselect(BaseEventData eventData) => Execute(EventTriggerType.Deselect, eventData);
        public virtual void OnSubmit(BaseEventData eventData) => Execute(EventTriggerType.Submit, eventData);
        public virtual void OnCancel(BaseEventData eventData) => Execute(EventTriggerType.Cancel, eventData);
    }
}

namespace UnityEngine.UI {
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }
        public virtual Material material { get; set; }
        public virtual Material defaultMaterial => null;
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas {
            get {
                for (Transform t = transform; t != null; t = t.parent) {
                    var c = t.gameObject != null ? t.gameObject.GetComponent<Canvas>() : null;
                    if (c != null) return c;
                }
                return null;
            }
        }
        public CanvasRenderer canvasRenderer => gameObject != null ? (gameObject.GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>()) : null;
        /// <summary>
        /// Always -1 in this stub, whereas Unity gives the graphic's drawing depth once the canvas
        /// has rendered it.
        /// </summary>
        public int depth => -1;
        /// <summary>
        /// The dirty and rebuild methods do nothing in this stub, whereas Unity queues the graphic
        /// for a layout or graphic rebuild.
        /// </summary>
        public virtual void SetAllDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }
        public virtual void Rebuild(CanvasUpdate update) { }
        /// <summary>
        /// Only the screen rectangle is tested here, with raycastPadding unused; Unity also
        /// consults masks and other raycast filters up the hierarchy.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => raycastTarget && isActiveAndEnabled && RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        // Fades finish at once: there is no frame-by-frame tween here.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a);
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha);
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer?.SetAlpha(alpha);
    }

    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public abstract partial class MaskableGraphic : Graphic {
        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
    }

    public partial class Image : MaskableGraphic {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        private Sprite _override;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => _override != null ? _override : sprite; set => _override = value; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        private float fill = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool useSpriteMesh { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        /// <summary>
        /// Always false here, whereas Unity reports whether the current sprite has a border.
        /// </summary>
        public bool hasBorder => false;
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
        public override void SetNativeSize() {
            var s = overrideSprite;
            // Uses the sprite's pixel size directly, whereas Unity divides it by the image's
            // pixels-per-unit ratio.
            if (s != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(s.rect.width, s.rect.height);
        }
    }

    public partial class RawImage : MaskableGraphic {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
        public override void SetNativeSize() {
            if (texture != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(texture.width * uvRect.width, texture.height * uvRect.height);
        }
    }

    public partial class Text : MaskableGraphic {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool alignByGeometry { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// Estimated from character count, font size and GUIStyle.CharWidth, and from line count
        /// for the height; Unity measures the laid-out text with the font.
        /// </summary>
        public float preferredWidth => Mathf.Ceil((text ?? "").Length * fontSize * GUIStyle.CharWidth);
        public float preferredHeight => (text ?? "").Split('\n').Length * fontSize * GUIStyle.LineFactor;
    }

    public partial struct ColorBlock {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public partial struct Navigation {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        private bool _interactable = true;
        public bool interactable { get => _interactable; set => _interactable = value; }
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// Always empty in this stub, whereas Unity lists every active Selectable.
        /// </summary>
        public static Selectable[] allSelectablesArray => new Selectable[0];
        // Interactable only when no CanvasGroup above it says otherwise.
        public virtual bool IsInteractable() {
            if (!_interactable) return false;
            for (Transform t = transform; t != null; t = t.parent) {
                foreach (var g in t.gameObject != null ? t.gameObject.GetComponents<CanvasGroup>() : new CanvasGroup[0]) {
                    if (g.enabled && !g.interactable) return false;
                    if (g.enabled && g.ignoreParentGroups) return true;
                }
            }
            return true;
        }
        public virtual void Select() { if (EventSystem.current != null && gameObject != null) EventSystem.current.SetSelectedGameObject(gameObject); }
        /// <summary>
        /// These handlers do nothing in this stub; Unity's Selectable selects the object on a left
        /// press and runs its colour or sprite transition on enter, exit, press and release.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler {
        public partial class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent clicked = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => clicked; set => clicked = value; }
        // A left click (or a submit) on an active, interactable button invokes onClick.
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData == null || eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
        private void Press() { if (IsActive() && IsInteractable()) clicked?.Invoke(); }
    }

    public partial class Toggle : Selectable, IPointerClickHandler, ISubmitHandler {
        public partial class ToggleEvent : UnityEvent<bool> { }
        private bool on;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged?.Invoke(on); } }
        public void SetIsOnWithoutNotify(bool value) => on = value;
        /// <summary>
        /// Any mouse button toggles here, whereas Unity's Toggle reacts only to the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
    }

    public partial class Slider : Selectable {
        public partial class SliderEvent : UnityEvent<float> { }
        private float current;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float value {
            get => current;
            set {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.Round(v);
                if (v == current) return;
                current = v; onValueChanged?.Invoke(v);
            }
        }
        public float normalizedValue { get => maxValue == minValue ? 0f : (current - minValue) / (maxValue - minValue); set => this.value = minValue + (maxValue - minValue) * value; }
        /// <summary>
        /// Clamps but does not round for wholeNumbers in this stub, unlike Unity, which rounds here
        /// too.
        /// </summary>
        public void SetValueWithoutNotify(float input) => current = Mathf.Clamp(input, minValue, maxValue);
    }

    public partial class LayoutElement : UIBehaviour {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
        public virtual int layoutPriority { get; set; } = 1;
    }

    public abstract partial class LayoutGroup : UIBehaviour {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
        // The children a layout places: active RectTransforms not marked ignoreLayout.
        protected List<RectTransform> rectChildren {
            get {
                var list = new List<RectTransform>();
                foreach (Transform child in transform)
                    if (child is RectTransform rt && child.gameObject.activeInHierarchy && !(child.GetComponent<LayoutElement>() is LayoutElement e && e.ignoreLayout)) list.Add(rt);
                return list;
            }
        }
        // Layout is rebuilt once a frame before drawing.
        protected virtual void LateUpdate() { CalculateLayoutInputHorizontal(); SetLayoutHorizontal(); CalculateLayoutInputVertical(); SetLayoutVertical(); }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup {
        /// <summary>
        /// Spacing and the child flags are only stored: the horizontal and vertical groups place
        /// nothing in this stub, so their children keep their own positions, unlike in Unity.
        /// </summary>
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class GridLayoutGroup : LayoutGroup {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        // Rows filled left to right from the upper left corner; the block of cells is placed in
        // the rectangle by childAlignment, and each cell is anchored at the top left.
        public override void SetLayoutHorizontal() => Place();
        public override void SetLayoutVertical() => Place();
        private void Place() {
            var children = rectChildren;
            if (children.Count == 0 || !(transform is RectTransform self)) return;
            Rect r = self.rect;
            int columns = constraint == Constraint.FixedColumnCount ? Math.Max(1, constraintCount)
                : constraint == Constraint.FixedRowCount ? Mathf.CeilToInt(children.Count / (float)Math.Max(1, constraintCount))
                : Math.Max(1, Mathf.FloorToInt((r.width - padding.left - padding.right + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
            int shownColumns = Math.Min(columns, children.Count), rows = Mathf.CeilToInt(children.Count / (float)columns);
            float width = shownColumns * cellSize.x + (shownColumns - 1) * spacing.x, height = rows * cellSize.y + (rows - 1) * spacing.y;
            int a = (int)childAlignment;
            float fx = a % 3 * 0.5f, fy = a / 3 * 0.5f;
            float left = padding.left + (r.width - padding.left - padding.right - width) * fx;
            float top = padding.top + (r.height - padding.top - padding.bottom - height) * fy;
            for (int i = 0; i < children.Count; i++) {
                var child = children[i];
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = cellSize;
                float x = left + i % columns * (cellSize.x + spacing.x), y = top + i / columns * (cellSize.y + spacing.y);
                child.anchoredPosition = new Vector2(x + cellSize.x * child.pivot.x, -y - cellSize.y * (1f - child.pivot.y));
            }
        }
    }

    public partial class ContentSizeFitter : UIBehaviour {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        /// <summary>
        /// Fit modes are only stored, whereas Unity's fitter resizes the rectangle to its content.
        /// </summary>
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public partial class CanvasScaler : UIBehaviour {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }
        /// <summary>
        /// These settings are only stored and never reach Canvas.scaleFactor in this stub, whereas
        /// Unity's scaler computes the canvas scale from them.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;
    }

    public partial class GraphicRaycaster : BaseRaycaster {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        // The canvas's graphics under the point that take raycasts and sit under no CanvasGroup
        // blocking them; depth is drawing order (later in the hierarchy draws on top).
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) {
            // ignoreReversedGraphics and blockingObjects play no part here, whereas Unity's
            // raycaster skips reversed graphics and lets 2D or 3D objects block hits.
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            var graphics = GetComponentsInChildren<Graphic>();
            for (int i = 0; i < graphics.Length; i++) {
                var g = graphics[i];
                if (g.canvas != canvas || !g.Raycast(eventData.position, null) || Blocked(g.transform)) continue;
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = i, sortingOrder = canvas.sortingOrder, screenPosition = eventData.position });
            }
        }
        private static bool Blocked(Transform t) {
            for (; t != null; t = t.parent) {
                foreach (var group in t.gameObject.GetComponents<CanvasGroup>()) {
                    if (group.enabled && !group.blocksRaycasts) return true;
                    if (group.enabled && group.ignoreParentGroups) return false;
                }
            }
            return false;
        }
    }

    public partial class Mask : UIBehaviour {
        /// <summary>
        /// Neither Mask nor RectMask2D clips drawing or raycasts in this stub; in Unity both also
        /// reject hits outside their area.
        /// </summary>
        public bool showMaskGraphic { get; set; } = true;
    }
    public partial class RectMask2D : UIBehaviour {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
    }

    public abstract partial class BaseMeshEffect : UIBehaviour { }
    public partial class Shadow : BaseMeshEffect {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public partial class Outline : Shadow { }
}
