/*
 * Builds the mobile HUD's buttons and small widgets as new UI GameObjects and connects their
 * presses to the HUD's own events or straight to other client systems. The build methods place
 * each button from layout data and keep it in a field or list. The public setters and refresh
 * methods later update those stored objects. Count labels are appended to their lists in the same
 * order as their buttons, so a list index is the slot number. The mail badge goes on gridButton
 * when it already exists, so building the quick-slot opener first decides where that badge lands.
 * Static event handlers are removed before being added, so building again never stacks duplicate
 * handlers.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Original RAN Online mobile HUD rebuilt from V1's 1536x864 layout data.
    /// </summary>
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        private void FillChannelDropdown(RectTransform panel, List<RanChannelTransfer.ChannelInfo> rows)
        {
            // Takes at least one row so an empty list still gets a one-row panel: 0 or 1 channel
            // gives height Px(68), and 3 channels give Px(184), with rows at top offsets 5, 63 and
            // 121.
            int n = Mathf.Max(1, rows.Count);
            panel.sizeDelta = new Vector2(Px(300f), Px(10f + 58f * n));

            for (int i = 0; i < rows.Count; i++)
            {
                RanChannelTransfer.ChannelInfo c = rows[i];
                // Each row is named after its channel number, so two rows with the same number
                // share a name.
                GameObject row = new GameObject($"Channel{c.No}", typeof(RectTransform), typeof(Image), typeof(Button));
                row.transform.SetParent(panel, false);
                RectTransform rr = row.GetComponent<RectTransform>();
                rr.anchorMin = rr.anchorMax = new Vector2(0.5f, 1f);
                rr.pivot = new Vector2(0.5f, 1f);
                rr.anchoredPosition = new Vector2(0f, -Px(5f + 58f * i));
                rr.sizeDelta = new Vector2(Px(290f), Px(55f));
                Image rb = row.GetComponent<Image>();
                rb.sprite = RanHudSkin.Plate;
                // The channel the player is on gets a red tint, and every other row gets a dark
                // slate tint.
                rb.color = c.Current
                    ? new Color(0.55f, 0.12f, 0.14f, 0.95f)
                    : new Color(0.16f, 0.18f, 0.24f, 0.95f);
                rb.raycastTarget = true;

                GameObject light = new GameObject("Light", typeof(RectTransform), typeof(Image));
                light.transform.SetParent(rr, false);
                RectTransform lr = light.GetComponent<RectTransform>();
                lr.anchorMin = lr.anchorMax = new Vector2(0f, 0.5f);
                lr.pivot = new Vector2(0f, 0.5f);
                lr.anchoredPosition = new Vector2(Px(10f), 0f);
                lr.sizeDelta = new Vector2(Px(16f), Px(16f));
                Image li = light.GetComponent<Image>();
                li.sprite = RanHudSkin.Plate;
                // The small status light is red when the channel is full or in maintenance, and
                // green otherwise.
                li.color = (c.Full || c.Maintenance)
                    ? new Color(1f, 0.25f, 0.25f)
                    : new Color(0.3f, 0.95f, 0.45f);
                li.raycastTarget = false;

                // Maintenance wins over Full, and WarOnly only picks between the two maintenance
                // texts. An open channel shows its load as Online/Max, for example "12/100".
                string status = c.Maintenance
                    ? (c.WarOnly ? Tr.T("เฉพาะช่วงสงคราม") : Tr.T("ปิดปรับปรุง"))
                    : (c.Full ? Tr.T("เต็ม") : $"{c.Online}/{c.Max}");
                // Channel line plus a PK suffix on PK channels.
                Text ri = Label(rr, Tr.F("ชาแนล {0}{1}", c.No, c.Pk ? " (PK)" : ""), 23,
                    TextAnchor.MiddleLeft, Color.white, new Vector2(Px(34f), 0f), new Vector2(Px(160f), Px(58f)),
                    false, true, false);
                ri.fontStyle = FontStyle.Bold;
                Label(rr, status, 20, TextAnchor.MiddleRight,
                    (c.Full || c.Maintenance) ? new Color(1f, 0.45f, 0.45f) : new Color(0.6f, 0.95f, 0.65f),
                    new Vector2(Px(-10f), 0f), new Vector2(Px(110f), Px(58f)), false, true, true);

                // The number and the full flag are copied when the row is built, so a click acts
                // on the values the row showed.
                int no = c.No;
                bool full = c.Full;
                Button button = row.GetComponent<Button>();
                // With no transition, the row keeps the tint set above when hovered or pressed.
                button.transition = Selectable.Transition.None;
                button.onClick.AddListener(() =>
                {
                    // The dropdown closes on every pick, including a pick of the current channel
                    // or of a full one.
                    CloseChannelDropdown();
                    // Picking the channel already in use only closes the list.
                    if (no == GameSession.ChannelNo) return;
                    // Only the Full flag is checked here before asking RanChannelTransfer to
                    // switch.
                    if (full)
                    {
                        ShowNotice(Tr.F("ชาแนล {0} เต็มแล้ว", no));
                        return;
                    }
                    RanChannelTransfer.SwitchTo(no);
                });
            }
        }

        private void CloseChannelDropdown()
        {
            // Safe to call repeatedly: the field is cleared after Destroy, so a second call
            // returns at once.
            if (channelDropdown == null) return;
            Destroy(channelDropdown);
            channelDropdown = null;
        }

        /// <summary>A +/- step button on the minimap, parented to the map so it scales with it.</summary>
        private RanHudButton MinimapZoomButton(RectTransform map, string id, string label, Vector2 offset)
        {
            GameObject node = new GameObject("Button_" + id, typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            node.transform.SetParent(map, false);
            RectTransform rt = node.GetComponent<RectTransform>();
            // Anchored to the map's bottom-left corner; offset.y is negated, so a positive y moves
            // the button downward.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
            rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = new Vector2(Px(offset.x), Px(-offset.y));
            rt.sizeDelta = new Vector2(Px(34f), Px(34f));
            Image plate = node.GetComponent<Image>();
            plate.sprite = RanHudSkin.Button;
            plate.color = new Color(1f, 1f, 1f, 0.85f);
            plate.raycastTarget = true;
            Text glyph = Label(rt, label, Mathf.RoundToInt(21.08f), TextAnchor.MiddleCenter, Color.white, Vector2.zero, Vector2.zero,
                true, false, false);
            glyph.fontStyle = FontStyle.Bold;
            Shadowed(glyph);
            RanHudButton hb = node.GetComponent<RanHudButton>();
            hb.Id = id;
            hb.Init(plate, null, glyph);
            // Registers the button in the shared buttons map under its id; a repeated id replaces
            // the earlier entry.
            buttons[id] = hb;
            return hb;
        }

        public void RefreshPkButtonForMap()
        {
            // Public entry point for map changes; it runs the same refresh as a PK mode change.
            RefreshPkButton();   // live button + reason notice on zone transitions
        }

        private void RefreshPkButton()
        {
            if (pkButton == null) return;
            // Explain why PK mode couldn't turn on: safe zone, map, server or channel.
            int reason = RanPvpClient.PkModeReason;
            // A reason notice appears only when the reason differs from the last one seen. Because
            // 0 is also recorded, the sequence 1, 1, 0, 1 shows the notice on the first and the
            // fourth call.
            if (reason != 0 && reason != lastPkReasonShown)
            {
                string why = reason switch
                {
                    1 => Tr.T("ที่นี่เป็นเขตปลอดภัย เปิดโหมด PK ไม่ได้"),
                    2 => Tr.T("แมพนี้ไม่ใช่เขต PK"),
                    3 => Tr.T("เซิร์ฟเวอร์ปิดระบบ PK อยู่"),
                    4 => Tr.T("แชแนลนี้ปิดระบบ PK เปิดโหมด PK ไม่ได้"),
                    _ => Tr.T("เปิดโหมด PK ไม่ได้ตอนนี้"),
                };
                ShowNotice(why);
            }
            lastPkReasonShown = reason;
            // Shown only on a map that is not a peace zone and is a PK zone, so either check alone
            // hides it.
            bool visible = !RanMapCatalog.IsPeaceZone(GameSession.MapId)
                && RanPvpClient.IsPkZone(GameSession.MapId);
            pkButton.gameObject.SetActive(visible);
            // A hidden button returns before colours or the mode notice are handled, so a mode
            // change while hidden is announced once the button shows again.
            if (!visible) return;
            bool on = RanPvpClient.PkMode;
            if (pkButton.Face != null)
            {
                // With art: bright when on, dimmed when off; the plain plate turns red when on.
                pkButton.Face.color = pkUsesArt
                    ? (on ? Color.white : new Color(0.6f, 0.6f, 0.6f, 0.95f))
                    : (on ? new Color(0.95f, 0.15f, 0.12f, 1f) : new Color(1f, 1f, 1f, 0.85f));
            }
            if (pkButton.Label != null)
                pkButton.Label.color = on ? Color.white : new Color(0.9f, 0.9f, 0.9f);
            // On state gets a gold outline around the button; off keeps it transparent.
            var outline = pkButton.GetComponent<Outline>();
            // The Outline is added on first use and reused on later refreshes.
            if (outline == null) outline = pkButton.gameObject.AddComponent<Outline>();
            outline.effectColor = on
                ? new Color(1f, 0.85f, 0.2f, 0.95f)
                : new Color(0, 0, 0, 0);
            outline.effectDistance = new Vector2(3f, -3f);
            // The on/off notice fires only when the mode differs from the last one announced.
            if (on != lastPkModeShown)
            {
                lastPkModeShown = on;
                ShowNotice(on ? Tr.T("เปิดโหมด PK แล้ว - โจมตีผู้เล่นอื่นได้") : Tr.T("ปิดโหมด PK แล้ว"));
            }
        }

        private void BuildSystemButtons(RectTransform root)
        {
            // Menu button: atlas icon when available, otherwise a text plate.
            RanHudButton menuBtn = RanMenuIcons.Get("menu") != null
                ? AtlasIconButton(root, "menu", null, TopRight, Layout.MenuPos, Layout.MenuSize, "menu")
                : PlateButton(root, "menu", Tr.T("เมนู"), TopRight, Layout.MenuPos, Layout.MenuSize);
            // The HUD event is read when pressed, so subscribers added later still receive the
            // press.
            menuBtn.Pressed += () => MenuPressed?.Invoke();

            // Bag and quest buttons sit beside the menu button.
            AtlasIconButton(root, "bag", "MENU_INVENTORY_BUTTON", TopRight, Layout.BagPos, Layout.BagSize, "bag_duffle").Pressed += () => BagPressed?.Invoke();
            AtlasIconButton(root, "quest", "MENU_QUEST_BUTTON", TopRight, Layout.QuestPos, Layout.QuestSize, "quest").Pressed += () => QuestPressed?.Invoke();

            // The first lambda is cast to System.Action so the tuple array gets an Action element
            // that the other two lambdas convert to.
            foreach (var (shopId, shopIcon, shopLabel, shopAction) in new[]
            {
                ("topup", "topup", Tr.T("เติม"), (System.Action)(() =>
                    RanItemMallWindow.OpenTopupFromHud())),
                ("mall", "mall", Tr.T("ช็อป"), () => RanItemMallWindow.ToggleFromMenu()),
                ("eventBtn", "event", Tr.T("กิจกรรม"), () => RanEventWindow.ToggleFromMenu()),
            })
            {
                // Some platforms hide the top-up button unless in-app purchase is available.
                if (shopId == "topup" && RanPlatformRules.HideTopup && !RanAppleIap.Available) continue;
                // Shop buttons take position and size from RanHudLayout by id, unlike the bag and
                // quest buttons that use Layout fields.
                Vector2 pos = RanHudLayout.Pos(shopId);
                Vector2 size = RanHudLayout.Size(shopId);
                // The button id is "hud_" plus the icon name, so the event entry is registered as
                // "hud_event", not "eventBtn".
                RanHudButton b = RanMenuIcons.Get(shopIcon) != null
                    ? AtlasIconButton(root, "hud_" + shopIcon, null, TopRight, pos, size, shopIcon)
                    : PlateButton(root, "hud_" + shopIcon, shopLabel, TopRight, pos, size);
                // Every shop button, art or text plate, is collected in eventDoors.
                eventDoors.Add(b.gameObject);
                var action = shopAction;
                b.Pressed += () => action();
            }

            Sprite rideIcon = RanMenuIcons.Get("hud_ride");
            // The text label is used only when the ride icon is missing, so the two never show
            // together.
            vehicleButton = RoundButton(root, "vehicle", BottomLeft,
                new Vector2(Layout.Ride.x, Layout.Ride.y), Layout.Ride.z,
                art: null, label: rideIcon != null ? null : Tr.T("ขี่"), iconOverride: rideIcon);
            vehicleButton.Pressed += () => VehiclePressed?.Invoke();
            // PK button — shown only in PK zones; toggles the PK menu.
            Sprite pkIcon = RanMenuIcons.Get("hud_pk");
            // Recorded for RefreshPkButton, which colours an art button differently from a plain
            // plate.
            pkUsesArt = pkIcon != null;
            pkButton = RoundButton(root, "pk", TopRight,
                Layout.ClubPos, RanHudLayout.Diameter("pk"),
                art: null, label: pkUsesArt ? null : "PK", iconOverride: pkIcon);
            // The PK menu opens under hudRoot when it is set, otherwise under the root passed in
            // here.
            pkButton.Pressed += () => RanPkMenu.Toggle(hudRoot != null ? hudRoot : root);
            // Removing before adding keeps exactly one subscription if the buttons are built more
            // than once.
            RanPvpClient.PkModeChanged -= RefreshPkButton;
            RanPvpClient.PkModeChanged += RefreshPkButton;
            // The first refresh sets the initial visibility and colours without waiting for a mode
            // change.
            RefreshPkButton();

            // The badge sits on the quick-slot opener if it was built before this call, otherwise
            // on the menu button.
            mailBadge = gridButton != null ? BuildSlotCount(gridButton) : BuildSlotCount(menuBtn);
            if (mailBadge != null) mailBadge.color = new Color(1f, 0.86f, 0.36f);
            // The vehicle handler is refreshed at once after subscribing; the friend handler only
            // runs on a later change.
            RanVehicleClient.Changed -= RefreshVehicleButton;
            RanVehicleClient.Changed += RefreshVehicleButton;
            RefreshVehicleButton();
            RanFriendClient.Changed -= OnFriendListChanged;
            RanFriendClient.Changed += OnFriendListChanged;

            // Bonus-time gauge: frame art, a horizontal fill and a countdown label;
            // hidden until bonus time runs.
            RectTransform bonusNode = Node(root, "BonusGauge", TopRight, Layout.BonusPos, Layout.BonusSize);
            bonusRoot = bonusNode.gameObject;
            Vector4 lpRect = new Vector4(2f, 1f, 107f, 17f);   // LP field in wat2.dds (111x19)
            // The art takes 72% of the gauge width and keeps the 111:19 ratio: a 200-wide gauge
            // gives 144 by about 24.65.
            float artW = Layout.BonusSize.x * 0.72f;
            float artH = artW * 19f / 111f;
            RectTransform art = Node(bonusNode, "Art", new Vector2(0f, 0.5f),
                new Vector2(0f, 0f), new Vector2(artW, artH));
            art.anchorMin = art.anchorMax = new Vector2(0f, 0.5f);
            art.pivot = new Vector2(0f, 0.5f);
            art.anchoredPosition = Vector2.zero;
            Vector2 lpSize = new Vector2(111f, 19f);
            Image frame = FractionNode(art, "Frame", lpSize, lpRect).gameObject.AddComponent<Image>();
            frame.sprite = RanUiAtlas.SpriteFor("BONUSTIME_CHARGE_IMAGE");
            frame.raycastTarget = false;
            if (frame.sprite == null) frame.color = new Color(0.25f, 0.25f, 0.27f, 0.9f);
            // The fill rect is the frame rect moved in by one unit: (2,1,107,17) becomes
            // (3,2,105,15).
            RectTransform fn = FractionNode(art, "Fill", lpSize,
                new Vector4(lpRect.x + 1f, lpRect.y + 1f, lpRect.z - 2f, lpRect.w - 2f));
            bonusFill = fn.gameObject.AddComponent<Image>();
            bonusFillCharge = RanUiAtlas.SpriteFor("BONUSTIME_CHARGE_OVERIMAGE");
            bonusFillBuster = RanUiAtlas.SpriteFor("BONUSTIME_CONSUME_OVERIMAGE");
            // Without the charge sprite, the fill uses the solid skin sprite and gets the green
            // tint set below. The consume sprite is stored next to it.
            bonusFill.sprite = bonusFillCharge ?? RanHudSkin.Load("solid");
            // A left-to-right horizontal fill that starts empty; only fillAmount has to change to
            // show progress.
            bonusFill.type = Image.Type.Filled;
            bonusFill.fillMethod = Image.FillMethod.Horizontal;
            bonusFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            bonusFill.fillAmount = 0f;
            bonusFill.raycastTarget = false;
            if (bonusFillCharge == null) bonusFill.color = new Color(0.58f, 0.8f, 0.52f, 0.95f);
            Image labelArt = FractionNode(art, "LabelArt", lpSize, new Vector4(10f, 4f, 91f, 11f)).gameObject.AddComponent<Image>();
            labelArt.sprite = RanUiAtlas.SpriteFor("BONUSTIME_IMAGE");
            labelArt.raycastTarget = false;
            // A missing label sprite hides that image, whereas a missing frame sprite is drawn as
            // a grey plate.
            if (labelArt.sprite == null) labelArt.enabled = false;
            // The countdown sits 6 units right of the art and takes the rest of the gauge width.
            bonusLabel = Label(bonusNode, string.Empty, 12, TextAnchor.MiddleLeft,
                new Color(1f, 0.92f, 0.65f),
                new Vector2(artW + 6f, 0f), new Vector2(Layout.BonusSize.x - artW - 6f, Layout.BonusSize.y),
                false, false, false);
            Shadowed(bonusLabel);
            // The gauge starts hidden, and RanBonusTimeGauge.Refresh is then asked to bring it up
            // to date.
            bonusRoot.SetActive(false);
            RanBonusTimeGauge.Refresh();
        }

        private void BuildQuickSlotOpener(RectTransform root)
        {
            // Stored in gridButton, which BuildSystemButtons checks when placing the mail badge.
            gridButton = RoundButton(root, "quickslots", TopRight,
                Layout.QuickPos, Layout.QuickSize, RanHudSkin.Grid, null);   // no bare hole
            gridButton.Pressed += () => QuickSlotsPressed?.Invoke();
        }

        public void SetItemCount(int slot, int count)
        {
            // Out-of-range or missing slots are ignored, and a count of zero or less clears the
            // text.
            if (slot < 0 || slot >= itemCounts.Count || itemCounts[slot] == null) return;
            itemCounts[slot].text = count > 0 ? count.ToString() : string.Empty;
        }

        public void SetCardCount(int slot, int count)
        {
            if (slot < 0 || slot >= cardCounts.Count || cardCounts[slot] == null) return;
            cardCounts[slot].text = count > 0 ? count.ToString() : string.Empty;
        }

        public void SetMailBadge(int count)
        {
            // Does nothing if no badge was built; zero or negative clears it.
            if (mailBadge != null)
                mailBadge.text = count > 0 ? count.ToString() : string.Empty;
        }

        private Text BuildSlotCount(RanHudButton button)
        {
            // The label is parented to the button so it moves and hides with it.
            GameObject count = new GameObject("Count", typeof(RectTransform), typeof(Text));
            count.transform.SetParent(button.transform, false);
            RectTransform rect = (RectTransform)count.transform;
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            // Pinned to the button's bottom-right corner with a 2-unit inset.
            rect.pivot = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-2f, 2f);
            rect.sizeDelta = new Vector2(46f, 24f);
            Text c = count.GetComponent<Text>();
            c.font = font;
            c.text = string.Empty;
            c.fontSize = 18;
            c.fontStyle = FontStyle.Bold;
            c.alignment = TextAnchor.LowerRight;
            c.color = Color.white;
            // Raycasts are off so taps pass through the number to the button.
            c.raycastTarget = false;
            // Overflow with a right pivot and right alignment lets long numbers spread left past
            // the 46-unit box.
            c.horizontalOverflow = HorizontalWrapMode.Overflow;
            Shadowed(c);
            return c;
        }

        private void BuildSkillWheel(RectTransform root)
        {
            // Item column beside the skill wheel.
            for (int i = 0; i < Layout.Items.Length; i++)
            {
                Vector3 e = Layout.Items[i];
                // Copied because the for loop's i is one shared variable; without the copy every
                // handler would read the final value.
                int slot = i;
                RanHudButton item = RoundButton(root, $"item{i}", BottomRight,
                    new Vector2(e.x, e.y), e.z, art: RanHudSkin.Bolt);   // no bare holes
                item.Slot = slot;
                item.Pressed += () => ItemPressed?.Invoke(slot);
                // Tints cycle through ItemSlotColors, so slot 5 of a 4-colour table reuses colour
                // 1.
                if (item.Icon != null) item.Icon.color = ItemSlotColors[slot % ItemSlotColors.Length];
                // Added in slot order, so itemCounts[slot] is this button's count label for
                // SetItemCount.
                itemCounts.Add(BuildSlotCount(item));
                itemButtons.Add(item);
            }

            // Card column: a short tap uses the card; a long press or right click
            // raises the long-press action for the slot.
            for (int i = 0; i < Layout.Cards.Length; i++)
            {
                Vector3 e = Layout.Cards[i];
                int slot = i;
                RanHudButton card = RoundButton(root, $"card{i}", BottomRight,
                    new Vector2(e.x, e.y), e.z, art: RanHudSkin.Grid);   // no bare holes
                card.Slot = slot;
                // Held 0.45 seconds, the card raises the long-press event instead; a right click
                // raises the same event.
                card.LongPressSeconds = 0.45f;
                card.Pressed += () => CardPressed?.Invoke(slot);
                card.LongPressed += () => CardLongPressed?.Invoke(slot);
                card.RightPressed += () => CardLongPressed?.Invoke(slot);
                if (card.Icon != null) card.Icon.color = CardSlotGlyph;
                cardCounts.Add(BuildSlotCount(card));
                cardButtons.Add(card);
            }

            for (int i = 0; i < Layout.Skills.Length; i++)
            {
                Vector3 e = Layout.Skills[i];
                int slot = i;
                // Each slot carries the swirl art so an empty slot doesn't read as a hole.
                RanHudButton skill = RoundButton(root, $"skill{i}", BottomRight,
                    new Vector2(e.x, e.y), e.z, art: RanHudSkin.Swirl);
                skill.Slot = slot;
                skill.Pressed += () => SkillPressed?.Invoke(slot);
                skillButtons.Add(skill);
                // In the PC layout skill slots are still built and listed but hidden, so slot
                // indices stay the same.
                if (RanPcSkillBar.UsesPcLayout) skill.gameObject.SetActive(false);
            }

            AttackButton = RoundButton(root, "attack", BottomRight,
                new Vector2(Layout.Attack.x, Layout.Attack.y), Layout.Attack.z, art: RanHudSkin.Star,
                iconOverride: RanHudSkin.AttackButton);
            AttackButton.Pressed += () => AttackPressed?.Invoke();
            if (RanPcSkillBar.UsesPcLayout) AttackButton.gameObject.SetActive(false);

            // Always four pages; the handler gets the 0-based page, while names and labels use 1
            // to 4.
            for (int i = 0; i < 4; i++)
            {
                int page = i;
                Vector3 pb = Layout.Page(i);
                RanHudButton pageButton = RoundButton(root, "page" + (i + 1),
                    BottomRight, new Vector2(pb.x, pb.y), pb.z, art: null,
                    label: (i + 1).ToString());
                pageButton.Pressed += () => PageSelected?.Invoke(page);
                PageButtons.Add(pageButton);
                if (RanPcSkillBar.UsesPcLayout) pageButton.gameObject.SetActive(false);
            }
            SkillPageText = null;

            armSwapButton = RoundButton(root, "armSwap", BottomRight,
                new Vector2(Layout.ArmSwap.x, Layout.ArmSwap.y), Layout.ArmSwap.z, art: null, label: "A");
            armSwapButton.Pressed += () => ArmSwapPressed?.Invoke();
            // The button starts hidden until SetArmSwap shows it.
            armSwapButton.gameObject.SetActive(false);
        }

        public void SetArmSwap(bool visible, bool useSub, bool pending)
        {
            // Returns quietly if the skill wheel has not been built yet.
            if (armSwapButton == null) return;
            armSwapButton.gameObject.SetActive(visible);
            // "..." while a swap is pending overrides the A/B letter; a hidden button keeps its
            // old text.
            if (visible && armSwapButton.Label != null)
                armSwapButton.Label.text = pending ? "..." : (useSub ? "B" : "A");
        }
    }
}
