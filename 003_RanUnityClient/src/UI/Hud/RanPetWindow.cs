/*
 * Builds and keeps up the summoned-pet window: a status pane rebuilt from RanPetClient state, plus
 * modal sheets for choosing an active skill, a colour or a style. The static openers create the
 * single shared instance on first use and open it. They call Refresh before any picker, because
 * Refresh closes whatever sheet is showing. Refresh destroys and re-creates every child of the
 * pane, laying rows top to bottom with a running y, and it runs again whenever
 * RanPetClient.Changed fires while the component is enabled. Buttons and sheets send their choices
 * through RanPetClient calls; the pane itself is redrawn only by Refresh.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud;

/// <summary>Summoned-pet window: status, skill slots, accessories, and the colour and style pickers.</summary>
public sealed class RanPetWindow : RanAtlasWindow
{
    /// <summary>
    /// The one shared window. The static openers create it on first use and reuse it afterwards, so
    /// every entry point drives the same pane and sheet.
    /// </summary>
    private static RanPetWindow instance;
    /// <summary>
    /// Parent of every status row; Refresh empties and refills it. A null pane means BuildContent
    /// has not run yet.
    /// </summary>
    private RectTransform pane;
    /// <summary>
    /// The modal sheet now shown, if any. CloseSheet passes it by reference to CloseModalOverlay,
    /// so only one sheet is tracked at a time.
    /// </summary>
    private RectTransform sheet;
    /// <summary>
    /// Shown instead of the pane when no pet is out.
    /// </summary>
    private Text emptyText;

    /// <summary>
    /// Flips visibility, then refreshes only when the result is open, so a window that is closing
    /// is not rebuilt.
    /// </summary>
    public static void Toggle(Transform canvas)
    {
        if (instance == null) instance = Create<RanPetWindow>(canvas);
        instance.Toggle();
        if (instance.IsOpen) instance.Refresh();
    }

    /// <summary>
    /// Opens the window if needed, refreshes, then shows the colour sheet for the given card.
    /// Refresh must come first because it calls CloseSheet, which would remove a picker shown
    /// before it.
    /// </summary>
    public static void OpenColorPicker(Transform canvas, GameSession.OwnedItem card)
    {
        if (instance == null) instance = Create<RanPetWindow>(canvas);
        if (!instance.IsOpen) instance.Toggle();
        instance.Refresh();
        instance.ShowColorPicker(card);
    }

    /// <summary>
    /// Same order as OpenColorPicker: the style sheet is shown last so Refresh does not close it.
    /// </summary>
    public static void OpenStylePicker(Transform canvas, GameSession.OwnedItem card)
    {
        if (instance == null) instance = Create<RanPetWindow>(canvas);
        if (!instance.IsOpen) instance.Toggle();
        instance.Refresh();
        instance.ShowStylePicker(card);
    }

    protected override string Title => RanUnityClient.World.RanGameWord.Get("SUMMON_WINDOW_STATIC");
    /// <summary>
    /// 520 by 480 design units from Design; the pane inside is 500 by 460 after the 10-unit padding
    /// on each side.
    /// </summary>
    protected override Vector2 ClientSize => new(Design.Width, Design.Height);
    protected override float HeightFraction => 0.84f;

    /// <summary>
    /// Builds the fixed parts once: the backdrop, the no-pet text and the empty pane, then fills
    /// the pane through Refresh. The backdrop is placed first so later siblings draw over it.
    /// </summary>
    protected override void BuildContent()
    {
        var back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
        var backImage = back.gameObject.AddComponent<Image>();
        backImage.color = PanelBack;
        backImage.raycastTarget = false;
        RanPartyWindowParts.Outline(back, PanelEdge);

        // At y 228 with height 24, the text's centre sits at 240, half of the 480 design height.
        emptyText = TextAt(Body, "Empty", new Vector4(10, 228, 500, 24),
            Tr.T("ไม่มีสัตว์เลี้ยงออกมา — ใช้บัตรสัตว์เลี้ยงจากกระเป๋า"), TextAnchor.MiddleCenter, TextOff);
        emptyText.fontSize = Mathf.Max(9, Mathf.RoundToInt(13 * Scale));
        emptyText.horizontalOverflow = HorizontalWrapMode.Wrap;

        pane = Place(Body, "Pane", new Vector4(Design.Pad, Design.Pad,
            Design.Width - Design.Pad * 2, Design.Height - Design.Pad * 2));
        Refresh();
    }

    /// <summary>
    /// Subscribing on enable and unsubscribing on disable keeps one handler per enabled window, so
    /// state changes rebuild the pane only while the window is active.
    /// </summary>
    private void OnEnable() => RanPetClient.Changed += Refresh;
    private void OnDisable() => RanPetClient.Changed -= Refresh;

    /// <summary>
    /// A negative mid marks an empty slot. When the table has no entry or no name, the raw pair is
    /// shown; mid 12 and sid 3 give "12/3".
    /// </summary>
    private static string SkillName(int mid, int sid)
    {
        if (mid < 0) return Tr.T("ว่าง");
        var skill = RanSkillTable.Get(mid, sid);
        return skill == null || string.IsNullOrEmpty(skill.Name) ? $"{mid}/{sid}" : skill.Name;
    }

    /// <summary>
    /// Effect text for a learned skill at the player's level, used in the skill picker captions.
    /// Levels in Learned are zero-based (shown elsewhere as Lv level+1), so the lookup asks At for
    /// level+1. A skill missing from Learned keeps level 0 and asks for 1. An unknown skill gives
    /// an empty string.
    /// </summary>
    private static string EffectOfLearned(int mid, int sid)
    {
        var skill = RanSkillTable.Get(mid, sid);
        if (skill == null) return string.Empty;
        // Resolve the level the player learned, not Lv1.
        var learned = (short)0;
        foreach (var (lMid, lSid, level) in RanPetClient.Learned)
        {
            if (lMid == mid && lSid == sid) { learned = level; break; }
        }
        // When At finds no data the value falls back to 0 rather than dropping the text.
        var data = skill.At(learned + 1);
        return RanPetClient.FactEffectText(new RanPetClient.SkillFact
        {
            Mid = mid,
            Sid = sid,
            Type = skill.BasicType,
            Var = data != null ? data.Value : 0,
        });
    }

    /// <summary>A skill's portrait, or null when the slot is empty or the skill has no icon.</summary>
    private RectTransform SkillIcon(RectTransform parent, string name, Vector4 win, int mid, int sid)
    {
        // Nothing is created for an empty slot or a missing sprite. Callers use the null result to
        // decide whether to indent text beside the icon.
        if (mid < 0) return null;
        var skill = RanSkillTable.Get(mid, sid);
        var sprite = skill?.Icon;
        if (sprite == null || sprite.texture == null) return null;

        var rt = Place(parent, name, win);
        var raw = rt.gameObject.AddComponent<RawImage>();
        raw.texture = sprite.texture;
        raw.raycastTarget = false;
        // Map the sprite's rect inside its atlas texture.
        var r = sprite.textureRect;
        // uvRect takes fractions of the texture, so the pixel rect is divided by the texture size:
        // a 32×32 sprite at (64, 128) in a 256×256 texture gives (0.25, 0.5, 0.125, 0.125).
        raw.uvRect = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height,
            r.width / sprite.texture.width, r.height / sprite.texture.height);
        return rt;
    }

    /// <summary>
    /// Rebuilds the whole pane from RanPetClient state. It also closes any open sheet, so a state
    /// change while a picker is up dismisses it. Layout runs top to bottom with a running y in
    /// design units; the footer is pinned at paneH instead of following y.
    /// </summary>
    private void Refresh()
    {
        // Guards calls that arrive before BuildContent has created the pane, such as a Changed
        // event.
        if (pane == null) return;
        var has = RanPetClient.HasPet;
        emptyText.gameObject.SetActive(!has);
        pane.gameObject.SetActive(has);
        // Children are removed before the pet check, so when the pet goes away the hidden pane is
        // left empty.
        Clear(pane);
        CloseSheet();
        if (!has) return;

        var width = Design.Width - Design.Pad * 2;
        var y = 0f;
        // Row names its labels from y, so each row here must sit at a distinct y.
        Row(y, RanUnityClient.World.RanGameWord.Get("PET_TEXT_STATIC", 0), string.IsNullOrEmpty(RanPetClient.Name) ? "-" : RanPetClient.Name, Gold);
        // Drawn on the same y as the name row, right-aligned in the last 170 units, so it shares
        // that row before y advances.
        Label(pane, "RenameHint", new Vector4(width - 170, y, 170, Design.RowH),
            Tr.T("(ตั้งชื่อด้วยบัตรเปลี่ยนชื่อ)"), TextOff, TextAnchor.MiddleRight);
        y += Design.RowH;
        Row(y, RanUnityClient.World.RanGameWord.Get("PET_TEXT_STATIC", 1),
            Tr.F("ชนิด {0}  (มอน {1}/{2})", RanPetClient.PetType, RanPetClient.CrowMid, RanPetClient.CrowSid), TextOn);
        y += Design.RowH;

        var full = RanPetClient.Full;
        // Clamped to at least 1 so a zero maximum cannot divide by zero below.
        var maxFull = Mathf.Max(1, RanPetClient.MaxFull);
        Label(pane, "FullLabel", new Vector4(0, y, 100, Design.RowH), RanUnityClient.World.RanGameWord.Get("ITEM_PET_FULL"), TextOff, TextAnchor.MiddleLeft);
        var barBack = Place(pane, "BarBack", new Vector4(100, y + 6, width - 100, 16));
        var barBackImage = barBack.gameObject.AddComponent<Image>();
        barBackImage.color = new Color(0.05f, 0.05f, 0.07f);
        barBackImage.raycastTarget = false;
        RanPartyWindowParts.Outline(barBack, RowEdge);
        // Fill fraction, clamped to 0..1 so an over-full value cannot overrun the bar. With a
        // 500-unit pane the bar is 400 wide and the fill area 398; Full 30 of 120 gives 0.25 and a
        // 99.5-unit fill.
        var fillWidth = Mathf.Clamp01((float)full / maxFull);
        var fillRt = Place(barBack, "Fill", new Vector4(1, 1, Mathf.Max(0, (width - 100 - 2) * fillWidth), 14));
        var fill = fillRt.gameObject.AddComponent<Image>();
        // The bar colour and the hungry suffix both follow IsHungry, not the fill ratio.
        fill.color = RanPetClient.IsHungry ? BarLow : BarOk;
        fill.raycastTarget = false;
        Label(barBack, "FullValue", new Vector4(0, 0, width - 100, 16),
            $"{full}/{maxFull}" + (RanPetClient.IsHungry ? Tr.T("  (หิว)") : string.Empty), TextOn, TextAnchor.MiddleCenter);

        // The 16-unit bar starts 6 below y; 32 covers it plus spacing.
        y += 32;

        if (RanPetClient.HasSkin)
        {
            // Seconds are split into h:mm:ss by the format below; 3725 seconds shows as 1:02:05.
            var left = RanPetClient.SkinSecondsLeft;
            var skinName = string.IsNullOrEmpty(RanPetClient.SkinName)
                ? $"{RanPetClient.SkinMobMid}/{RanPetClient.SkinMobSid}" : RanPetClient.SkinName;
            Row(y, Tr.T("โฉม"), Tr.F("{0}  (เหลือ {1}:{2:00}:{3:00})", skinName, left / 3600, left / 60 % 60, left % 60), TextOn);
            y += Design.RowH;
        }

        if (RanPetClient.Sad)
        {
            Row(y, Tr.T("สถานะ"), Tr.T("เศร้า (เจ้าของล้ม)"), BarLow);
            y += Design.RowH;
        }

        // The skill section: the two slots, the learned list and the read-only effect rows at a fixed height,
        // so a long learned list scrolls inside the pane instead of growing past the window.
        Label(pane, "SkillTitle", new Vector4(0, y, width, Design.RowH), RanUnityClient.World.RanGameWord.Get("PET_NAME_STATIC", 1), Gold, TextAnchor.MiddleLeft);
        y += Design.RowH;

        // Two fixed slot buttons, A and B, 248 units apart (236 wide plus a 12 gap). A slot at or
        // past MaxSkillSlot shows a locked caption and gets a null action, which Button turns into
        // a greyed no-op.
        for (var slot = 0; slot < 2; slot++)
        {
            // Copied per iteration so each lambda opens the picker for its own slot, not the final
            // loop value.
            var captured = slot;
            var unlocked = slot < RanPetClient.MaxSkillSlot;
            var active = RanPetClient.Active[slot];
            var caption = (slot == 0 ? "A: " : "B: ") + (unlocked ? SkillName(active.Mid, active.Sid) : Tr.T("ยังไม่เปิด (บัตรสกิลคู่)"));
            const float slotW = Design.SlotW;
            Button(pane, $"Slot{slot}", new Vector4(slot * 248, y, slotW, Design.SlotH), caption,
                unlocked ? () => ShowSkillPicker(captured) : null);
            const float slotIconSize = 32f;
            // Locked slots pass mid -1 so SkillIcon places no icon even if Active holds a skill.
            // The 32-unit icon is centred in the 44-high button, 6 below its top, and drawn after
            // it so it sits on top.
            SkillIcon(pane, $"SlotIcon{slot}", new Vector4(slot * 248 + 8, y + (Design.SlotH - slotIconSize) / 2, slotIconSize, slotIconSize),
                unlocked ? active.Mid : -1, active.Sid);
        }
        // Slot height 44 plus a 6-unit gap.
        y += 50;

        var learnedLines = new List<string>();
        foreach (var (mid, sid, level) in RanPetClient.Learned)
        {
            var effect = RanPetClient.ShortEffectText(RanSkillTable.Get(mid, sid)?.BasicType ?? -1);
            // Levels are zero-based, so they show one higher; the effect text is added in brackets
            // only when ShortEffectText returns something.
            learnedLines.Add($"{SkillName(mid, sid)} Lv{level + 1}" + (string.IsNullOrEmpty(effect) ? string.Empty : $" ({effect})"));
        }
        // The pane keeps a fixed height; the learned list gets what the fixed rows below leave over.
        const float paneH = 416f;
        // Height kept below the learned list: one row per fact, 4 of spacing, the accessory title
        // row, the 44-high accessory boxes, 4 more and a 6-unit margin above the footer. With two
        // facts that is 56 + 4 + 28 + 44 + 4 + 6 = 142.
        var fixedH = Design.RowH * RanPetClient.Facts.Length + 4f + Design.RowH + 44f + 4f + 6f;
        // The list takes what remains, but never less than 44.8. With no skin or sad row y is 166
        // here, so 416 - 166 - 142 = 108; each extra status row takes 28 from it.
        var learnedH = Mathf.Max(44.8f, paneH - y - fixedH);
        Label(pane, "LearnedTitle", new Vector4(0, y, 100, Design.RowH),
            learnedLines.Count == 0 ? Tr.T("เรียนแล้ว") : Tr.F("เรียนแล้ว {0}", learnedLines.Count), TextOff, TextAnchor.MiddleLeft);
        var learnedPane = Place(pane, "Learned", new Vector4(100, y, width - 100, learnedH));
        // Rows are 22 units each; ScrollList scales this height to match the rows.
        var content = ScrollList(learnedPane, learnedLines.Count * 22f);
        if (learnedLines.Count == 0) Label(content, "None", new Vector4(6, 0, width - 100 - 12, 22), "-", TextOn, TextAnchor.MiddleLeft);
        for (var index = 0; index < learnedLines.Count; index++)
        {
            var row = Label(content, $"Learned{index}", new Vector4(6, index * 22, width - 100 - 12, 22), learnedLines[index], TextOn, TextAnchor.MiddleLeft);
            WrapInside(row, 1);
        }
        y += learnedH;

        // One effect row per entry in Facts.
        for (var slot = 0; slot < RanPetClient.Facts.Length; slot++)
        {
            var fact = RanPetClient.Facts[slot];
            string effect;
            // Three cases: a set fact shows its skill and effect text; an unset fact whose slot is
            // unlocked and holds a skill shows that skill with a note in place of an effect;
            // anything else shows a dash.
            if (fact.IsSet)
            {
                var text = RanPetClient.FactEffectText(fact);
                effect = SkillName(fact.Mid, fact.Sid) + (string.IsNullOrEmpty(text) ? string.Empty : "  -  " + text);
            }
            else if (slot < RanPetClient.MaxSkillSlot && RanPetClient.Active[slot].Mid >= 0)
            {
                effect = SkillName(RanPetClient.Active[slot].Mid, RanPetClient.Active[slot].Sid) + Tr.T("  -  ยังไม่มีผล (เซิร์ฟเวอร์ไม่รู้จักสกิลนี้)");
            }
            else
            {
                effect = "-";
            }
            // The icon follows the effect's own skill: the slot's skill only when the fact is empty.
            var factMid = fact.IsSet ? fact.Mid : (slot < RanPetClient.MaxSkillSlot ? RanPetClient.Active[slot].Mid : -1);
            var factSid = fact.IsSet ? fact.Sid : RanPetClient.Active[slot].Sid;
            // SkillIcon's null result decides the indent: a 20-unit icon plus 4 of spacing moves
            // the text 24 right, otherwise the text starts at 100.
            var labelIndent = SkillIcon(pane, $"FactIcon{slot}", new Vector4(100, y + 4, 20, 20), factMid, factSid) != null ? 24f : 0f;
            Label(pane, $"FactL{slot}", new Vector4(0, y, 100, Design.RowH), slot == 0 ? Tr.T("ผลสกิล A") : Tr.T("ผลสกิล B"), TextOff, TextAnchor.MiddleLeft);
            Label(pane, $"FactV{slot}", new Vector4(100 + labelIndent, y, width - 100 - labelIndent, Design.RowH), effect, TextOn, TextAnchor.MiddleLeft);
            y += Design.RowH;
        }

        // Two accessory frames, each with a take-off control.
        y += 4;
        Label(pane, "AccTitle", new Vector4(0, y, width, Design.RowH), Tr.T("ชุดสัตว์เลี้ยง"), Gold, TextAnchor.MiddleLeft);
        y += Design.RowH;
        // Two boxes share the width with a 12 gap: (500 - 12) / 2 = 244 each.
        var accW = (width - 12) / 2f;
        for (var slot = 0; slot < 2; slot++)
        {
            // The take-off call gets 9 for box A and 10 for box B, not the box index.
            var suit = 9 + slot;
            var acc = RanPetClient.Accessories[slot];
            var x = slot * (accW + 12);
            var box = Place(pane, $"Acc{slot}", new Vector4(x, y, accW, 44));
            var boxImage = box.gameObject.AddComponent<Image>();
            boxImage.color = new Color(0.06f, 0.065f, 0.08f);
            boxImage.raycastTarget = false;
            RanPartyWindowParts.Outline(box, RowEdge);
            Label(box, "Cap", new Vector4(8, 2, accW - 16, 18), slot == 0 ? Tr.T("ช่อง A") : Tr.T("ช่อง B"), TextOff, TextAnchor.MiddleLeft);
            // An empty accessory shows the empty caption and no take-off button. A filled one
            // falls back to main/sub ids when the item table has no entry or no name.
            var item = acc == null ? null : RanUnityClient.World.RanItemTable.Get(acc.Value.MainId, acc.Value.SubId);
            var name = acc == null ? Tr.T("ว่าง") : item?.Name ?? $"{acc.Value.MainId}/{acc.Value.SubId}";
            var nameText = Label(box, "Name", new Vector4(8, 22, accW - 78, 20), name, acc == null ? TextOff : TextOn, TextAnchor.MiddleLeft);
            // Overflow lets a long name run past its 166-unit field (accW - 78) instead of
            // wrapping to a second line.
            nameText.horizontalOverflow = HorizontalWrapMode.Overflow;
            if (acc != null)
            {
                Button(box, "Off", new Vector4(accW - 68, 6, 60, 32), Tr.T("ถอด"), () => RanPetClient.TakeOffAccessory(suit));
            }
        }
        // Box height 44 plus 4. The footer below is placed at paneH, not at this y.
        y += 48;

        // Footer: four equal-width actions across the full pane width.
        var bottomY = paneH;
        const float gap = 8f;
        // (500 - 3 × 8) / 4 = 119 units per button.
        var bottomWidth = (width - gap * 3f) / 4f;
        Button(pane, "Unuse", new Vector4(0f, bottomY, bottomWidth, Design.ButtonH), Tr.T("เรียกกลับ"), () => RanPetClient.Unuse());
        Button(pane, "Feed", new Vector4(bottomWidth + gap, bottomY, bottomWidth, Design.ButtonH), Tr.T("ให้อาหาร"), FeedFromBag);
        Button(pane, "Funny", new Vector4((bottomWidth + gap) * 2f, bottomY, bottomWidth, Design.ButtonH), Tr.T("เล่นด้วย"), () =>
        {
            // Range with int arguments excludes the upper bound, so the lesson is 1, 2 or 3. The
            // same value drives the local animation, when a view exists, and the message sent.
            var lesson = UnityEngine.Random.Range(1, 4);
            RanPetClient.MyView?.PlayFunny(lesson);
            RanPetClient.SendFunny(lesson);
        });
        Button(pane, "Close", new Vector4((bottomWidth + gap) * 3f, bottomY, bottomWidth, Design.ButtonH), Tr.T("ปิด"), Hide);
    }

    /// <summary>Guid of the first pet-food item in the bag, or 0 when there is none.</summary>
    public static long FirstFoodGuid()
    {
        // Bag order decides which food is used; entries with Guid 0 are skipped.
        foreach (var own in GameSession.Bag)
        {
            var item = RanUnityClient.World.RanItemTable.Get(own.MainId, own.SubId);
            if (item != null && item.IsPetFood && own.Guid != 0) return own.Guid;
        }
        return 0;
    }

    /// <summary>Guid of the last summoned card while it is still in the bag, else the first pet card in the bag,
    /// else 0.</summary>
    public static long FirstCardGuid()
    {
        // The last summoned card wins only if that exact Guid is still in the bag. Otherwise the
        // first pet card in bag order is used, skipping Guid 0.
        var summoned = RanPetClient.LastCardGuid;
        if (summoned != 0)
        {
            foreach (var own in GameSession.Bag)
                if (own.Guid == summoned) return summoned;
        }
        foreach (var own in GameSession.Bag)
        {
            var item = RanUnityClient.World.RanItemTable.Get(own.MainId, own.SubId);
            if (item != null && item.IsPetCard && own.Guid != 0) return own.Guid;
        }
        return 0;
    }

    /// <summary>
    /// Handler for the Feed button. Food is checked first, so with neither food nor a card only the
    /// missing-food notice appears.
    /// </summary>
    private void FeedFromBag()
    {
        var food = FirstFoodGuid();
        if (food == 0L) { RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีอาหารสัตว์เลี้ยงในกระเป๋า")); return; }
        // The summoned pet's own card is preferred; FirstCardGuid is the fallback when no pet is
        // out or its card Guid is 0.
        var card = RanPetClient.HasPet && RanPetClient.CardGuid != 0
            ? RanPetClient.CardGuid : FirstCardGuid();
        if (card == 0L) { RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีบัตรสัตว์เลี้ยงในกระเป๋า")); return; }
        RanPetClient.GiveFood(card, food);
    }

    /// <summary>
    /// Opens a sheet listing every learned skill for the given slot (0 = A, 1 = B), plus a remove
    /// button when anything is learned and a cancel button. Picking a row closes the sheet and asks
    /// RanPetClient to change the slot.
    /// </summary>
    private void ShowSkillPicker(int slot)
    {
        CloseSheet();
        var rows = new List<(string Caption, int Mid, int Sid, Action OnPick)>();
        foreach (var entry in RanPetClient.Learned)
        {
            var mid = entry.Mid;
            var sid = entry.Sid;
            // Every learned skill: name, level and effect value.
            var conflict = RanPetClient.CheckSkillChange(slot, mid, sid) == RanPetClient.SkillChangeError.Duplicate;
            var effect = EffectOfLearned(mid, sid);
            var caption = $"{SkillName(mid, sid)} Lv{entry.Level + 1}"
                + (string.IsNullOrEmpty(effect) ? string.Empty : $"  -  {effect}")
                + (conflict ? Tr.T("  (อยู่อีกช่องแล้ว)") : string.Empty);
            // mid and sid are loop-local copies, so each lambda keeps its own skill; slot is the
            // method parameter shared by all rows.
            rows.Add((caption, mid, sid, () => RanPetClient.ChangeActiveSkill(slot, mid, sid)));
        }
        var hasLearned = RanPetClient.Learned.Count > 0;
        var emptyNoLearned = RanPetClient.Learned.Count == 0;
        const float itemH = 42f;
        const float gap = 8f;
        const float hintH = 60f;
        var removeH = hasLearned ? itemH + 5f : 0f;
        var empty = emptyNoLearned ? hintH : 0f;
        var listH = rows.Count * (itemH + 5f);
        const float maxSheetH = Design.Height - Design.Pad * 2;
        // Sheet height without the list: top gap, 26 for the caption, the hint when nothing is
        // learned, the remove row when something is, the cancel row and a bottom gap.
        var headerH = gap + 26 + empty + removeH + itemH + gap;
        // The list is clamped to what is left under 460. With 3 learned skills, listH is 141 and
        // headerH 131, so the sheet is 272 high and does not scroll. With 10 skills, listH is 470
        // and is clamped to 329, and the caption then adds the skill count as a scroll hint.
        var learnedH = Mathf.Clamp(listH, 0, maxSheetH - headerH);
        // The 0.5 tolerance keeps float rounding from marking a list that exactly fits as
        // overflowing.
        var overflow = listH > learnedH + 0.5f;
        var sheetH = headerH + learnedH;
        const float sheetW = 300f;
        // Centred on the window in design units.
        sheet = Overlay("Sheet", (Design.Width - sheetW) / 2f, (Design.Height - sheetH) / 2f, sheetW, sheetH);
        var root = sheet;
        TextAt(root, "Caption", new Vector4(0, gap, sheetW, 22), (slot == 0 ? "Skill : A" : "Skill : B") + (overflow ? Tr.F("  ({0} สกิล - เลื่อนดูได้)", rows.Count) : string.Empty),
            TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(9, Mathf.RoundToInt(13 * Scale));

        var top = gap + 26;
        // With nothing learned the sheet holds only the caption, this hint and the cancel button:
        // 8 + 26 + 60 + 42 + 8 = 144 high.
        if (emptyNoLearned)
        {
            var hintText = TextAt(root, "Hint", new Vector4(gap, top, sheetW - gap * 2, hintH - 6), Tr.T("ยังไม่ได้เรียนสกิล\nใช้ \"หนังสือสกิลสัตว์เลี้ยง\" จากกระเป๋าตอนเรียกสัตว์ออกมา"), TextAnchor.MiddleCenter, TextOff);
            hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            hintText.fontSize = Mathf.Max(9, Mathf.RoundToInt(11 * Scale));
            hintText.resizeTextForBestFit = false;
            top += hintH;
        }

        if (rows.Count > 0)
        {
            // The viewport leaves out the trailing 5-unit gap after the last row, but is never
            // shorter than one row.
            var listPane = Place(root, "List", new Vector4(gap, top, sheetW - gap * 2, Mathf.Max(itemH, learnedH - 5)));
            var content = ScrollList(listPane, listH - 5);
            var offset = 0f;
            for (var i = 0; i < rows.Count; i++)
            {
                var captured = rows[i];
                // A portrait per row, resolved by the skill's (mid, sid).
                const float iconSize = itemH - 10f;
                RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), content, $"Item{i}", new Vector4(0, offset, sheetW - gap * 2, itemH), rows[i].Caption, Color.white, () =>
                {
                    CloseSheet();
                    captured.OnPick?.Invoke();
                });
                // Placed after its row button so the icon draws on top of it at the row's left
                // edge.
                SkillIcon(content, $"ItemIcon{i}", new Vector4(8, offset + (itemH - iconSize) / 2, iconSize, iconSize), rows[i].Mid, rows[i].Sid);
                offset += itemH + 5;
            }
            top += learnedH;
        }

        if (hasLearned)
        {
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), root, "Remove", new Vector4(gap, top, sheetW - gap * 2, itemH), Tr.T("ถอดสกิลออกจากช่องนี้"), new Color(1.0f, 0.78f, 0.72f), () =>
            {
                CloseSheet();
                // Sends -1, -1 for the slot, the same negative mid that SkillName and SkillIcon
                // treat as empty.
                RanPetClient.ChangeActiveSkill(slot, -1, -1);
            });
            top += itemH + 5;
        }

        // Cancel only closes the sheet; nothing is sent.
        RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), root, "Cancel", new Vector4(gap, top, sheetW - gap * 2, itemH), Tr.T("ยกเลิก"), new Color(0.85f, 0.85f, 0.85f), CloseSheet);
    }

    /// <summary>
    /// Turns the viewport into a vertical scroll area and returns the content rect that rows are
    /// placed in; RectMask2D clips those rows to the viewport.
    /// </summary>
    private RectTransform ScrollList(RectTransform viewport, float contentH)
    {
        viewport.gameObject.AddComponent<RectMask2D>();
        // A full-rect hit surface under the content, so wheel scrolling works anywhere inside the viewport.
        var backing = viewport.gameObject.AddComponent<Image>();
        backing.color = new Color(0, 0, 0, 0.18f);
        backing.raycastTarget = true;
        var inner = new GameObject("Content", typeof(RectTransform));
        inner.transform.SetParent(viewport, false);
        var rt = inner.GetComponent<RectTransform>();
        // Anchored to the top edge and stretched across, with the pivot at the top, so rows
        // measured downward from y 0 start at the top of the viewport.
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = new Vector2(1, 1);
        rt.pivot = new Vector2(0.5f, 1);
        rt.anchoredPosition = Vector2.zero;
        // The content height uses the same Scale factor the rows were sized with.
        rt.sizeDelta = new Vector2(0, Mathf.Max(viewport.sizeDelta.y, contentH * Scale));
        var scroll = viewport.gameObject.AddComponent<ScrollRect>();
        viewport.gameObject.AddComponent<RanScrollDragSurface>();
        scroll.content = rt;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped stops the content at its ends instead of springing back.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 28f;
        return rt;
    }

    /// <summary>
    /// Shows twelve fixed colours in a 4×3 grid for the given card. When ChangeableColor is false,
    /// a hint is added and each swatch is shown but made non-interactable with no listener.
    /// </summary>
    private void ShowColorPicker(GameSession.OwnedItem card)
    {
        CloseSheet();
        Color[] colours =
        {
            Color.white, new Color(0.15f, 0.15f, 0.15f), new Color(0.9f, 0.15f, 0.15f), new Color(1.0f, 0.55f, 0.1f),
            new Color(1.0f, 0.9f, 0.2f), new Color(0.25f, 0.8f, 0.3f), new Color(0.2f, 0.85f, 0.9f), new Color(0.25f, 0.4f, 0.95f),
            new Color(0.6f, 0.3f, 0.9f), new Color(1.0f, 0.55f, 0.8f), new Color(0.55f, 0.35f, 0.15f), new Color(0.6f, 0.62f, 0.66f),
        };
        const float sheetW = 320f;
        const float pad = 8f;
        const float swatch = 64f;
        const float gap = 8f;
        var locked = !RanPetClient.ChangeableColor;
        var hintH = locked ? 40f : 0f;
        // 8 + 26 + hint + three rows of 72 + 42 + 8: 300 units, or 340 with the hint.
        var sheetH = pad + 26 + hintH + 3 * (swatch + gap) + 42 + pad;
        sheet = Overlay("Sheet", (Design.Width - sheetW) / 2f, (Design.Height - sheetH) / 2f, sheetW, sheetH);
        var root = sheet;
        TextAt(root, "Caption", new Vector4(0, pad, sheetW, 22), Tr.T("เลือกสีสัตว์เลี้ยง"), TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(9, Mathf.RoundToInt(13 * Scale));
        var top = pad + 26;
        if (locked)
        {
            var hint = TextAt(root, "Hint", new Vector4(pad, top, sheetW - pad * 2, hintH - 4), Tr.T("สัตว์เลี้ยงชนิดนี้เปลี่ยนสีไม่ได้"), TextAnchor.MiddleCenter, TextOff);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            top += hintH;
        }

        // Left margin that centres the grid: (320 - 4 × 64 - 3 × 8) / 2 = 20.
        var per = (sheetW - 4 * swatch - 3 * gap) / 2f;
        for (var i = 0; i < colours.Length; i++)
        {
            var colour = colours[i];
            // Column is i % 4 and row is i / 4; swatch 6 sits in column 2, row 1, at x 20 + 2 × 72
            // = 164 and 72 below top.
            var box = Place(root, $"Swatch{i}", new Vector4(per + (i % 4) * (swatch + gap), top + (i / 4) * (swatch + gap), swatch, swatch));
            var image = box.gameObject.AddComponent<Image>();
            image.color = colour;
            image.raycastTarget = true;
            RanPartyWindowParts.Outline(box, RowEdge);
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.interactable = !locked;
            if (!locked)
            {
                // Guid and colour are captured per swatch, so each listener sends its own colour
                // for this card, packed by Pack555.
                var guid = card.Guid;
                button.onClick.AddListener(() =>
                {
                    CloseSheet();
                    RanPetClient.ChangeColor(guid, RanPetClient.Pack555(colour));
                });
            }
        }

        top += 3 * (swatch + gap);
        RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), root, "Cancel", new Vector4(pad, top, sheetW - pad * 2, 38), RanUnityClient.World.RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f), CloseSheet);
    }

    private void ShowStylePicker(GameSession.OwnedItem card)
    {
        CloseSheet();
        // StyleNum is clamped to 0..8. At 8 the sheet is 8 + 26 + 8 × 47 + 42 + 8 = 460 units, the
        // pane's inner height.
        var styles = Mathf.Clamp(RanPetClient.StyleNum, 0, 8);
        const float sheetW = 300f;
        const float itemH = 42f;
        const float pad = 8f;
        // With no styles, only the hint and the cancel button appear.
        var hintH = styles == 0 ? 46f : 0f;
        var sheetH = pad + 26 + hintH + styles * (itemH + 5f) + itemH + pad;
        sheet = Overlay("Sheet", (Design.Width - sheetW) / 2f, (Design.Height - sheetH) / 2f, sheetW, sheetH);
        var root = sheet;
        TextAt(root, "Caption", new Vector4(0, pad, sheetW, 22), Tr.T("เลือกทรงสัตว์เลี้ยง"), TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(9, Mathf.RoundToInt(13 * Scale));
        var top = pad + 26;
        if (styles == 0)
        {
            var hint = TextAt(root, "Hint", new Vector4(pad, top, sheetW - pad * 2, hintH - 6), Tr.T("สัตว์เลี้ยงชนิดนี้ไม่มีทรงให้เลือก"), TextAnchor.MiddleCenter, TextOff);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            top += hintH;
        }

        for (var style = 0; style < styles; style++)
        {
            var captured = style;
            var guid = card.Guid;
            // The current style's row is gold and marked as current, but it can still be picked.
            // Styles are zero-based and shown one-based.
            var current = RanPetClient.Style == style;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), root, $"Style{style}", new Vector4(pad, top, sheetW - pad * 2, itemH), Tr.F("ทรงที่ {0}", style + 1) + (current ? Tr.T("  (ปัจจุบัน)") : string.Empty), current ? Gold : Color.white, () =>
            {
                CloseSheet();
                RanPetClient.ChangeStyle(guid, captured);
            });
            top += itemH + 5;
        }

        RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), root, "Cancel", new Vector4(pad, top, sheetW - pad * 2, itemH), RanUnityClient.World.RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f), CloseSheet);
    }

    /// <summary>
    /// Passes the field by reference so CloseModalOverlay can clear it. It runs before every new
    /// sheet and at each Refresh.
    /// </summary>
    private void CloseSheet() => CloseModalOverlay(ref sheet);
    private RectTransform Overlay(string name, float x, float y, float w, float h)
        => ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.45f);

    /// <summary>
    /// Caption in the first LabelW (100) units and the value across the rest. Label names come from
    /// y, so two rows must not share a y.
    /// </summary>
    private void Row(float y, string caption, string value, Color valueColour)
    {
        var width = Design.Width - Design.Pad * 2;
        Label(pane, "L" + y, new Vector4(0, y, Design.LabelW, Design.RowH), caption, TextOff, TextAnchor.MiddleLeft);
        Label(pane, "V" + y, new Vector4(Design.LabelW, y, width - Design.LabelW, Design.RowH), value, valueColour, TextAnchor.MiddleLeft);
    }

    /// <summary>
    /// Each child's GameObject goes through Object.Destroy, which Unity carries out at the end of
    /// the frame rather than at once.
    /// </summary>
    private void Clear(RectTransform p) { for (var i = p.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(p.GetChild(i).gameObject); }

    /// <summary>
    /// All pane text uses 12 times Scale, never below 9; Scale 0.6 gives round(7.2) = 7, raised to
    /// 9.
    /// </summary>
    private Text Label(RectTransform parent, string name, Vector4 win, string text, Color color, TextAnchor anchor)
    {
        var t = TextAt(parent, name, win, text, anchor, color);
        t.fontSize = Mathf.Max(9, Mathf.RoundToInt(12 * Scale));
        return t;
    }

    /// <summary>
    /// A null action gives a grey caption and an empty handler, so the button still exists but does
    /// nothing; any other action shows white.
    /// </summary>
    private RectTransform Button(RectTransform parent, string name, Vector4 win, string caption, Action onRelease)
        => RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), parent, name, win, caption,
            onRelease != null ? Color.white : new Color(0.5f, 0.5f, 0.5f), onRelease ?? (() => { }));

    /// <summary>
    /// Panel and text colours shared by the pane and every sheet.
    /// </summary>
    private static readonly Color PanelBack = new Color(0.1f, 0.105f, 0.115f, 1f);
    private static readonly Color PanelEdge = new Color(0.5f, 0.52f, 0.56f, 1f);
    private static readonly Color RowEdge = new Color(0.4f, 0.42f, 0.46f, 1f);
    private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
    private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
    private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
    private static readonly Color BarOk = new Color(0.36f, 0.8f, 0.38f, 0.95f);
    private static readonly Color BarLow = new Color(0.9f, 0.2f, 0.18f, 0.95f);

    /// <summary>
    /// Layout sizes in design units, before Scale; the pane's usable width is Width - 2 × Pad =
    /// 500.
    /// </summary>
    private static class Design
    {
        public const float Width = 520f;
        public const float Height = 480f;
        public const float Pad = 10f;
        public const float RowH = 28f;
        public const float LabelW = 100f;
        public const float SlotW = 236f;
        public const float SlotH = 44f;
        public const float ButtonW = 150f;
        public const float ButtonH = 44f;
    }
}
