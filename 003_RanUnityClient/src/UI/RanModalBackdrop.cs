using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// A full-screen dim behind a modal box: it darkens the game and swallows clicks so nothing
    /// behind the box reacts. A tap on the dim runs the optional close action.
    /// </summary>
    public static class RanModalBackdrop
    {
        const string DimName = "ModalDim";

        /// <summary>Puts a dim of the given darkness (alpha) behind the box, in the box's parent.</summary>
        public static GameObject Attach(RectTransform box, float alpha, UnityAction onTap = null)
        {
            if (box == null || box.parent == null) return null;
            var go = new GameObject(DimName + "_" + box.name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(box.parent, false);
            // Just behind the box.
            rt.SetSiblingIndex(box.GetSiblingIndex());
            // Stretched well past the parent, so it covers the screen whatever the box's parent.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-4000f, -4000f);
            rt.offsetMax = new Vector2(4000f, 4000f);
            var image = go.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha));
            image.raycastTarget = true;
            if (onTap != null) go.AddComponent<Button>().onClick.AddListener(onTap);
            // The dim follows the box: it shows, hides and goes away with it.
            box.gameObject.AddComponent<Follow>().Dim = go;
            return go;
        }

        /// <summary>The dim attached to this window root, or null.</summary>
        public static GameObject DimOf(GameObject windowRoot)
        {
            if (windowRoot == null || windowRoot.transform.parent == null) return null;
            var t = windowRoot.transform.parent.Find(DimName + "_" + windowRoot.name);
            return t != null ? t.gameObject : null;
        }

        /// <summary>Sits on the box and keeps its dim shown exactly while the box is.</summary>
        sealed class Follow : MonoBehaviour
        {
            public GameObject Dim;

            void OnEnable() { if (Dim != null) Dim.SetActive(true); }
            void OnDisable() { if (Dim != null) Dim.SetActive(false); }
            void OnDestroy() { if (Dim != null) Destroy(Dim); }
        }
    }
}
