using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The mobile overlay, as the skin's control records lay it out:
    /// the vitals panel at top-left carrying the HP / MP / SP / EXP / CP rows and
    /// the level plate, the network readout, and the clock / coordinates / minimap
    /// at top-right.</summary>
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        /// <summary>Show a banner across the top of the screen for a few seconds.</summary>
        public void ShowNotice(string line, float seconds)
        {
            // An empty or null line is ignored, leaving any current banner untouched.
            if (string.IsNullOrEmpty(line)) return;
            // The banner is built once on first use and reused for every later notice.
            if (noticeText == null)
            {
                noticeText = Label(transform as RectTransform, string.Empty, 26, TextAnchor.MiddleCenter,
                    new Color(1f, 0.86f, 0.45f), Layout.NoticePos, Layout.NoticeSize, TopCentre);
                noticeText.fontStyle = FontStyle.Bold;
                noticeText.raycastTarget = false;
                Shadowed(noticeText);
                // Own the canvas order - ours is unsorted (0) and the far camera
                // culls an un-ordered overlay.
                var notice = noticeText.gameObject.AddComponent<Canvas>();
                notice.overrideSorting = true;
                notice.sortingOrder = 32700;
            }
            noticeText.text = line;
            // Full opacity is restored on every call, so a new banner never starts from a changed
            // colour.
            noticeText.color = new Color(1f, 0.86f, 0.45f, 1f);
            noticeText.gameObject.SetActive(true);
            // Each call restarts the timer, so a new banner replaces the previous one and its
            // remaining time.
            noticeLeft = seconds;
        }

        private void BuildVitals(RectTransform root)
        {
            // The PC's basic info view: the plate carries the HP / MP / SP / EXP
            // rows. The rows hang inside the plate.
            var frame = RanUiAtlas.Get("BASIC_INFO_VIEW");
            var panelSprite = RanUiAtlas.SpriteFor(frame);
            var frameSize = frame != null && frame.Width > 0f
                ? new Vector2(frame.Width, frame.Height) : PcVitals.Frame;
            float vitalsWidth = Layout.VitalsWidth;
            // This keeps the frame's aspect ratio at the layout width. Example: a 300x100 frame at
            // width 240 -> height 80.
            float vitalsHeight = vitalsWidth * frameSize.y / frameSize.x;

            var panel = Node(root, "Vitals", TopLeft, Layout.VitalsPos, new Vector2(vitalsWidth, vitalsHeight));
            // Owns the backdrop tap.
            var panelImage = panel.gameObject.AddComponent<Image>();
            panelImage.raycastTarget = true;
            // No transition, so tapping the backdrop causes no colour tint. VitalsPressed may have
            // no listeners.
            panel.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            panel.GetComponent<Button>().onClick.AddListener(() => VitalsPressed?.Invoke());
            if (panelSprite != null) panelImage.sprite = panelSprite;
            else
            {
                panelImage.sprite = RanHudSkin.Plate;
                panelImage.type = Image.Type.Sliced;
                // The sliced borders scale with the HUD: scale 2 gives multiplier 0.5, drawing
                // borders twice as large. The 0.01 floor keeps a zero scale from dividing by zero,
                // capping the multiplier at 100.
                panelImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
                panelImage.color = new Color(1f, 1f, 1f, 0.9f);
            }

            hpBar = BuildVitalRow(panel, frameSize, "HP", PcVitals.Hp, Palette.Hp);
            mpBar = BuildVitalRow(panel, frameSize, "MP", PcVitals.Mp, Palette.Mp);
            spBar = BuildVitalRow(panel, frameSize, "SP", PcVitals.Sp, Palette.Sp);
            expBar = BuildVitalRow(panel, frameSize, "EXP", PcVitals.Exp, Palette.Exp);
            // CP uses the atlas' own row when it has one, otherwise it gets its
            // own small plate. Either way it starts hidden.
            cpBar = BuildCpRow(panel, frameSize, out cpRow);
            // BuildCpRow leaves cpRow null when it returns null, so this fallback must run before
            // cpRow is hidden.
            if (cpBar == null) cpBar = BuildExtraVitalRow(root, "CpRow", "CP", Palette.Cp, Layout.CpRowPos, out cpRow);
            cpRow.SetActive(false);

            // Full until told otherwise.
            hpBar.Set(54, 54, OverMax(54, 54));
            mpBar.Set(14, 14, OverMax(14, 14));
            spBar.Set(7, 7, OverMax(7, 7));
            expBar.Set(0, 1, "0.00%");

            BuildLevelPlate(root);
        }

        /// <summary>The CP capacity bar - the pure skin's <c>BASIC_INFO_VIEW_CP</c>
        /// plate with its own fill (<c>BASIC_INFO_VIEW_CP_OVERIMAGE</c>, grown left
        /// to right) and its value in a <c>BASIC_INFO_VIEW_CP_TEXT</c> window.
        /// Returns null when the atlas lacks the info, so BuildExtraVitalRow takes
        /// over.</summary>
        private Bar BuildCpRow(RectTransform panel, Vector2 frameSize, out GameObject row)
        {
            row = null;
            var plate = RanUiAtlas.Get("BASIC_INFO_VIEW_CP");
            var plateSprite = RanUiAtlas.SpriteFor(plate);
            var fillSprite = RanUiAtlas.SpriteFor("BASIC_INFO_VIEW_CP_OVERIMAGE");
            // All four are required. The plate needs at least four window values (x, y, width,
            // height) and both sprites; otherwise the caller builds the plain row.
            if (plate?.Win == null || plate.Win.Length < 4 || plateSprite == null || fillSprite == null)
                return null;

            var pw = new Vector4(plate.Win[0], plate.Win[1], plate.Win[2], plate.Win[3]);
            var node = FractionNode(panel, "CpRow", frameSize, pw);
            var img = node.gameObject.AddComponent<Image>();
            img.sprite = plateSprite;
            img.raycastTarget = false;
            row = node.gameObject;

            var fill = RanUiAtlas.Get("BASIC_INFO_VIEW_CP_OVERIMAGE");
            var fw = fill?.Win != null && fill.Win.Length >= 4
                ? new Vector4(fill.Win[0], fill.Win[1], fill.Win[2], fill.Win[3])
                : new Vector4(31f, 0f, 130f, 13f);
            // The fill window is measured in the plate's own frame (pw.z by pw.w), not the
            // panel's. The fixed fallback is used only when the fill record has no window.
            var bar = FractionNode(node, "Fill", new Vector2(pw.z, pw.w), fw).gameObject.AddComponent<Image>();
            bar.sprite = fillSprite;
            bar.type = Image.Type.Filled;
            bar.fillMethod = Image.FillMethod.Horizontal;
            bar.fillOrigin = (int)Image.OriginHorizontal.Left;
            bar.raycastTarget = false;

            var txt = RanUiAtlas.Get("BASIC_INFO_VIEW_CP_TEXT");
            Text value = null;
            if (txt?.Win != null && txt.Win.Length >= 4)
            {
                var vw = new Vector4(txt.Win[0], txt.Win[1], txt.Win[2], txt.Win[3]);
                var tw = FractionNode(panel, "CpText", frameSize, vw);
                var go = new GameObject("Value", typeof(RectTransform), typeof(Text));
                go.transform.SetParent(tw, false);
                var vrt = (RectTransform)go.transform;
                vrt.anchorMin = Vector2.zero;
                vrt.anchorMax = Vector2.one;
                vrt.offsetMin = Vector2.zero;
                vrt.offsetMax = Vector2.zero;
                value = go.GetComponent<Text>();
                value.font = font;
                value.fontStyle = FontStyle.Bold;
                value.alignment = TextAnchor.MiddleRight;
                value.color = Color.white;
                value.raycastTarget = false;
                value.horizontalOverflow = HorizontalWrapMode.Overflow;
                value.verticalOverflow = VerticalWrapMode.Overflow;
                // Font units per rect unit - the same factor the HP glyph path uses.
                float cpFont = Px(Layout.VitalsWidth) * frameSize.y / frameSize.x * fw.w / frameSize.y;
                value.fontSize = Mathf.Max(9, Mathf.RoundToInt(cpFont * 0.92f));
                Shadowed(value);
            }
            return new Bar { Fill = bar, Value = value };
        }

        private Bar BuildVitalRow(RectTransform panel, Vector2 frameSize, string key, Vector4 fallbackRect,
            Color fallbackColor)
        {
            // The pure skin's fills are horizontal strips that the PC grows left
            // to right.
            var overSprite = RanUiAtlas.SpriteFor($"BASIC_INFO_VIEW_{key}_OVERIMAGE");
            var fillInfo = RanUiAtlas.Get($"BASIC_INFO_VIEW_{key}");
            var win = fillInfo?.Win != null && fillInfo.Win.Length > 3
                ? new Vector4(fillInfo.Win[0], fillInfo.Win[1], fillInfo.Win[2], fillInfo.Win[3]) : fallbackRect;
            var node = FractionNode(panel, key + "Bar", frameSize, win);
            var image = node.gameObject.AddComponent<Image>();
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Horizontal;
            image.fillOrigin = (int)Image.OriginHorizontal.Left;
            image.raycastTarget = false;
            if (overSprite != null) image.sprite = overSprite;
            else
            {
                image.sprite = RanHudSkin.Load("solid");
                image.color = fallbackColor;
            }

            // The PC draws the "current/max" readout inside the row window
            // (BASIC_INFO_VIEW_*_TEXT); the wrap modes are pinned to Overflow so
            // the readout never breaks across lines.
            var textInfo = RanUiAtlas.Get($"BASIC_INFO_VIEW_{key}_TEXT");
            var textWin = textInfo?.Win != null && textInfo.Win.Length > 3
                ? new Vector4(textInfo.Win[0], textInfo.Win[1], textInfo.Win[2], textInfo.Win[3])
                // Fallback: the right side of the fill window, like status view's text gutter.
                : new Vector4(win.x + win.z - 44f, win.y + 1, 40, win.w - 2);
            var valueNode = FractionNode(panel, key + "Text", frameSize, textWin);
            var value = valueNode.gameObject.AddComponent<Text>();
            value.font = font;
            value.alignment = TextAnchor.MiddleRight;
            value.color = Color.white;
            value.fontStyle = FontStyle.Bold;
            value.raycastTarget = false;
            value.horizontalOverflow = HorizontalWrapMode.Overflow;
            value.verticalOverflow = VerticalWrapMode.Overflow;
            // The glyphs render over the layout rect, so the size scales by the
            // same rect -> pixel factor.
            float fontRectUnit = Px(Layout.VitalsWidth) * frameSize.y / frameSize.x * win.w / frameSize.y;
            value.fontSize = Mathf.Max(9, Mathf.RoundToInt(fontRectUnit * 0.92f));
            Shadowed(value);
            return new Bar { Fill = image, Value = value };
        }

        /// <summary>An extra row the design has no widget for (CP). It mirrors the
        /// PC's own small plate rows: a dark inset panel with a gold caption on the
        /// left and a slim fill bar with its own value text - never the wide status
        /// text box.</summary>
        private Bar BuildExtraVitalRow(RectTransform root, string name, string caption, Color fillColor,
            Vector2 pos, out GameObject rowGo)
        {
            var size = new Vector2(Layout.VitalsWidth, Layout.VitalRowHeight);
            var node = Node(root, name, TopLeft, pos, size);
            rowGo = node.gameObject;

            var img = node.gameObject.AddComponent<Image>();
            img.sprite = RanHudSkin.Plate;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            img.color = new Color(1f, 1f, 1f, 0.9f);
            img.raycastTarget = false;

            var label = Label(node, caption, Mathf.RoundToInt(Layout.VitalRowHeight * 0.62f),
                TextAnchor.MiddleLeft, Palette.Gold, new Vector2(8f, 0f), new Vector2(56f, Layout.VitalRowHeight),
                false, false, false, null, new Vector2(0f, 0.5f));
            label.fontStyle = FontStyle.Bold;
            Shadowed(label);

            // This starts the CP track at the same fraction of the width as the HP fallback bar,
            // so the plain row lines up with the rows above it.
            float barLeft = Layout.VitalsWidth * (PcVitals.Hp.x / PcVitals.Frame.x);
            var trackGo = new GameObject("Track", typeof(RectTransform), typeof(Image));
            trackGo.transform.SetParent(node, false);
            var trackRt = trackGo.GetComponent<RectTransform>();
            trackRt.anchorMin = Vector2.zero; trackRt.anchorMax = Vector2.one;
            trackRt.offsetMin = new Vector2(Px(barLeft), Px(4f));
            trackRt.offsetMax = new Vector2(-Px(6f), -Px(4f));
            var trackImg = trackGo.GetComponent<Image>();
            trackImg.color = new Color(0.05f, 0.05f, 0.07f, 0.85f);
            trackImg.raycastTarget = false;

            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(trackRt, false);
            var fillRt = fillGo.GetComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = new Vector2(Px(1f), Px(1f));
            fillRt.offsetMax = new Vector2(-Px(1f), -Px(1f));
            var fill = fillGo.GetComponent<Image>();
            // Same grow-left-to-right strip the pure skin draws inside
            // BASIC_INFO_VIEW_EXP's overimage window.
            var stripSprite = RanUiAtlas.SpriteFor("BASIC_INFO_VIEW_EXP_OVERIMAGE");
            fill.sprite = stripSprite != null ? stripSprite : RanHudSkin.Load("solid");
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = (int)Image.OriginHorizontal.Left;
            fill.color = fillColor;
            // The bar starts empty until a value is set.
            fill.fillAmount = 0f;
            fill.raycastTarget = false;

            var value = Label(trackRt, string.Empty,
                Mathf.RoundToInt(Layout.VitalRowHeight * 0.58f), TextAnchor.MiddleRight, Color.white,
                Vector2.zero, Vector2.zero, true, false, false, null, null);
            value.fontStyle = FontStyle.Bold;
            Shadowed(value);
            return new Bar { Fill = fill, Value = value };
        }

        private void BuildLevelPlate(RectTransform root)
        {
            var info = RanUiAtlas.Get("BASIC_LEVEL_DISPLAY");
            var sprite = RanUiAtlas.SpriteFor(info);
            var size = info != null && info.Width > 0 ? new Vector2(info.Width, info.Height) : PcVitals.LevelPlate;
            // The height follows the plate's aspect ratio at the layout width.
            float w = Layout.LevelWidth, h = w * size.y / size.x;
            var plate = Node(root, "LevelPlate", TopLeft, Layout.LevelPos, new Vector2(w, h));
            var image = plate.gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            if (sprite != null) image.sprite = sprite;
            else
            {
                image.sprite = RanHudSkin.Plate;
                image.type = Image.Type.Sliced;
                image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            }
            levelText = Label(plate, "1", Mathf.RoundToInt(h * 0.62f), TextAnchor.MiddleRight,
                Color.white, new Vector2(-w * 0.1f, 0f), new Vector2(w * 0.5f, 0f), false, true, true, null, null);
            levelText.fontStyle = FontStyle.Bold;
            Shadowed(levelText);
        }

        private void BuildNetworkReadouts(RectTransform root)
        {
            // One node groups ping and FPS so a single Isolate call orders both.
            var group = Node(root, "NetReadouts", TopLeft, Vector2.zero, new Vector2(600f, 40f));
            pingText = Label(group, "109ms", 17, TextAnchor.MiddleLeft, Palette.PingGood, Layout.PingPos,
                new Vector2(120f, 26f), RanHudMobile.TopLeft);
            Shadowed(pingText);
            fpsText = Label(group, "60FPS", 17, TextAnchor.MiddleLeft, Color.white, Layout.FpsPos,
                new Vector2(120f, 26f), RanHudMobile.TopLeft);
            Shadowed(fpsText);
            // Own the canvas order: unsorted (0) canvases are culled by the far
            // camera's orthographic planes.
            Isolate(group, WorldCanvasOrder);
        }

        /// <summary>The clock / map-name line, the X/Z coordinates line and the
        /// minimap - all right-aligned to the screen edge.</summary>
        private void BuildTopRight(RectTransform root)
        {
            clockText = Label(root, "07/29 09:48[0] SG_Campus", 17, TextAnchor.MiddleRight, Color.white,
                Layout.ClockPos, Layout.ClockSize, TopRight);
            Shadowed(clockText);
            ClockArea = clockText.rectTransform;
            coordText = Label(root, "0 / -87", 17, TextAnchor.MiddleRight, Color.white, Layout.CoordPos,
                Layout.CoordSize, TopRight);
            Shadowed(coordText);

            var map = Node(root, "Minimap", TopRight, Layout.MinimapPos, Layout.MinimapSize);
            var mapImage = map.gameObject.AddComponent<Image>();
            mapImage.sprite = RanHudSkin.Plate;
            mapImage.type = Image.Type.Sliced;
            mapImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            mapImage.raycastTarget = true;
            MinimapArea = map;
            var mapArt = new GameObject("MapImage", typeof(RectTransform), typeof(RawImage));
            mapArt.transform.SetParent(map, false);
            MinimapImage = mapArt.GetComponent<RawImage>();
            var mapRt = MinimapImage.rectTransform;
            mapRt.anchorMin = Vector2.zero;
            mapRt.anchorMax = Vector2.one;
            // The 4 px inset leaves the plate's border visible around the map art.
            mapRt.offsetMin = new Vector2(Px(4f), Px(4f));
            mapRt.offsetMax = new Vector2(-Px(4f), -Px(4f));
            MinimapImage.color = new Color(0.09f, 0.1f, 0.12f, 0.9f);
            MinimapImage.raycastTarget = false;

            // The player's own position marker: a green arrow that also shows the
            // facing. Parented to the map so it clips with the map edges.
            var markGo = new GameObject("PlayerMark", typeof(RectTransform), typeof(Image));
            markGo.transform.SetParent(map, false);
            MinimapPlayerDot = markGo.GetComponent<RectTransform>();
            MinimapPlayerDot.anchorMin = MinimapPlayerDot.anchorMax = new Vector2(0.5f, 0.5f);
            // Unit size, small enough to read as a marker rather than a wedge.
            MinimapPlayerDot.sizeDelta = new Vector2(Px(14), Px(14));
            var mark = markGo.GetComponent<Image>();
            mark.sprite = RanHudSkin.Arrow;
            mark.color = new Color(0.35f, 1f, 0.45f);
            mark.raycastTarget = false;
            var outline = markGo.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1.1f, -1.1f);

            // Tapping the map opens the large world map (the Map window).
            var mapButton = map.gameObject.AddComponent<Button>();
            mapButton.transition = Selectable.Transition.None;
            mapButton.onClick.AddListener(() => MinimapPressed?.Invoke());

            // +/- zoom on the map corner.
            BuildMinimapZoomButtons(map);
            ApplyMinimapView();
            // Own the canvas order: unsorted (0) canvases are culled by the far
            // camera's orthographic planes.
            Isolate(map, WorldCanvasOrder);
        }

        private void BuildMinimapZoomButtons(RectTransform map)
        {
            var zoomOut = MinimapZoomButton(map, "minimapzoomout", "-", new Vector2(4f, -4f));
            // Zoom-out divides and zoom-in multiplies by the same step, so one tap of each returns
            // to the previous zoom.
            zoomOut.Pressed += () => MinimapZoom = minimapZoom / MinimapZoomStep;
            var zoomIn = MinimapZoomButton(map, "minimapzoomin", "+", new Vector2(42f, -4f));
            zoomIn.Pressed += () => MinimapZoom = minimapZoom * MinimapZoomStep;

            BuildMinimapChannelButton(map);
        }

        /// <summary>The current channel under the minimap zoom; tap to switch
        /// channels.</summary>
        private void BuildMinimapChannelButton(RectTransform map)
        {
            // ToggleChannelDropdown needs this reference and does nothing while it is null.
            minimapRect = map;
            var go = new GameObject("Button_minimapchannel", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            go.transform.SetParent(map, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(Px(-4f), Px(4f));
            rt.sizeDelta = new Vector2(Px(64f), Px(64f));

            var img = go.GetComponent<Image>();
            img.sprite = RanHudSkin.Button;
            img.color = new Color(1f, 1f, 1f, 0.85f);
            img.raycastTarget = true;

            // A channel number of 0 or below is shown as CH1.
            channelButtonText = Label(rt, $"CH{Mathf.Max(1, GameSession.ChannelNo)}",
                Mathf.RoundToInt(23.04f), TextAnchor.MiddleCenter, Color.white, Vector2.zero, Vector2.zero,
                true, false, false, null, null);
            channelButtonText.fontStyle = FontStyle.Bold;
            Shadowed(channelButtonText);

            var button = go.GetComponent<RanHudButton>();
            button.Id = "minimapchannel";
            button.Init(img, null, channelButtonText);
            // Registered under its Id, so a second build with the same key replaces the earlier
            // entry.
            buttons["minimapchannel"] = button;
            button.Pressed += ToggleChannelDropdown;
        }

        private void ToggleChannelDropdown()
        {
            // A second tap on the channel button closes the open dropdown instead of stacking
            // another.
            if (channelDropdown != null) { CloseChannelDropdown(); return; }
            if (minimapRect == null) return;
            var canvasRt = minimapRect.parent as RectTransform;
            if (canvasRt == null) return;

            // The root is a full-canvas catcher: any tap outside the panel hits its Button and
            // closes the dropdown. Last sibling puts it above the rest of the HUD.
            var root = new GameObject("ChannelDropdown",
                typeof(RectTransform), typeof(Image), typeof(Button));
            root.transform.SetParent(canvasRt, false);
            root.transform.SetAsLastSibling();
            var rt = root.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var img = root.GetComponent<Image>();
            // The alpha is near zero, so the backdrop stays effectively invisible while still
            // covering the whole canvas.
            img.color = new Color(0, 0, 0, 0.001f);
            img.raycastTarget = true;
            var btn = root.GetComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(CloseChannelDropdown);

            channelDropdown = root;

            // Position the dropdown panel just below the minimap's bottom-right
            // corner, in the canvas-local coordinate space.
            var corners = new Vector3[4];
            minimapRect.GetWorldCorners(corners);
            // GetWorldCorners orders corners bottom-left, top-left, top-right, bottom-right, so
            // index 3 is the minimap's bottom-right corner. It is moved into canvas-local space so
            // it can serve as an anchored position below.
            var bottomLeft = canvasRt.InverseTransformPoint(corners[3]);

            var panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panelGo.transform.SetParent(root.transform, false);
            var prt = panelGo.GetComponent<RectTransform>();
            // Anchoring at the canvas pivot makes anchoredPosition use the same origin as
            // InverseTransformPoint. With pivot (1, 1), the panel's top-right corner sits 4 px
            // below the minimap's bottom-right corner.
            prt.anchorMin = prt.anchorMax = canvasRt.pivot;
            prt.pivot = new Vector2(1f, 1f);
            prt.anchoredPosition = new Vector2(bottomLeft.x, bottomLeft.y - Px(4f));
            prt.sizeDelta = new Vector2(Px(300f), Px(56f));
            var pimg = panelGo.GetComponent<Image>();
            pimg.sprite = RanHudSkin.Plate;
            pimg.color = new Color(0.06f, 0.07f, 0.10f, 0.96f);
            // The panel takes its own raycasts, so taps on it do not fall through to the
            // backdrop's close button.
            pimg.raycastTarget = true;

            var loading = Label(prt, Tr.T("กำลังโหลดรายการชาแนล..."),
                22, TextAnchor.MiddleCenter, new Color(0.80f, 0.80f, 0.85f),
                Vector2.zero, Vector2.zero, true, false, false, null, null);

            // A false return means no request went out. The callback never fills the panel, so the
            // loading label is reused for the not-connected message. The dropdown stays open until
            // the backdrop is tapped.
            if (!RanChannelTransfer.RequestList(rows =>
            {
                // The list may arrive after this dropdown was closed or replaced by a newer one;
                // in that case channelDropdown no longer equals the captured root, so the rows are
                // dropped instead of filling a stale panel.
                if (channelDropdown != root) return;
                UnityEngine.Object.Destroy(loading.gameObject);
                FillChannelDropdown(prt, rows);
            }))
                loading.text = Tr.T("ไม่ได้เชื่อมต่อเซิร์ฟเวอร์");
        }
    }
}
