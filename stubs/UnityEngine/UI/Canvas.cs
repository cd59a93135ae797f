// Stand-in for the Unity engine (not the engine): Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility (nothing is drawn).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    /// <summary>A canvas: holds the values set on it; a nested canvas finds its root by walking up.
    /// A root screen-space canvas covers the screen: its rect is the screen size over its scale
    /// factor (which its CanvasScaler computes), centred on the screen.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed partial class Canvas : Behaviour
    {
        /// <summary>The enabled canvases (ForceUpdateCanvases fits them before each frame).</summary>
        internal static readonly List<Canvas> All = new List<Canvas>();

        private RenderMode mode;
        private float ownScaleFactor = 1f;

        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }

        public RenderMode renderMode
        {
            get { return mode; }
            set
            {
                mode = value;
                FitToScreen();
            }
        }

        public float scaleFactor
        {
            get { return isRootCanvas ? ownScaleFactor : rootCanvas.scaleFactor; }
            set
            {
                if (value <= 0f) return;
                ownScaleFactor = value;
                FitToScreen();
            }
        }

        public bool isRootCanvas
        {
            get { return ParentCanvas() == null; }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas at = this;
                for (Canvas up = at.ParentCanvas(); up != null; up = up.ParentCanvas()) at = up;
                return at;
            }
        }

        private Canvas ParentCanvas()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.enabled) return c;
            }
            return null;
        }

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
            FitToScreen();
        }

        private void OnDisable() { All.Remove(this); }

        /// <summary>Sizes a root screen-space canvas to the screen (run on enable, on a change of its
        /// settings or its scaler's, and before each frame).</summary>
        internal void FitToScreen()
        {
            if (!isActiveAndEnabled || mode == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            CanvasScaler scaler = GetComponent<CanvasScaler>();
            if (scaler != null && scaler.enabled) ownScaleFactor = scaler.ComputeScaleFactor();
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = screen / ownScaleFactor;
            rt.anchoredPosition = screen * 0.5f;
            rt.localRotation = Quaternion.identity;
            rt.localScale = new Vector3(ownScaleFactor, ownScaleFactor, ownScaleFactor);
        }

        public static void ForceUpdateCanvases()
        {
            foreach (Canvas c in All) c.FitToScreen();
        }
    }

    /// <summary>Alpha, interactable and raycast flags for a subtree; Selectable and the
    /// raycaster read them through the parents.</summary>
    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        /// <summary>False when an enabled group on t or above (up to one that ignores its parents) has the flag off.</summary>
        internal static bool Allows(Transform t, bool raycasts)
        {
            for (; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!(raycasts ? g.blocksRaycasts : g.interactable)) return false;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return true;
        }
    }

    /// <summary>What a Graphic hands to be drawn; nothing is drawn here.</summary>
    public sealed partial class CanvasRenderer : Component { }

    /// <summary>Screen and rectangle math for canvases. An overlay canvas's world space is screen
    /// pixels, so a screen point maps to a rect's local space through the rect's inverse transform;
    /// for a camera canvas the camera's ray through the point meets the rect's plane.</summary>
    public static partial class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 world;
            if (!ScreenPointToWorld(rect, screenPoint, cam, out world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        private static bool ScreenPointToWorld(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, 0f);
            if (rect == null) return false;
            if (cam == null) return true;
            Ray ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(normal, ray.direction);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float distance = Vector3.Dot(normal, rect.position - ray.origin) / denom;
            if (distance < 0f) return false;
            worldPoint = ray.GetPoint(distance);
            return true;
        }

        internal static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 local;
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local)) return false;
            return rect.rect.Contains(local);
        }

        internal static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }
    }
}
