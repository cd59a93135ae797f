/*
 * Builds and drives a desktop-only quickslot column in the top-left of the HUD: ten slot buttons
 * and one tab button. Attach creates it only when UsesPcLayout holds, loads the saved tab, and
 * hooks RefreshIcons to the session's skill and item change events; OnDestroy removes those hooks.
 * Each slot reads its skill from the shared RanSkillBar through BarIndexOfPc, so the current tab
 * decides which ten of the forty bar indices are shown. Each frame Update redraws cooldown
 * overlays, then reads slot and tab keys, then right clicks, and these arm a slot and fire it
 * through bar.PressBarIndex.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// PC-client quickslot column: 4 tabs x 10 slots. Each slot maps onto the shared
    /// bar index space (`barIndex = tab*10 + slot`), so presses go through the same
    /// `PressBarIndex` code path.
    /// </summary>
    public sealed class RanPcSkillBar : MonoBehaviour
    {
        public const int SlotCount = 10;
        public const int TabCount = 4;
        public const string EditorLayoutPref = "Ran_Editor_ForceHudLayout";
        /// <summary>
        /// Static and shared by every instance, kept in 0..TabCount-1 by the clamps in Attach and
        /// SelectTab, and saved under "Ran_PcSkillTab".
        /// </summary>
        public static int CurrentTab { get; private set; }

        /// <summary>Exposed so other HUD pieces can flip the active quickbar.</summary>
        public static RanPcSkillBar Instance { get; private set; }

        /// <summary>
        /// Per-slot UI arrays indexed 0..SlotCount-1 and filled by BuildUi; entries stay null until
        /// then, which is why the readers null-check them.
        /// </summary>
        private readonly RawImage[] icons = new RawImage[SlotCount];
        private readonly Image[] cooldownSweeps = new Image[SlotCount];
        private readonly GameObject[] slotObjects = new GameObject[SlotCount];
        /// <summary>Armed slot per tab, so switching tabs keeps each tab's selection.</summary>
        private readonly int[] armedSlotOfTab = new int[TabCount];
        /// <summary>
        /// Reads and writes the armed slot of the current tab only. Entries start at 0, so slot 0
        /// counts as armed on every tab until another slot is chosen.
        /// </summary>
        private int ArmedSlot
        {
            get => armedSlotOfTab[CurrentTab];
            set => armedSlotOfTab[CurrentTab] = value;
        }
        /// <summary>Slot background per slot, tinted when the slot is armed.</summary>
        private readonly Image[] slotFrames = new Image[SlotCount];
        private readonly Outline[] slotOutlines = new Outline[SlotCount];
        /// <summary>Remaining cooldown shown as a number on top of the radial sweep.</summary>
        private readonly Text[] cooldownLabels = new Text[SlotCount];

        /// <summary>
        /// Normal slot colours, swapped for SelectBack and SelectEdge by PaintSelection when a slot
        /// is armed.
        /// </summary>
        private static readonly Color SlotBack = new Color(0.07f, 0.08f, 0.1f, 0.92f);
        private static readonly Color SlotEdge = new Color(0.45f, 0.48f, 0.52f, 0.65f);
        private static readonly Color TabOn = new Color(1f, 0.86f, 0.36f);
        private static readonly Color TabOff = new Color(0.55f, 0.57f, 0.62f);
        /// <summary>
        /// Alpha 0.1 keeps an empty slot's icon area faintly visible instead of hiding it.
        /// </summary>
        private static readonly Color EmptyTint = new Color(1f, 1f, 1f, 0.1f);
        private static readonly Color SweepTint = new Color(0f, 0f, 0f, 0.62f);
        private static readonly Color SelectEdge = new Color(1f, 0.84f, 0.3f, 1f);
        private static readonly Color SelectBack = new Color(0.24f, 0.19f, 0.06f, 0.95f);

        /// <summary>
        /// Set by Attach before BuildUi runs; every method that reads skills returns early or
        /// yields null while it is null.
        /// </summary>
        private RanSkillBar bar;
        private Text tabLabel;

        /// <summary>
        /// Layout sizes in UI pixels, used by BuildUi to stack the slots and place the tab button
        /// below them.
        /// </summary>
        private const float SlotW = 52f;
        private const float SlotH = 48f;
        private const float SlotGap = 2f;
        private const float TabH = 26f;
        private const float BarLeft = 8f;
        private const float BarTop = 8f;

        /// <summary>
        /// False on mobile platforms and touch devices, and in that case Attach builds nothing.
        /// </summary>
        public static bool UsesPcLayout =>
            !Application.isMobilePlatform && !RanPage.IsTouchDevice && !EditorForcesHandheld;

        /// <summary>
        /// Hook for forcing the handheld HUD layout on a desktop; currently always off.
        /// </summary>
        public static bool EditorForcesHandheld => false;

        /// <summary>
        /// Entry point that creates the widget under the HUD and wires it up; it returns without
        /// creating anything when UsesPcLayout is false.
        /// </summary>
        public static void Attach(RanHudMobile hud, RanSkillBar skillBar)
        {
            if (!UsesPcLayout)
            {
                return;
            }

            GameObject group = new GameObject("RanPcSkillBar", typeof(RectTransform));
            group.transform.SetParent(hud.transform, false);
            RectTransform root = (RectTransform)group.transform;
            // Anchors and pivot are both top-left, so the offset (8, -8) puts the bar's corner 8
            // px in from the left and top edges.
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.anchoredPosition = new Vector2(BarLeft, -BarTop);

            // bar is assigned before BuildUi and RefreshIcons run, because both read slot contents
            // through it.
            RanPcSkillBar built = group.AddComponent<RanPcSkillBar>();
            built.bar = skillBar;
            built.BuildUi(root);
            Instance = built;
            // A saved value outside the tab range is clamped, e.g. 7 becomes 3 and -2 becomes 0.
            CurrentTab = Mathf.Clamp(PlayerPrefs.GetInt("Ran_PcSkillTab", 0), 0, TabCount - 1);
            // These handlers are removed in OnDestroy; a destroyed bar would otherwise keep
            // getting change events.
            GameSession.SkillsChanged += built.RefreshIcons;
            GameSession.ItemsChanged += built.RefreshIcons;
            // First refresh replaces the "F1" placeholder label and fills icons for the loaded
            // tab.
            built.RefreshIcons();
        }

        private void OnDestroy()
        {
            GameSession.SkillsChanged -= RefreshIcons;
            GameSession.ItemsChanged -= RefreshIcons;
            // Clears the static only if it still points here, so a newer bar that was already
            // attached is not lost.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>Maps this client's quickslot grid onto the existing 40-slot bar index space.</summary>
        public static int BarIndexOfPc(int slot)
        {
            // Tab 2, slot 3 gives 2*10+3 = 23; valid tabs and slots cover indices 0..39. The slot
            // is not range-checked here.
            return CurrentTab * SlotCount + slot;
        }

        /// <summary>Screen width reserved for this widget (top-left anchored), for
        /// panels like chat that have to step out of its way.</summary>
        public static float ReservedWidth => 88f;

        private void BuildUi(RectTransform root)
        {
            // Column height is 10*(48+2)-2 = 498, so the root is 60 wide and 498+26+4+8 = 536
            // tall.
            const float slotH = SlotCount * (SlotH + SlotGap) - SlotGap;
            root.sizeDelta = new Vector2(SlotW + 8f, slotH + TabH + 4f + 8f);

            // Backdrop so the bar is easy to read over the world.
            GameObject backObj = new GameObject("Back", typeof(RectTransform), typeof(Image));
            backObj.transform.SetParent(root, false);
            RectTransform back = (RectTransform)backObj.transform;
            back.anchorMin = Vector2.zero;
            back.anchorMax = Vector2.one;
            back.offsetMin = Vector2.zero;
            back.offsetMax = Vector2.zero;
            backObj.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.28f);
            backObj.GetComponent<Image>().raycastTarget = false;

            for (int i = 0; i < SlotCount; i++)
            {
                // Copy of the loop counter for the click lambda. A C# for-loop variable is shared
                // across iterations, so capturing i directly would give every button the value 10.
                int slot = i;
                GameObject go = new GameObject($"PcSlot{i}", typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(root, false);
                slotObjects[i] = go;
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                // Slots step down 50 px each: slot 0 has its top at -4 and slot 9 at -454, ending
                // at -502.
                rt.anchoredPosition = new Vector2(4f, -(4f + i * (SlotH + SlotGap)));
                rt.sizeDelta = new Vector2(SlotW, SlotH);
                Image frame = go.GetComponent<Image>();
                frame.color = SlotBack;
                Outline edge = go.AddComponent<Outline>();
                edge.effectColor = SlotEdge;
                edge.effectDistance = new Vector2(1f, -1f);

                GameObject iconObj = new GameObject("Icon", typeof(RectTransform), typeof(RawImage));
                iconObj.transform.SetParent(rt, false);
                RectTransform irt = (RectTransform)iconObj.transform;
                irt.anchorMin = Vector2.zero;
                irt.anchorMax = Vector2.one;
                irt.offsetMin = new Vector2(3f, 3f);
                irt.offsetMax = new Vector2(-3f, -3f);
                icons[i] = iconObj.GetComponent<RawImage>();
                icons[i].raycastTarget = false;

                GameObject maskObj = new GameObject("Cooldown", typeof(RectTransform), typeof(Image));
                maskObj.transform.SetParent(rt, false);
                RectTransform mrt = (RectTransform)maskObj.transform;
                mrt.anchorMin = Vector2.zero;
                mrt.anchorMax = Vector2.one;
                mrt.offsetMin = Vector2.zero;
                mrt.offsetMax = Vector2.zero;
                Image mask = maskObj.GetComponent<Image>();
                mask.color = SweepTint;
                mask.raycastTarget = false;
                // Vertical fill from the bottom (origin 0); fillAmount 0 hides the overlay until
                // UpdateCooldownSweeps sets it.
                mask.type = Image.Type.Filled;
                mask.fillMethod = Image.FillMethod.Vertical;
                mask.fillOrigin = 0;
                mask.fillAmount = 0f;
                cooldownSweeps[i] = mask;

                GameObject cdTextObj = new GameObject("CooldownText", typeof(RectTransform), typeof(Text));
                cdTextObj.transform.SetParent(rt, false);
                RectTransform ctr = (RectTransform)cdTextObj.transform;
                ctr.anchorMin = Vector2.zero;
                ctr.anchorMax = Vector2.one;
                ctr.offsetMin = Vector2.zero;
                ctr.offsetMax = Vector2.zero;
                Text cdText = cdTextObj.GetComponent<Text>();
                cdText.font = RanFont.Main;
                cdText.fontSize = 15;
                cdText.fontStyle = FontStyle.Bold;
                cdText.alignment = TextAnchor.MiddleCenter;
                cdText.color = Color.white;
                cdText.raycastTarget = false;
                // Hidden until a cooldown is running; UpdateCooldownSweeps turns it on and off.
                cdText.enabled = false;
                cooldownLabels[i] = cdText;

                slotFrames[i] = frame;
                slotOutlines[i] = edge;

                GameObject keyObj = new GameObject("Key", typeof(RectTransform), typeof(Text));
                keyObj.transform.SetParent(rt, false);
                RectTransform krt = (RectTransform)keyObj.transform;
                krt.anchorMin = Vector2.zero;
                krt.anchorMax = Vector2.one;
                krt.offsetMin = Vector2.zero;
                krt.offsetMax = new Vector2(-3f, -1f);
                Text key = keyObj.GetComponent<Text>();
                key.font = RanFont.Main;
                // Treats key-binding actions as a run of enum values from Quick0, so slot i shows
                // the label of Quick0+i.
                key.text = RanKeyBindings.LabelOf((RanKeyBindings.Action)((int)RanKeyBindings.Action.Quick0 + i));
                key.fontSize = 11;
                key.alignment = TextAnchor.LowerRight;
                key.color = new Color(1f, 1f, 1f, 0.75f);
                key.raycastTarget = false;

                // Clicking only arms the slot; casting happens through a slot key or a right
                // click.
                go.GetComponent<Button>().onClick.AddListener(() => SelectSlot(slot));
            }

            GameObject tabObj = new GameObject("TabButton", typeof(RectTransform), typeof(Image), typeof(Button));
            tabObj.transform.SetParent(root, false);
            RectTransform tabRect = (RectTransform)tabObj.transform;
            tabRect.anchorMin = tabRect.anchorMax = new Vector2(0f, 1f);
            tabRect.pivot = new Vector2(0f, 1f);
            // Puts the tab button 4 px below the last slot, from -502 down to -532, inside the 536
            // px root.
            tabRect.anchoredPosition = new Vector2(4f, -(4f + slotH + 4f));
            tabRect.sizeDelta = new Vector2(SlotW, TabH);
            tabObj.GetComponent<Image>().color = new Color(0.10f, 0.11f, 0.13f, 0.95f);
            Outline tabEdge = tabObj.AddComponent<Outline>();
            tabEdge.effectColor = SlotEdge;
            tabEdge.effectDistance = new Vector2(1f, -1f);

            GameObject labelObj = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelObj.transform.SetParent(tabRect, false);
            RectTransform lrt = (RectTransform)labelObj.transform;
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = Vector2.zero;
            lrt.offsetMax = Vector2.zero;
            tabLabel = labelObj.GetComponent<Text>();
            tabLabel.font = RanFont.Main;
            // Placeholder; RefreshIcons overwrites it with the current tab number.
            tabLabel.text = "F1";
            tabLabel.fontSize = 15;
            tabLabel.fontStyle = FontStyle.Bold;
            tabLabel.alignment = TextAnchor.MiddleCenter;
            tabLabel.color = TabOn;
            tabLabel.raycastTarget = false;

            // Cycles through the tabs, wrapping from the last back to the first: 3 becomes (3+1)%4
            // = 0.
            tabObj.GetComponent<Button>().onClick.AddListener(() => SelectTab((CurrentTab + 1) % TabCount));
        }

        private void SelectTab(int tab)
        {
            // Clamps, saves the tab, then redraws icons and highlights for the new tab's ten
            // indices and its own armed slot.
            CurrentTab = Mathf.Clamp(tab, 0, TabCount - 1);
            PlayerPrefs.SetInt("Ran_PcSkillTab", CurrentTab);
            RefreshIcons();
            PaintSelection();
        }

        private void SelectSlot(int slot)
        {
            // Out-of-range slots are ignored.
            if (slot < 0 || slot >= SlotCount)
            {
                return;
            }

            // Don't arm an empty slot: there's nothing to fire.
            if (bar == null)
            {
                return;
            }
            // The slot is mapped through the current tab. An empty slot, or one whose skill has
            // level 0 or below in the session, is not armed, and the previous armed slot stays.
            RanSkillTable.Skill skillInSlot = bar.SkillAtBarIndex(BarIndexOfPc(slot));
            if (skillInSlot == null)
            {
                return;
            }
            // Skills that haven't been learned yet can't be armed.
            if (GameSession.SkillLevel(skillInSlot.MainId, skillInSlot.SubId) <= 0)
            {
                return;
            }

            // Reached only for a filled slot with a learned skill, and it changes only the current
            // tab's armed slot.
            ArmedSlot = slot;
            PaintSelection();
        }

        /// <summary>Self, self-area, summon, ground-trap and friendly single-target skills
        /// need no picked target before casting.</summary>
        private bool ArmedSkillNeedsNoTarget()
        {
            // With no armed skill this returns false, so classic control mode then asks for a
            // picked target before casting.
            RanSkillTable.Skill armed = bar != null ? bar.SkillAtBarIndex(BarIndexOfPc(ArmedSlot)) : null;
            if (armed == null)
            {
                return false;
            }

            return armed.ImpactTarget == (int)RanSkillTable.TargetKind.SelfOnly
                || armed.ImpactTarget == (int)RanSkillTable.TargetKind.SelfArea
                || armed.ImpactTarget == (int)RanSkillTable.TargetKind.Summon
                || RanSkillTable.IsGroundTrap(armed)
                || armed.IsFriendlySingleTarget;
        }

        private void CastArmed()
        {
            if (bar == null)
            {
                return;
            }
            // Fires the bar index of the current tab's armed slot through the shared press path.
            bar.PressBarIndex(BarIndexOfPc(ArmedSlot));
        }

        private void PaintSelection()
        {
            // Null checks let this run safely before BuildUi has filled the arrays.
            for (int i = 0; i < SlotCount; i++)
            {
                bool selected = i == ArmedSlot;
                if (slotFrames[i] != null)
                {
                    slotFrames[i].color = selected ? SelectBack : SlotBack;
                }
                if (slotOutlines[i] != null)
                {
                    slotOutlines[i].effectColor = selected ? SelectEdge : SlotEdge;
                }
            }
        }

        public void RefreshIcons()
        {
            // Does nothing until bar is set. Otherwise it updates the tab label and highlights,
            // then reloads all ten icons for the current tab.
            if (bar == null)
            {
                return;
            }
            if (tabLabel != null)
            {
                // Shows tabs 0..3 as F1..F4.
                tabLabel.text = $"F{CurrentTab + 1}";
            }
            PaintSelection();

            for (int i = 0; i < SlotCount; i++)
            {
                RawImage icon = icons[i];
                if (icon == null)
                {
                    continue;
                }

                RanSkillTable.Skill skill = bar != null ? bar.SkillAtBarIndex(BarIndexOfPc(i)) : null;
                // A missing skill, a missing sprite or a sprite with no texture all show as an
                // empty, faint slot.
                if (skill == null || skill.Icon == null || skill.Icon.texture == null)
                {
                    icon.texture = null;
                    icon.color = EmptyTint;
                    continue;
                }

                // Icons live inside shared atlas textures; crop via UV instead of cutting
                // a texture per slot.
                Sprite sprite = skill.Icon;
                icon.texture = sprite.texture;
                Rect r = sprite.textureRect;
                // Converts the sprite's pixel rect into 0..1 UVs. For a 64x64 sprite at (64,128)
                // in a 512x512 atlas this gives (0.125, 0.25, 0.125, 0.125).
                icon.uvRect = new Rect(
                    r.x / sprite.texture.width,
                    r.y / sprite.texture.height,
                    r.width / sprite.texture.width,
                    r.height / sprite.texture.height);
                icon.color = Color.white;
            }
        }

        private void Update()
        {
            // The first sweep being null means BuildUi has not run, so none of the per-frame work
            // happens yet.
            if (bar == null || cooldownSweeps[0] == null)
            {
                return;
            }

            // Cooldown overlays are redrawn before input is read, then keys come before the right
            // mouse button.
            UpdateCooldownSweeps();
            ReadKeyboard();
            ReadRightMouse();
        }

        /// <summary>
        /// Sweeps each slot's cooldown overlay down as the skill's cooldown runs off
        /// (remaining time against the cooldown length at the learned level), with the
        /// remaining seconds shown as a number on top.
        /// </summary>
        private void UpdateCooldownSweeps()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                Image mask = cooldownSweeps[i];
                if (mask == null)
                {
                    continue;
                }

                RanSkillTable.Skill skill = bar?.SkillAtBarIndex(BarIndexOfPc(i));
                if (skill == null)
                {
                    mask.fillAmount = 0f;
                    if (cooldownLabels[i] != null)
                    {
                        cooldownLabels[i].enabled = false;
                    }
                    continue;
                }

                // A value of zero or less means the skill is ready, and its overlay and label are
                // cleared.
                float remaining = RanSkillCooldowns.Remaining(skill.MainId, skill.SubId);
                Text cdLabel = cooldownLabels[i];
                if (remaining <= 0f)
                {
                    mask.fillAmount = 0f;
                    if (cdLabel != null) cdLabel.enabled = false;
                    continue;
                }

                // Remaining time counting down, in seconds.
                if (cdLabel != null)
                {
                    cdLabel.enabled = true;
                    // Whole seconds are rounded up and the last second shows a tenth: 2.3 shows
                    // "3" and 0.46 shows "0.5".
                    cdLabel.text = remaining >= 1f ? Mathf.CeilToInt(remaining).ToString() : remaining.ToString("0.0");
                }

                // Sweep length follows the skill's cooldown at its learned level.
                int effLevel = Mathf.Max(1, GameSession.SkillLevel(skill.MainId, skill.SubId));
                // The 0.01 floor keeps the division below away from zero when the sweep length is
                // 0 or negative.
                float cooldownTotal = Mathf.Max(RanSkillCooldowns.SweepLengthOf(skill, effLevel), 0.01f);
                // Overlay height is the fraction still to run: 3 s left of 12 s gives 0.25.
                // Clamp01 caps it at full when remaining is longer than the sweep length.
                mask.fillAmount = Mathf.Clamp01(remaining / cooldownTotal);
            }
        }

        private static bool TypingIntoUi()
        {
            // Hotkeys and right-click casting are off while text input has focus or the option
            // window is open.
            return RanHotkeys.TypingIntoUi() || RanOptionWindow.IsOpen;
        }

        private void ReadKeyboard()
        {
            if (Keyboard.current == null || TypingIntoUi())
            {
                return;
            }

            // Tab keys switch the active tab.
            for (int i = 0; i < TabCount; i++)
            {
                // Tab keys are bound actions from Tab0 upward. If more than one is pressed in the
                // same frame, the highest tab wins, because each call overwrites CurrentTab.
                if (RanKeyBindings.Pressed((RanKeyBindings.Action)((int)RanKeyBindings.Action.Tab0 + i)))
                {
                    SelectTab(i);
                }
            }

            // A slot key arms its slot, then casts the armed skill.
            for (int i = 0; i < SlotCount; i++)
            {
                bool pressedThisFrame =
                    RanKeyBindings.Pressed((RanKeyBindings.Action)((int)RanKeyBindings.Action.Quick0 + i));
                // Numpad keys can stand in for unbound presses when number keys are enabled and
                // Alt is not held: slots 0..8 map to Numpad1..Numpad9 and slot 9 maps to Numpad0.
                if (!pressedThisFrame && i < 10 && RanKeyBindings.NumberKeysEnabled && !RanKeyBindings.AltHeld())
                {
                    // Optional: numpad access alongside the bound keys.
                    Key nk = i == 9 ? Key.Numpad0 : (Key)((int)Key.Numpad1 + i);
                    pressedThisFrame = Keyboard.current[nk].wasPressedThisFrame;
                }
                if (pressedThisFrame)
                {
                    SelectSlot(i);
                    // ArmedSlot equals i when arming succeeded, or when i was already the armed
                    // slot. A refused slot otherwise does not cast.
                    if (ArmedSlot == i)
                    {
                        // Classic control mode requires a picked target for targeted skills.
                        if (RanControlMode.IsClassic && !ArmedSkillNeedsNoTarget())
                        {
                            CombatController combat = FindAnyObjectByType<CombatController>();
                            // A target id of 0 means nothing is picked, so in classic mode the
                            // cast is refused with a notice and the loop moves to the next slot.
                            if (combat == null || combat.TargetGaeaId == 0)
                            {
                                RanHudMobile hud = RanHudMobile.Instance;
                                if (hud == null) continue;
                                hud.ShowNotice(Tr.T("เลือกเป้าก่อนถึงจะใช้สกิลได้ (คลิกซ้ายที่เป้าหมาย)"));
                                continue;
                            }
                        }
                        CastArmed();
                    }
                }
            }
        }

        /// <summary>
        /// Picks the mob under the cursor as the combat target, else an attackable
        /// player under the cursor.
        /// </summary>
        private static void RetargetUnderCursor(Vector2 screen)
        {
            WorldNet net = WorldNet.Instance;
            Camera cam = Camera.main;
            if (net == null || cam == null)
            {
                return;
            }
            CombatController combat = FindAnyObjectByType<CombatController>();
            if (combat == null)
            {
                return;
            }

            Ray ray = cam.ScreenPointToRay(screen);

            // A mob under the cursor takes priority, and an id of 0 means nothing was hit.
            int mobAtRight = net.TryPickMob(ray);
            if (mobAtRight != 0)
            {
                combat.SelectTarget(mobAtRight);
                return;
            }

            // Another player is only retargeted when they can be attacked.
            int playerAtRight = net.TryPickPlayer(ray);
            if (playerAtRight == 0) return;
            RemotePlayer rp = RemotePlayerManager.Instance?.GetPlayer(playerAtRight);
            // A player under the cursor becomes the target only if RanPvpClient allows attacking
            // them; otherwise the current target is kept.
            if (rp != null && RanPvpClient.CanAttack(rp)) combat.SelectPlayerTarget(playerAtRight);
        }

        private void ReadRightMouse()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null || !mouse.rightButton.wasPressedThisFrame || TypingIntoUi())
            {
                return;
            }

            // Clicks over UI elements are left to the UI and cause no retarget or cast.
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            {
                return;
            }

            // Right-click retargets under the cursor first, then casts the armed skill.
            Vector2 pointerPos = mouse.position.ReadValue();
            // Retargeting happens on every right click in the world, before either casting path
            // runs.
            RetargetUnderCursor(pointerPos);

            bool rightClickAuto = RanGameOptions.RightClickAuto;
            if (rightClickAuto)
            {
                // Right-click on enemies auto-casts the armed skill and attacks.
                RanSkillTable.Skill skill = bar != null ? bar.SkillAtBarIndex(BarIndexOfPc(ArmedSlot)) : null;
                // With no armed skill this is true, so an auto right click still starts a plain
                // attack on the target.
                bool skillIsEnemyCapable = skill == null || skill.ImpactSide == (int)RanSkillTable.ImpactSideKind.Enemy;

                CombatController combat = FindAnyObjectByType<CombatController>();
                // Only go looking for an enemy when none is locked already.
                if (skillIsEnemyCapable && combat != null)
                {
                    if (!combat.HasLiveEnemyTarget)
                    {
                        // Search around the armed skill's target range; with no armed
                        // skill the search range is 0.
                        float searchRange = skill == null ? 0f : 4 + skill.TarRange + 2f;
                        // With no live enemy locked, one is searched for within TarRange plus 6: a
                        // TarRange of 10 searches 16, and no armed skill searches 0.
                        if (!combat.AcquireNearestEnemy(searchRange))
                        {
                            // A ground trap can still be cast without an enemy target.
                            if (RanSkillTable.IsGroundTrap(skill))
                            {
                                CastArmed();
                                return;
                            }
                            // If no enemy is found and the skill is not a ground trap, the combat
                            // controller's reason is shown and nothing is cast.
                            RanHudMobile.Instance?.ShowNotice(combat.NoTargetReason());
                            return;
                        }
                    }

                    if (skill != null)
                    {
                        CastArmed();
                    }
                    // The armed skill, if any, is cast first, then the controller attacks the
                    // current target.
                    combat.FightCurrentTarget();
                    return;
                }
            }

            // Classic control mode requires a picked target for targeted skills.
            if (RanControlMode.IsClassic && !ArmedSkillNeedsNoTarget())
            {
                CombatController combat = FindAnyObjectByType<CombatController>();
                if (combat == null || combat.TargetGaeaId == 0)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("เลือกเป้าก่อนถึงจะใช้สกิลได้ (คลิกซ้ายที่เป้าหมาย)"));
                    return;
                }
            }
            // Casts the armed slot of the current tab through the shared bar press path.
            CastArmed();
        }
    }
}
