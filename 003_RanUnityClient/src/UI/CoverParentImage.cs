using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Sizes a background Image so its sprite covers the whole parent with its aspect kept:
    /// the sprite fills the parent on one axis and overflows, centred, on the other.
    /// It follows the parent when the parent's size changes.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public sealed class CoverParentImage : MonoBehaviour
    {
        private Vector2 fittedParentSize;
        private Sprite fittedSprite;

        public void Apply()
        {
            Image image = GetComponent<Image>();
            RectTransform rect = transform as RectTransform;
            RectTransform parent = transform.parent as RectTransform;
            if (image == null || image.sprite == null || rect == null || parent == null) return;

            Vector2 parentSize = parent.rect.size;
            Rect spriteRect = image.sprite.rect;
            if (parentSize.x <= 0f || parentSize.y <= 0f || spriteRect.width <= 0f || spriteRect.height <= 0f) return;

            float spriteAspect = spriteRect.width / spriteRect.height;
            float parentAspect = parentSize.x / parentSize.y;
            // A sprite wider than the parent matches the height and overflows left and right;
            // a narrower one matches the width and overflows top and bottom.
            Vector2 size = spriteAspect > parentAspect
                ? new Vector2(parentSize.y * spriteAspect, parentSize.y)
                : new Vector2(parentSize.x, parentSize.x / spriteAspect);

            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = size;
            fittedParentSize = parentSize;
            fittedSprite = image.sprite;
        }

        private void LateUpdate()
        {
            RectTransform parent = transform.parent as RectTransform;
            Image image = GetComponent<Image>();
            if (parent == null || image == null) return;
            if (parent.rect.size != fittedParentSize || image.sprite != fittedSprite) Apply();
        }
    }
}
