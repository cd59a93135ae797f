/*
 * Builds and runs the auto-skill window, which the code splits into a left slot panel with three
 * tabs and a right list of the skills the session has learned. Assigning takes two taps. The first
 * tap on a left slot stores its identity in armed and armedIsBuff. The second tap on a right row
 * writes that row's (main, sub) pair into RanBotSettings, saves, and disarms. Every change goes
 * through Rebuild, which destroys and redraws both panels from the current settings, so the state
 * lives only in armed, armedIsBuff, the static tab and hands. Update polls the worn-weapon
 * fingerprint and redraws when it changes, so the greyed-out status stays current.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// หน้าต่างสกิลออโต้
    /// ซ้าย: แท็บโจมตี 20 ช่อง / บัฟ 20 ช่อง / ฮีล·ชุบ, ขวา: สกิลที่เรียนแล้ว
    /// แตะช่องทางซ้ายก่อน แล้วแตะสกิลทางขวาเพื่อใส่
    /// </summary>
    public sealed class RanBotSkillWindow : RanAtlasWindow
    {
        protected override string Title { get { return Tr.T("สกิลออโต้"); } }
        protected override Vector2 ClientSize { get { return new Vector2(560f, 300f); } }
        protected override float HeightFraction { get { return 0.86f; } }

        /// <summary>
        /// Content rect of the left scroll panel. Its children are destroyed and recreated on every
        /// RebuildSlots, and its height is set from the accumulated y.
        /// </summary>
        private RectTransform slotContent;
        private RectTransform listContent;
        private ScrollRect listScroll;
        /// <summary>
        /// Pointer tracker attached by ScrollPanel to the right list. Update reads its Held flag so
        /// it does not redraw while a finger is down.
        /// </summary>
        private RanScrollHeld listHeld;
        private int armed = -1;              // -1 ยังไม่เลือก, 0..19 ช่องโจมตีหรือบัฟ, -2 ฮีล, -3 ชุบ
        private int hands = int.MinValue;    // ลายอาวุธขณะวาดรายการ
        private bool armedIsBuff;            // เลือกช่องฝั่งบัฟ
        /// <summary>
        /// These are negative so they cannot collide with the slot indexes 0..19 or with -1, the
        /// value meaning nothing is armed. The armed checks test these two ids before looking at
        /// armedIsBuff.
        /// </summary>
        private const int HealSlotId = -2;
        private const int ReviveSlotId = -3;

        // ---------------------------- Build

        // 0 = โจมตี, 1 = บัฟ, 2 = ฮีล·ชุบ
        private static int tab = TabAttack;
        /// <summary>
        /// Because tab is static, every instance of this window shares it. The last chosen tab is
        /// therefore still selected when the window is built or shown again.
        /// </summary>
        private const int TabAttack = 0, TabBuff = 1, TabSupport = 2;
        private RectTransform tabStrip;
        private ScrollRect slotScroll;

        /// <summary>
        /// Names the armed slot for the list header. Heal and revive return a single word; an index
        /// slot returns its section word plus a 1-based number. For example, armed = 4 with
        /// armedIsBuff true gives the buff word followed by " 5".
        /// </summary>
        private string SectionWord()
        {
            if (armed == HealSlotId) return Tr.T("ฮีล");
            if (armed == ReviveSlotId) return Tr.T("ชุบ");
            return (armedIsBuff ? Tr.T("บัฟ") : Tr.T("โจมตี")) + " " + (armed + 1);
        }

        /// <summary>
        /// The layout is in unscaled units and every rect is multiplied by Scale. The tab strip and
        /// the slot panel share the left column, 230 wide. The learned-skill list sits to its right
        /// at x = 230 + 10 + 10 = 250, is 300 wide, and fills the full 280 height.
        /// </summary>
        protected override void BuildContent()
        {
            const float Pad = 10f, Gap = 10f, RowH = 44f, RowGap = 5f;
            const float LeftW = 230f, RightW = 300f, PanelH = 280f, ClientW = 560f, TabH = 36f, TabGap = 4f;

            // แท็บ 3 อัน + พื้นหลัง
            var ground = RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, ClientSize.x, ClientSize.y), Scale, RanBotWidgets.Ground);
            var tabHost = new GameObject("Tabs", typeof(RectTransform));
            tabHost.transform.SetParent(Body, false);
            tabStrip = tabHost.GetComponent<RectTransform>();
            tabStrip.anchorMin = tabStrip.anchorMax = new Vector2(0, 1);
            tabStrip.pivot = new Vector2(0, 1);
            tabStrip.anchoredPosition = new Vector2(Pad * Scale, -Pad * Scale);
            tabStrip.sizeDelta = new Vector2(LeftW * Scale, TabH * Scale);

            // ช่อง 20 ช่อง — จะวาดใหม่เมื่อกดแท็บ
            RanScrollHeld slotHeld;
            // The slot panel starts below the tabs at y = 10 + 36 + 4 = 50. Its height is 280 − 36
            // − 4 = 240, so the tabs and the slot panel together match the list panel's 280.
            slotContent = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad + TabH + TabGap, LeftW, PanelH - TabH - TabGap), Scale,
                null, out slotScroll, out slotHeld);

            // รายการสกิลที่เรียนแล้ว
            listContent = RanBotWidgets.ScrollPanel(Body, Font,
                new Vector4(LeftW + Pad + Gap, Pad, RightW, PanelH), Scale,
                Tr.T("สกิลที่เรียนแล้ว"), out listScroll, out listHeld);

            // The panels exist only after the two ScrollPanel calls, and Rebuild returns early
            // while either content rect is null. So the first draw must come last.
            Rebuild();
        }

        /// <summary>
        /// The current fingerprint is stored before redrawing. Without that, the next Update scan
        /// would see a stale hands value and redraw a second time.
        /// </summary>
        public override void Show()
        {
            base.Show();
            hands = HandsFingerprint();
            Rebuild();
        }

        /// <summary>
        /// Slots are drawn before the list. RebuildSlots also redraws the tabs, and the list header
        /// and row flags read the same armed state that the slot handlers have just changed.
        /// </summary>
        public void Rebuild() { RebuildSlots(); RebuildList(); }

        // ---------------------------- แท็บ

        /// <summary>
        /// แถบแท็บ 3 อัน เลือกแล้วหน้าทั้งบานเปลี่ยนตาม
        /// </summary>
        private void RebuildTabs()
        {
            const float LeftW = 230f, Pad = 10f, TabH = 36f, TabGap = 4f;
            if (tabStrip == null) return;
            // Object.Destroy only takes effect at the end of the frame, so the old children
            // briefly coexist with the new ones. Positions and sizes here come from computed
            // offsets, not from childCount.
            for (int i = tabStrip.childCount - 1; i >= 0; i--) Object.Destroy(tabStrip.GetChild(i).gameObject);

            string[] names = { Tr.T("โจมตี"), Tr.T("บัฟ"), Tr.T("ฮีล·ชุบ") };
            // The three tabs split the 230-wide strip minus two 4-unit gaps. That gives w = (230 −
            // 8) / 3 = 74, so the tabs start at x = 0, 78 and 156.
            float w = (LeftW - TabGap * (names.Length - 1)) / names.Length;

            for (int i = 0; i < names.Length; i++)
            {
                int captured = i;
                bool on = tab == i;
                var tile = RanBotWidgets.Plate(tabStrip, "Tab " + i,
                    new Vector4(i * (w + TabGap), 0f, w, TabH), Scale,
                    on ? RanBotWidgets.RowHot : RanBotWidgets.Row);
                var name = RanBotWidgets.Label(tile.rectTransform, Font, "Label",
                    new Vector4(0, 0, w, TabH), Scale, names[i], 13, TextAnchor.MiddleCenter,
                    on ? RanBotWidgets.Accent : RanBotWidgets.Ink);
                name.fontStyle = FontStyle.Bold;

                var button = tile.gameObject.AddComponent<RanHudButton>();
                button.Id = "bottab_" + i;
                button.Init(tile, null, name);
                // Tapping the tab that is already active does nothing. Switching tabs drops any
                // armed slot, because its index belongs to the old tab's section. It also resets
                // the slot panel to the top and stops its scroll inertia before redrawing.
                button.Pressed += () =>
                {
                    if (tab == captured) return;
                    tab = captured;
                    armed = -1;
                    if (slotContent != null) slotContent.anchoredPosition = Vector2.zero;
                    if (slotScroll != null) slotScroll.velocity = Vector2.zero;
                    Rebuild();
                };
            }
        }

        private void RebuildSlots()
        {
            const float LeftW = 230f, Pad = 10f, RowH = 44f, RowGap = 5f;
            if (slotContent == null) return;

            // The tabs are redrawn here so that the highlighted tab follows the static tab value
            // on every Rebuild, not only when a tab is pressed.
            RebuildTabs();
            for (int i = slotContent.childCount - 1; i >= 0; i--)
                Object.Destroy(slotContent.GetChild(i).gameObject);

            float width = RanBotWidgets.PanelInner(LeftW);
            float y = 0f;

            // ฝ่ายโจมตี – 20 ช่อง
            if (tab == TabAttack)
            {
                RanBotWidgets.Label(slotContent, Font, "HeadAtk", new Vector4(2f, y, width - 4f, 22f), Scale,
                    Tr.T("โจมตี (ไล่จากบนลงล่าง)"), 12, TextAnchor.MiddleLeft, RanBotWidgets.Accent);
                y += 24f;

                for (int i = 0; i < 20; i++)
                {
                    int captured = i;
                    var pair = RanBotSettings.Skills[i];
                    int mid = pair.Item1, sid = pair.Item2;
                    // The pair (0, 0) marks an empty slot and is never looked up. A non-zero pair
                    // that RanSkillTable.Get does not find also leaves s null, but the title below
                    // still shows the raw pair.
                    RanSkillTable.Skill s = (mid == 0 && sid == 0) ? null : RanSkillTable.Get(mid, sid);

                    // ช่องนี้กำลังเลือกอยู่
                    bool armedHere = armed == i && !armedIsBuff;

                    // ใช้กับอาวุธที่ถืออยู่ไม่ได้
                    bool refuses = s != null && RanSkillWeaponRule.CheckLocal(s) != RanSkillWeaponRule.Hand.None;

                    // There are three outcomes: the skill's name, the word for empty when the pair
                    // is (0, 0), or "(mid,sid)" for a pair stored in settings that has no table
                    // entry.
                    string title = s != null ? s.Name : (mid == 0 && sid == 0 ? Tr.T("ว่าง") : "(" + mid + "," + sid + ")");
                    // The weapon refusal message takes priority over the armed prompt. A slot that
                    // is armed but holds a skill the current weapon can't use therefore still
                    // shows the refusal text.
                    string sub = refuses ? RanSkillWeaponRule.RefusalMessage(s)
                                         : armedHere ? Tr.T("← เลือกสกิลทางขวา")
                                         : (s == null ? Tr.T("แตะเพื่อเลือก") : Tr.T("แตะซ้ำเพื่อล้าง"));

                    // Refused rows get the InkRefuse colour, and armedHere marks the row as
                    // selected. When s is null, the kind passed at the end falls back to Attack.
                    RanBotWidgets.SkillRow(slotContent, Font, new Vector4(0f, y, width, RowH), Scale,
                        s?.Icon, i + 1 + ".  " + title, sub,
                        refuses ? RanBotWidgets.InkRefuse : (Color?)null, armedHere, true,
                        () =>
                        {
                            // A second tap on the slot that is already armed in this section
                            // clears it to (0, 0) and saves. Tapping any other slot only moves the
                            // arm and saves nothing.
                            if (armed == captured && !armedIsBuff)
                            {
                                RanBotSettings.Skills[captured] = (0, 0);    // แตะซ้ำ = ล้าง
                                armed = -1; RanBotSettings.Save();
                            }
                            else
                            {
                                armed = captured;
                                armedIsBuff = false;
                            }
                            Rebuild();
                        }, s?.Kind ?? RanSkillTable.Skill.SkillKind.Attack);
                    y += RowH + RowGap;
                }

                // SlotHint places its label 6 units below y and returns 40. For the attack tab
                // this gives y = 24 + 20 × 49 + 40 = 1044 before the final padding.
                y += SlotHint(width, y, Tr.T("แตะช่องเพื่อเลือก แตะซ้ำเพื่อล้าง\n") + Tr.T("สกิลที่อาวุธในมือใช้ไม่ได้ จะเป็นสีเทา และบอทจะข้าม"));
            }
            else if (tab == TabBuff)
            {
                RanBotWidgets.Label(slotContent, Font, "HeadBuff", new Vector4(2f, y, width - 4f, 22f), Scale,
                    Tr.T("บัฟ (ต่ออายุเองเมื่อใกล้หมด)"), 12, TextAnchor.MiddleLeft, RanBotWidgets.Accent);
                y += 24f;
                for (int i = 0; i < 20; i++)
                {
                    int captured = i;
                    var pair = RanBotSettings.Buffs[i];
                    int mid = pair.Item1, sid = pair.Item2;
                    RanSkillTable.Skill s = (mid == 0 && sid == 0) ? null : RanSkillTable.Get(mid, sid);

                    bool armedHere = armed == i && armedIsBuff;
                    bool refuses = s != null && RanSkillWeaponRule.CheckLocal(s) != RanSkillWeaponRule.Hand.None;

                    string title = s != null ? s.Name : (mid == 0 && sid == 0 ? Tr.T("ว่าง") : "(" + mid + "," + sid + ")");
                    string sub = refuses ? RanSkillWeaponRule.RefusalMessage(s)
                                         : armedHere ? Tr.T("← เลือกสกิลทางขวา")
                                         : (s == null ? Tr.T("แตะเพื่อเลือก") : Tr.T("แตะซ้ำเพื่อล้าง"));

                    RanBotWidgets.SkillRow(slotContent, Font, new Vector4(0f, y, width, RowH), Scale,
                        s?.Icon, (i + 1) + ".  " + title, sub,
                        refuses ? RanBotWidgets.InkRefuse : (Color?)null, armedHere, true,
                        () =>
                        {
                            if (armed == captured && armedIsBuff)
                            {
                                RanBotSettings.Buffs[captured] = (0, 0);
                                armed = -1; RanBotSettings.Save();
                            }
                            else
                            {
                                armed = captured;
                                armedIsBuff = true;
                            }
                            Rebuild();
                        }, s?.Kind ?? RanSkillTable.Skill.SkillKind.Attack);
                    y += RowH + RowGap;
                }

                y += SlotHint(width, y, Tr.T("แตะช่องเพื่อเลือก แตะซ้ำเพื่อล้าง\n") + Tr.T("ช่องบัฟจะไม่ร่ายซ้ำถ้าเอฟเฟกต์ยังอยู่"));
            }
            else
            {
            // ฮีล
            RanBotWidgets.Label(slotContent, Font, "HeadHeal", new Vector4(2f, y, width - 4f, 22f), Scale,
                Tr.T("ฮีลปาร์ตี้"), 12, TextAnchor.MiddleLeft, RanBotWidgets.Accent);
            y += 24f;

            // The heal slot is armed as −2 and shares the tap-to-arm and tap-again-to-clear logic
            // used by the index slots.
            y += SupportSlot(width, y, isRevive: false);

            // The slider runs from 10 to 95. Each change is rounded and clamped into that range
            // before it is saved, so a drag value of 47.6 is stored as 48.
            RanBotWidgets.Range(slotContent, Font, new Vector4(2f, y, width - 4f, RowH), Scale,
                Tr.T("ยิงเมื่อเลือดต่ำกว่า"), 10f, 95f, RanBotSettings.HealPercent,
                v => { RanBotSettings.HealPercent = Mathf.Clamp(Mathf.RoundToInt(v), 10, 95); RanBotSettings.Save(); },
                v => Mathf.RoundToInt(v) + "%");
            y += RowH + 4f;

            RanBotWidgets.Check(slotContent, Font, new Vector4(2f, y, width - 4f, 34f), Scale,
                Tr.T("ฮีลตัวเองด้วย"), () => RanBotSettings.HealSelf,
                v => { RanBotSettings.HealSelf = v; RanBotSettings.Save(); });
            y += 38f;

            // ชุบ
            y += 10f;
            RanBotWidgets.Label(slotContent, Font, "HeadRev", new Vector4(2f, y, width - 4f, 22f), Scale,
                Tr.T("ชุบปาร์ตี้"), 12, TextAnchor.MiddleLeft, RanBotWidgets.Accent);
            y += 24f;

            y += SupportSlot(width, y, isRevive: true);

            RanBotWidgets.Check(slotContent, Font, new Vector4(2f, y, width - 4f, 34f), Scale,
                Tr.T("ชุบอัตโนมัติเมื่อเพื่อนตาย"), () => RanBotSettings.AutoRevive,
                v => { RanBotSettings.AutoRevive = v; RanBotSettings.Save(); });
            y += 38f;

            // ---- ลำดับความสำคัญของบอท ---------------------------
            y += 12f;
            RanBotWidgets.Check(slotContent, Font, new Vector4(2f, y, width - 4f, 34f), Scale,
                Tr.T("ผู้เล่นสำคัญกว่าบอท"), () => RanBotSettings.PlayerFirst,
                v => { RanBotSettings.PlayerFirst = v; RanBotSettings.Save(); },
                Tr.T("เมื่อคุณเดินหรือร่ายสกิลเอง บอทจะหยุด 1 วินาที"));
            y += 38f;

            RanBotWidgets.Check(slotContent, Font, new Vector4(2f, y, width - 4f, 34f), Scale,
                Tr.T("ช่วยปาร์ตี้ก่อน"), () => RanBotSettings.PartyFirst,
                v => { RanBotSettings.PartyFirst = v; RanBotSettings.Save(); },
                Tr.T("ฮีลและชุบมาก่อนบัฟและโจมตี ปิดคือทำของตัวเองก่อน"));
            y += 38f;

            }

            // The content height is the summed row offsets plus Pad, scaled. For the attack tab
            // that is (1044 + 10) × Scale.
            slotContent.sizeDelta = new Vector2(width * Scale, (y + Pad) * Scale);
        }

        /// <summary>
        /// ข้อความช่วยใต้ช่อง คืนความสูงที่ใช้ไป
        /// </summary>
        private float SlotHint(float width, float y, string text)
        {
            // The 6-unit top margin plus the 34-unit label make up the 40 that this method
            // returns.
            y += 6f;
            RanBotWidgets.Label(slotContent, Font, "Hint", new Vector4(2f, y, width - 4f, 34f), Scale,
                text, 10, TextAnchor.UpperLeft, RanBotWidgets.InkSoft);
            return 40f;
        }

        private float SupportSlot(float width, float y, bool isRevive)
        {
            const float RowH = 44f;
            // Heal and revive have no array index, so the fixed negative ids stand in for armed
            // here.
            int slotId = isRevive ? ReviveSlotId : HealSlotId;
            int mid = isRevive ? RanBotSettings.ReviveMid : RanBotSettings.HealMid;
            int sid = isRevive ? RanBotSettings.ReviveSid : RanBotSettings.HealSid;
            RanSkillTable.Skill s = (mid == 0 && sid == 0) ? null : RanSkillTable.Get(mid, sid);

            bool armedHere = armed == slotId;
            bool refuses = s != null && RanSkillWeaponRule.CheckLocal(s) != RanSkillWeaponRule.Hand.None;
            string title = s != null ? s.Name : Tr.T("ว่าง");
            string sub = refuses ? RanSkillWeaponRule.RefusalMessage(s)
                                 : armedHere ? Tr.T("← เลือกสกิลทางขวา")
                                 : (s == null ? Tr.T("แตะเพื่อเลือก") : Tr.T("แตะซ้ำเพื่อล้าง"));

            RanBotWidgets.SkillRow(slotContent, Font, new Vector4(0f, y, width, RowH), Scale,
                s?.Icon, title, sub,
                refuses ? RanBotWidgets.InkRefuse : (Color?)null, armedHere, true, () =>
                {
                    // Tapping the armed heal or revive slot again zeroes its pair and saves, so
                    // that pair reads as empty on the next draw.
                    if (armed == slotId)
                    {
                        if (isRevive) { RanBotSettings.ReviveMid = 0; RanBotSettings.ReviveSid = 0; }
                        else { RanBotSettings.HealMid = 0; RanBotSettings.HealSid = 0; }
                        armed = -1; RanBotSettings.Save();
                    }
                    else
                    {
                        armed = slotId;
                        // For these slots armedIsBuff has no effect on matching or on SectionWord,
                        // because both check the heal and revive ids first.
                        armedIsBuff = false;
                    }
                    Rebuild();
                }, s?.Kind ?? RanSkillTable.Skill.SkillKind.Attack);
            // Returns the row height plus the 5-unit gap, which is 49, for the caller to add to y.
            return RowH + 5f;
        }

        private void RebuildList()
        {
            const float Pad = 10f, RowH = 44f, RowGap = 5f;
            if (listContent == null) return;

            // ล้างแล้ววาดใหม่ — จำตำแหน่งเลื่อนไว้คืนทีหลัง
            float keepScroll = listContent.anchoredPosition.y;

            for (int i = listContent.childCount - 1; i >= 0; i--)
                Object.Destroy(listContent.GetChild(i).gameObject);

            float width = RanBotWidgets.PanelInner(300f);
            float y = 0f;

            // ยังไม่เลือกช่องไหน — แตะสกิลทางนี้ไม่ทำอะไร จึงบอกให้เลือกช่องก่อน
            RanBotWidgets.Label(listContent, Font, "Head", new Vector4(2f, y, width - 4f, 16f), Scale,
                armed != -1 ? Tr.F("เลือกสกิลใส่{0}", SectionWord()) : Tr.T("แตะช่องทางซ้ายก่อน แล้วจึงเลือกสกิล"),
                10, TextAnchor.MiddleLeft, armed != -1 ? RanBotWidgets.Accent : RanBotWidgets.InkSoft);
            y += 20f;

            var skills = GameSession.Skills;
            // If the session has no skill list, or the list is empty, one placeholder row is
            // drawn. No blocked-weapon note is shown in that case.
            if (skills == null || skills.Count == 0)
            {
                RanBotWidgets.Label(listContent, Font, "None", new Vector4(2f, y, width - 4f, RowH), Scale,
                    Tr.T("ยังไม่มีสกิลที่เรียนไว้"), 11, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += RowH + RowGap;
            }
            else
            {
            // Counts the learned skills that the current weapon refuses, for the note below the
            // list.
            int blocked = 0;
            foreach (var sk in skills)
            {
                var staticSkill = RanSkillTable.Get(sk.MainId, sk.SubId);

                // ใช้กับอาวุธที่ถืออยู่ไม่ได้ — แสดงไว้ แต่ใส่ลงช่องไม่ได้
                bool refuses = staticSkill != null && RanSkillWeaponRule.CheckLocal(staticSkill) != RanSkillWeaponRule.Hand.None;
                if (refuses) blocked++;

                int mid = sk.MainId, sid = sk.SubId;

                // ใส่ลงช่องที่เลือกได้ไหม — ฮีล/ชุบต้องตรงชนิด บัฟลงช่องบัฟ ที่เหลือลงช่องโจมตี พาสซีฟใส่ไม่ได้
                var refKind = staticSkill?.Kind ?? RanSkillTable.Skill.SkillKind.Attack;
                // A row matches when nothing is armed, or when it fits the armed section. The heal
                // slot needs IsHeal, the revive slot needs IsResurrect, a buff slot needs Buff
                // kind, and an attack slot takes any kind except Buff.
                bool matches = staticSkill == null
                    || armed == -1
                    || (armed == HealSlotId ? staticSkill.IsHeal
                        : armed == ReviveSlotId ? staticSkill.IsResurrect
                        : armedIsBuff ? refKind == RanSkillTable.Skill.SkillKind.Buff
                        : refKind != RanSkillTable.Skill.SkillKind.Buff);
                // A passive skill never matches, whatever is armed.
                if (refKind == RanSkillTable.Skill.SkillKind.Passive) matches = false;
                // A row is usable only when it has a table entry, the current weapon allows it,
                // and it matches the armed section.
                bool usable = staticSkill != null && !refuses && matches;

                var title = staticSkill != null ? staticSkill.Name : "(" + mid + "," + sid + ")";
                var sub = staticSkill == null ? Tr.T("ไม่มีข้อมูลสกิลนี้ในตาราง")
                        : refuses ? RanSkillWeaponRule.RefusalMessage(staticSkill)
                        : "Lv." + sk.Level;
                var kind = staticSkill != null ? staticSkill.Kind : RanSkillTable.Skill.SkillKind.Attack;

                RanBotWidgets.SkillRow(listContent, Font, new Vector4(0f, y, width, RowH), Scale,
                    staticSkill?.Icon, title, sub, null,
                    IsChosen(mid, sid), usable && armed != -1, () =>
                    {
                        // The handler checks again for an unarmed state and ignores the tap in
                        // that case.
                        if (armed == -1) return;
                        if (armed == HealSlotId)
                        {
                            RanBotSettings.HealMid = mid; RanBotSettings.HealSid = sid;
                        }
                        else if (armed == ReviveSlotId)
                        {
                            RanBotSettings.ReviveMid = mid; RanBotSettings.ReviveSid = sid;
                        }
                        else if (armedIsBuff) RanBotSettings.Buffs[armed] = (mid, sid);
                        else RanBotSettings.Skills[armed] = (mid, sid);
                        // Each assignment disarms, so placing another skill takes a fresh slot
                        // tap. The new pair is saved right away.
                        armed = -1;
                        RanBotSettings.Save();
                        Rebuild();
                    }, kind);
                y += RowH + RowGap;
            }

            // The count of refused skills is shown in refusal ink below the list, and only when at
            // least one skill is refused.
            if (blocked > 0)
            {
                RanBotWidgets.Label(listContent, Font, "Blocked", new Vector4(2f, y, width - 4f, 26f), Scale,
                    Tr.F("{0} สกิลใช้กับอาวุธที่ถืออยู่ไม่ได้", blocked), 9, TextAnchor.UpperLeft, RanBotWidgets.InkRefuse);
                y += 26f;
            }
            }

            listContent.sizeDelta = new Vector2(width * Scale, (y + Pad) * Scale);
            // The scroll offset saved before the redraw is restored after the resize, so assigning
            // a skill does not jump the list back to the top.
            listContent.anchoredPosition = new Vector2(0f, keepScroll);
        }

        /// <summary>
        /// Looks only in the 20 attack and 20 buff pairs. It returns true on the first exact match
        /// of main and sub ids.
        /// </summary>
        private static bool IsChosen(int mid, int sid)
        {
            foreach (var p in RanBotSettings.Skills) if (p.Item1 == mid && p.Item2 == sid) return true;
            foreach (var p in RanBotSettings.Buffs) if (p.Item1 == mid && p.Item2 == sid) return true;
            return false;
        }

        // ---------------------------- โต้ตอบ

        private void Update()
        {
            // Nothing is polled while the window is closed.
            if (!IsOpen) return;

            // ตรวจอาวุธในมือทุก 0.75 วินาที เปลี่ยนเมื่อไรก็วาดใหม่ ให้สถานะใช้ได้/ไม่ได้ตรงกับของที่ถือ
            if (Time.time < nextHandScan) return;
            // The next scan time is set before the hold and inertia checks. A scan skipped for
            // those reasons waits a further 0.75 seconds.
            nextHandScan = Time.time + 0.75f;

            // ถือนิ้วลากอยู่ — ห้ามวาดทับ ไม่งั้นเลื่อนค้างกลางอากาศ
            if (listHeld != null && listHeld.Held) return;
            if (listScroll != null)
            {
                // If the list still has scroll inertia, this skips the redraw, which would
                // otherwise reset the list under the moving content.
                if (listScroll.velocity.sqrMagnitude > 1f) return;
            }

            // The window redraws only when the fingerprint differs from the one stored at Show or
            // at the last change.
            int now = HandsFingerprint();
            if (now == hands) return;
            hands = now;
            Rebuild();
        }

        private float nextHandScan;

        /// <summary>ลายอาวุธที่สวมอยู่ ไว้เทียบว่าเปลี่ยนหรือยัง</summary>
        private static int HandsFingerprint()
        {
            // Combines the two WornAtt values into one int, weighting the first by 397. For
            // example, values 2 and 3 give 2 × 397 + 3 = 797.
            return RanSkillWeaponRule.WornAtt(6) * 397 + RanSkillWeaponRule.WornAtt(5);
        }
    }

    /// <summary>
    /// บอก Update ของหน้าต่างหลักว่าหน้าต่างลูกกำลังถือนิ้วค้าง/ลาก ห้ามวาดทับตอนนั้น
    /// ยัดไว้ที่ ScrollRect เลย เพราะ ScrollRect เป็นคนรับ drag ผ่าน interface เหล่านี้
    /// </summary>
    public sealed class RanScrollHeld : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Held is true between pointer down and pointer up. Dragging is true between the
        /// begin-drag and end-drag events.
        /// </summary>
        public bool Held { get; private set; }
        public bool Dragging { get; private set; }

        public void OnPointerDown(PointerEventData e) { Held = true; }
        public void OnPointerUp(PointerEventData e) { Held = false; }
        public void OnBeginDrag(PointerEventData e) { Dragging = true; }
        public void OnEndDrag(PointerEventData e) { Dragging = false; }
    }
}
