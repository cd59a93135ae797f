/*
 * Builds a modal yes/no panel at run time from a Request and runs the callback the player chooses.
 * Show first checks PlayerPrefs for a remembered "don't ask again" and, if one is found, runs
 * OnConfirm without showing anything. Otherwise it destroys any open dialog, creates its own
 * overlay canvas, stacks the text rows in a height-fitted vertical layout, and adds the optional
 * toggle and the button row. The static open field is the only shared state: the buttons, the
 * backdrop and Close all go through it, and each button closes the dialog before running its
 * callback.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The one yes/no dialog of the game: a title, an optional item line, a headline, body lines,
    /// the change the action makes, what the player has or misses for it, a note and a risk line,
    /// then Confirm and Cancel (and an optional third "suggest" button). A request with a
    /// DontAskKey gets a "don't ask again" toggle; once ticked, later requests with that key run
    /// at once. One dialog at a time: a new request replaces the open one.
    /// </summary>
    public static class RanConfirmDialog
    {
        /// <summary>
        /// Filled by the caller and passed to Show; only fields that are set produce rows.
        /// </summary>
        public sealed class Request
        {
            public string Title;
            public string Headline;
            public GameSession.OwnedItem Item;
            /// <summary>
            /// The item line appears only when this is set and Item.Count is above zero.
            /// </summary>
            public bool ShowItem;
            public string Change;
            public string Note;
            public string Risk;
            public string ConfirmLabel;
            /// <summary>A destructive action: the confirm button is red.</summary>
            public bool Danger;
            public Action OnConfirm;
            public string SuggestLabel;
            public Action OnSuggest;
            /// <summary>
            /// When this is not empty, the dialog shows the toggle, and the key names the
            /// PlayerPrefs entry DontAskPrefix + key that remembers the choice.
            /// </summary>
            public string DontAskKey;
            public string DontAskLabel;

            /// <summary>
            /// Body rows in the order they were added, each with its colour; they are drawn between
            /// the headline and the Change row.
            /// </summary>
            internal readonly List<(string Text, Color Color)> Lines = new List<(string, Color)>();

            /// <summary>Adds a body line.</summary>
            public void Line(string text) { Lines.Add((text, BodyColor)); }

            /// <summary>Adds a line about something the player has for this (green).</summary>
            public void Ok(string text) { Lines.Add((text, OkColor)); }

            /// <summary>Adds a line about something the player lacks for this (red).</summary>
            public void Missing(string text) { Lines.Add((text, RiskColor)); }
        }

        static readonly Color BodyColor = new Color(0.9f, 0.9f, 0.92f, 1f);
        static readonly Color OkColor = new Color(0.5f, 0.9f, 0.5f, 1f);
        static readonly Color RiskColor = new Color(1f, 0.45f, 0.4f, 1f);
        static readonly Color Gold = new Color(1f, 0.84f, 0.36f, 1f);
        /// <summary>
        /// Prefix of the PlayerPrefs keys; a key holding 1 makes Show skip the dialog.
        /// </summary>
        const string DontAskPrefix = "Ran_DontAsk_";

        /// <summary>
        /// Root object of the dialog on screen, or null; Close destroys it and clears this field.
        /// </summary>
        static GameObject open;

        /// <summary>True while a dialog is shown.</summary>
        public static bool IsOpen => open != null;

        /// <summary>A plain question: title, body, and what Confirm does.</summary>
        public static void Ask(string title, string body, Action onConfirm, bool danger = false, string confirmLabel = null, Action onCancel = null)
        {
            // onCancel is not part of Request, so Ask passes it alongside the request.
            var request = new Request { Title = title, OnConfirm = onConfirm, Danger = danger, ConfirmLabel = confirmLabel };
            if (!string.IsNullOrEmpty(body))
                foreach (var line in body.Split('\n')) request.Line(line);
            Show(request, onCancel);
        }

        public static void Show(Request request)
        {
            // Requests shown through this overload get no cancel callback.
            Show(request, null);
        }

        static void Show(Request request, Action onCancel)
        {
            if (request == null) return;
            // A ticked "don't ask again" runs the action without asking.
            if (!string.IsNullOrEmpty(request.DontAskKey) && PlayerPrefs.GetInt(DontAskPrefix + request.DontAskKey, 0) == 1)
            {
                // On this path nothing is shown and onCancel is never called.
                request.OnConfirm?.Invoke();
                return;
            }
            // Only one dialog exists at a time: the previous one is destroyed without running any
            // of its callbacks.
            Close();

            var root = new GameObject("RanConfirmDialog", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Its own overlay canvas with a high sorting order draws the dialog over canvases with
            // lower orders.
            canvas.sortingOrder = 4000;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The canvas scales against 1280x720, so the panel's 520 units keep their proportion
            // on any screen size.
            scaler.referenceResolution = new Vector2(1280f, 720f);
            open = root;

            var panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var panel = (RectTransform)panelGo.transform;
            panel.SetParent(root.transform, false);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            // The width stays 520; the height given here is replaced by the ContentSizeFitter,
            // which fits only vertically.
            panel.sizeDelta = new Vector2(520f, 240f);
            panelGo.GetComponent<Image>().color = new Color(0.07f, 0.075f, 0.09f, 0.98f);
            var layout = panelGo.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(18, 18, 14, 14);
            layout.spacing = 6f;
            layout.childControlWidth = true; layout.childControlHeight = true;
            // Rows take the panel's full width but only their preferred height, so the panel grows
            // with the amount of text.
            layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            panelGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The backdrop is given the same Cancel path as the Cancel button, so onCancel runs
            // from either.
            RanModalBackdrop.Attach(panel, 0.55f, () => Cancel(onCancel));

            AddText(panel, "Title", request.Title ?? string.Empty, 22, Gold, FontStyle.Bold);
            if (request.ShowItem && request.Item.Count > 0)
            {
                var def = RanItemTable.Get(request.Item.MainId, request.Item.SubId);
                // An unknown item definition shows its ids instead, as in "(3,12)", in the default
                // colour.
                string name = def != null ? RanItemCustom.GradedName(def, request.Item) : $"({request.Item.MainId},{request.Item.SubId})";
                // A stack of 5 reads "name x5"; a single item shows the bare name.
                AddText(panel, "Item", request.Item.Count > 1 ? name + " x" + request.Item.Count : name, 18,
                    def != null ? RanItemColors.Rank(def.Level) : RanItemColors.Default, FontStyle.Bold);
            }
            if (!string.IsNullOrEmpty(request.Headline)) AddText(panel, "Headline", request.Headline, 19, Color.white, FontStyle.Bold);
            for (int i = 0; i < request.Lines.Count; i++)
                AddText(panel, "Line" + i, request.Lines[i].Text, 16, request.Lines[i].Color, FontStyle.Normal);
            if (!string.IsNullOrEmpty(request.Change)) AddText(panel, "Change", request.Change, 18, Gold, FontStyle.Bold);
            if (!string.IsNullOrEmpty(request.Note)) AddText(panel, "Note", request.Note, 15, new Color(0.7f, 0.72f, 0.76f, 1f), FontStyle.Italic);
            if (!string.IsNullOrEmpty(request.Risk)) AddText(panel, "Risk", request.Risk, 16, RiskColor, FontStyle.Bold);

            // Stays null when no DontAskKey was given, and the Confirm handler checks for that.
            Toggle dontAsk = null;
            if (!string.IsNullOrEmpty(request.DontAskKey))
            {
                var toggleGo = new GameObject("DontAsk", typeof(RectTransform), typeof(Toggle), typeof(HorizontalLayoutGroup));
                toggleGo.transform.SetParent(panel, false);
                dontAsk = toggleGo.GetComponent<Toggle>();
                // The toggle always starts unticked, because a stored choice makes Show return
                // before reaching this point.
                dontAsk.isOn = false;
                var box = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                box.transform.SetParent(toggleGo.transform, false);
                box.GetComponent<LayoutElement>().preferredWidth = 22f;
                box.GetComponent<LayoutElement>().preferredHeight = 22f;
                dontAsk.targetGraphic = box.GetComponent<Image>();
                var check = new GameObject("Check", typeof(RectTransform), typeof(Image));
                check.transform.SetParent(box.transform, false);
                check.GetComponent<Image>().color = Gold;
                dontAsk.graphic = check.GetComponent<Image>();
                AddText((RectTransform)toggleGo.transform, "Label",
                    Tr.F("ไม่ต้องถามอีก ({0})", request.DontAskLabel ?? request.Title ?? string.Empty), 15, BodyColor, FontStyle.Normal);
            }

            var rowGo = new GameObject("Buttons", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            rowGo.transform.SetParent(panel, false);
            rowGo.GetComponent<LayoutElement>().preferredHeight = 44f;
            var row = rowGo.GetComponent<HorizontalLayoutGroup>();
            row.spacing = 12f;
            row.childControlWidth = true; row.childControlHeight = true;
            row.childForceExpandWidth = true; row.childForceExpandHeight = true;

            Toggle ticked = dontAsk;
            AddButton(rowGo.transform, "ConfirmButton", request.ConfirmLabel ?? Tr.T("ยืนยัน"),
                request.Danger ? new Color(0.6f, 0.16f, 0.14f, 1f) : new Color(0.2f, 0.42f, 0.22f, 1f), () =>
                {
                    // The choice is stored only on Confirm, so ticking the box and then cancelling
                    // remembers nothing.
                    if (ticked != null && ticked.isOn)
                    {
                        PlayerPrefs.SetInt(DontAskPrefix + request.DontAskKey, 1);
                        // Saved at once so the choice is written to disk right away rather than
                        // whenever PlayerPrefs next flushes.
                        PlayerPrefs.Save();
                    }
                    // Closing before invoking lets OnConfirm open a new dialog; if Close ran
                    // afterwards, it would destroy the newly opened one.
                    Close();
                    request.OnConfirm?.Invoke();
                });
            // The third button exists only when OnSuggest is set, and it never stores the
            // don't-ask choice.
            if (request.OnSuggest != null)
                AddButton(rowGo.transform, "SuggestButton", request.SuggestLabel ?? Tr.T("ตกลง"), new Color(0.25f, 0.3f, 0.45f, 1f), () =>
                {
                    Close();
                    request.OnSuggest();
                });
            AddButton(rowGo.transform, "CancelButton", Tr.T("ยกเลิก"), new Color(0.3f, 0.31f, 0.34f, 1f), () => Cancel(onCancel));
        }

        /// <summary>Closes the open dialog without running its action.</summary>
        public static void Close()
        {
            // Unity defers Destroy to the end of the frame, but open is cleared at once, so IsOpen
            // turns false immediately.
            if (open != null) UnityEngine.Object.Destroy(open);
            open = null;
        }

        static void Cancel(Action onCancel)
        {
            Close();
            onCancel?.Invoke();
        }

        static void AddText(RectTransform parent, string name, string text, int size, Color color, FontStyle style)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = RanFont.Main;
            t.text = text;
            t.fontSize = RanUiTheme.Font(size);
            t.color = color;
            t.fontStyle = style;
            t.alignment = TextAnchor.MiddleCenter;
            // Rich text is on, so callers may use markup tags in any row.
            t.supportRichText = true;
            // Labels are not raycast targets, so they never swallow clicks meant for the buttons
            // or the toggle.
            t.raycastTarget = false;
            // Text wraps at the panel width and grows downward; the layout group reads its
            // preferred height to size each row.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
        }

        static void AddButton(Transform parent, string name, string label, Color face, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = face;
            go.GetComponent<Button>().onClick.AddListener(onClick);
            var text = new GameObject("Text", typeof(RectTransform), typeof(Text));
            text.transform.SetParent(go.transform, false);
            // The label is stretched over the whole button face with a zero inset.
            RanDraggableWindow.Stretch((RectTransform)text.transform, 0f);
            var t = text.GetComponent<Text>();
            t.font = RanFont.Main;
            t.text = label;
            t.fontSize = RanUiTheme.Font(18);
            t.color = Color.white;
            t.alignment = TextAnchor.MiddleCenter;
            t.raycastTarget = false;
        }
    }
}
