// Stand-in for the Unity engine (not the engine): UI layout components (layout groups, fitters, CanvasScaler); layout is not computed, the settings are held.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Four edge insets.</summary>
    [Serializable]
    public partial class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>The sizes a layout group would give this element; -1 means unset.</summary>
    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    /// <summary>The canvas's scale settings; it computes its root canvas's scale factor from the
    /// screen size (scale with screen size: the log-space blend of the width and height ratios).</summary>
    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        private ScaleMode mode;
        private Vector2 reference = new Vector2(800f, 600f);
        private float match;

        public ScaleMode uiScaleMode { get { return mode; } set { mode = value; Refit(); } }
        public Vector2 referenceResolution { get { return reference; } set { reference = value; Refit(); } }
        public float matchWidthOrHeight { get { return match; } set { match = value; Refit(); } }

        private void Refit()
        {
            Canvas c = GetComponent<Canvas>();
            if (c != null) c.FitToScreen();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Refit();
        }

        internal float ComputeScaleFactor()
        {
            if (mode != ScaleMode.ScaleWithScreenSize) return 1f;
            float sx = Screen.width / Mathf.Max(1f, reference.x), sy = Screen.height / Mathf.Max(1f, reference.y);
            return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(sx, 2f), Mathf.Log(sy, 2f), match));
        }
    }

    /// <summary>Layout is not computed by the stand-in, so a rebuild does nothing.</summary>
    public static partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
