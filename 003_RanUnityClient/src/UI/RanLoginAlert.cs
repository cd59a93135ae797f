/*
 * Builds and tears down a modal alert entirely in code. Show first closes any open alert, then
 * creates an overlay canvas with a full-screen dimmer and a centred box holding the title, the
 * wrapped message and an OK button wired back to Close. The static field current holds the alert's
 * root, so Close can find it from anywhere. NewImage, NewText and Place are helpers that create
 * child objects and position them relative to their parent's centre.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// A message box over every screen, login or world: a title, the message and an OK
    /// button that closes it. A new alert replaces one still open.
    /// </summary>
    public static class RanLoginAlert
    {
        public const string RootName = "RanLoginAlert";

        /// <summary>
        /// Root of the open alert, or null; only Show sets it and only Close clears it.
        /// </summary>
        private static GameObject current;

        public static void Show(string title, string message)
        {
            // Closing first keeps at most one alert root alive at a time.
            Close();
            Debug.Log("[Alert] " + title + ": " + message);

            GameObject root = new GameObject(RootName, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Without this, a scene load would destroy the alert while current still pointed at
            // it.
            Object.DontDestroyOnLoad(root);
            current = root;
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the HUD and the login pages, below the version gate (32000).
            canvas.sortingOrder = 31500;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            // Sizes below are in 1920x1080 units; with a 0.5 match, a 3840x2160 screen doubles
            // everything.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // The dimmer takes the clicks meant for the screen below.
            Image dim = NewImage(root.transform, "Dim", new Color(0f, 0f, 0f, 0.6f));
            RectTransform dimRect = dim.rectTransform;
            dimRect.anchorMin = Vector2.zero;
            dimRect.anchorMax = Vector2.one;
            // With anchors at 0 and 1, zero offsets stretch the dimmer over the whole canvas.
            dimRect.offsetMin = dimRect.offsetMax = Vector2.zero;
            dim.raycastTarget = true;

            Image box = NewImage(root.transform, "Box", new Color(0.05f, 0.06f, 0.08f, 0.98f));
            // The box is 760x400 around the centre, so children must stay within ±380 by ±200; for
            // example, the title at 135±28 spans 107 to 163.
            Place(box.rectTransform, Vector2.zero, new Vector2(760f, 400f));
            RanUiSkin.ApplyFrame(box, RanUiSkin.PanelRadius);

            Text titleText = NewText(box.transform, "Title", title, 36, new Color(1f, 0.84f, 0.32f));
            titleText.fontStyle = FontStyle.Bold;
            Place(titleText.rectTransform, new Vector2(0f, 135f), new Vector2(700f, 56f));

            Text messageText = NewText(box.transform, "Message", message, 28, Color.white);
            messageText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text beyond the 170-unit-high area (15±85) is cut off rather than spilling past the
            // button at -130±38.
            messageText.verticalOverflow = VerticalWrapMode.Truncate;
            Place(messageText.rectTransform, new Vector2(0f, 15f), new Vector2(680f, 170f));

            Image okFace = NewImage(box.transform, "OkButton", new Color(0.16f, 0.46f, 0.22f, 0.96f));
            Place(okFace.rectTransform, new Vector2(0f, -130f), new Vector2(280f, 76f));
            Button ok = okFace.gameObject.AddComponent<Button>();
            ok.targetGraphic = okFace;
            RanUiSkin.ApplyButton(ok);
            Text okLabel = NewText(okFace.transform, "Text", "OK", 30, Color.white);
            okLabel.fontStyle = FontStyle.Bold;
            RectTransform okRect = okLabel.rectTransform;
            okRect.anchorMin = Vector2.zero;
            okRect.anchorMax = Vector2.one;
            okRect.offsetMin = okRect.offsetMax = Vector2.zero;
            // Close runs only when OK is clicked; the dimmer has no listener.
            ok.onClick.AddListener(Close);
        }

        public static void Close()
        {
            if (current == null) return;
            // Destroy takes effect at the end of the frame, so hiding the alert now removes it
            // from view at once. Renaming it keeps a name lookup from finding the dying root.
            current.SetActive(false);
            current.name = RootName + " (closed)";
            Object.Destroy(current);
            current = null;
        }

        private static Image NewImage(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }

        private static Text NewText(Transform parent, string name, string text, int size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text label = go.GetComponent<Text>();
            label.font = RanFont.Main;
            // A null text becomes an empty label.
            label.text = text ?? string.Empty;
            label.fontSize = size;
            label.color = color;
            label.alignment = TextAnchor.MiddleCenter;
            // Labels let clicks pass through, so the OK label doesn't block its button.
            label.raycastTarget = false;
            return label;
        }

        private static void Place(RectTransform rect, Vector2 position, Vector2 size)
        {
            // Centring anchor and pivot makes position an offset from the parent's centre and size
            // the exact width and height.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
