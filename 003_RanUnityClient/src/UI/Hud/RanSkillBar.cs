/*
 * Drives the mobile skill bar: it maps on-screen slots to positions on the session's skill bar by
 * page, draws icons and cooldowns, and turns presses into cast requests. On the mobile layout, a
 * press on a slot with an aim pointer first tries a finger aim, and casts only when that aim
 * settles. Other presses go through PressSkill. PressSkill reserves the skill if a cast or the gap
 * between skills is still running. Otherwise it resolves a ground point and a target and checks
 * them, then fires, hands the cast to CombatController until the target is in reach, or shows a
 * refusal. Reserved skills drain at most one per frame from Update, and Fire raises SkillCast and
 * starts the cooldown.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The mobile skill bar. It shows one page of the character's skill bar at a time
    /// (PageSize skills, PageCount pages). The page buttons switch which page is on screen.
    /// A tap casts immediately; a skill with an aim pointer starts aiming first.
    /// Casts that arrive while another cast is still running are reserved and sent once it ends.
    /// </summary>
    public sealed class RanSkillBar : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every bar. It holds the earliest unscaled time at which the
        /// peace-zone refusal may show again. Each time that notice shows, PressSkill moves it 3
        /// seconds ahead, so repeated presses inside a safe zone show the notice at most once per 3
        /// seconds.
        /// </summary>
        private static float nextPeaceZoneNotice;

        /// <summary>
        /// Set by Attach. While it is null, Refresh and OnCooldownStarted return at once, and
        /// OnDestroy skips unhooking the HUD events.
        /// </summary>
        private RanHudMobile hud;

        /// <summary>
        /// Hold durations in seconds.
        /// </summary>
        private const float LongPressTime = 0.4f;
        private const float AimHoldDetailTime = 1.5f;
        /// <summary>
        /// Time.time at which each on-screen slot was pressed, or -1 while it is not held.
        /// OnSlotDown sets it, and OnSlotUp and both page changes reset it.
        /// </summary>
        private float[] pressTime;
        /// <summary>
        /// Per-slot flag, cleared on every press, release and page change.
        /// </summary>
        private bool[] longPressed;

        /// <summary>Skills the current bar page shows at once.</summary>
        public const int PageSize = 10;
        /// <summary>
        /// CurrentPage wraps modulo this, so the bar addresses PageSize * PageCount = 40 positions.
        /// </summary>
        public const int PageCount = 4;
        /// <summary>
        /// Shape of the older bar: 8 slots on each of 2 pages, which is the first 16 bar positions
        /// read by MigrateLegacyBarOnce.
        /// </summary>
        private const int LegacyPageSize = 8;
        private const int LegacyPageCount = 2;

        /// Per-character marker that the old 8x2 bar was already converted.
        private const string LegacyBarPrefKey = "ran.skillbar10.";

        /// <summary>
        /// Who a friendly skill cast this frame is aimed at, carried to
        /// <see cref="SkillCast"/>'s listener.  0 means "nobody".
        /// </summary>
        private int allyTarget;

        /// <summary>
        /// One aim pointer per bar slot, built at attach on the mobile layout only.
        /// </summary>
        private RanSkillAimPointer[] aimPointers;

        /// <summary>
        /// The chara a revive spell is being aimed at, forced rather than picked.
        /// 0 when the normal pick applies.
        /// </summary>
        private int forcedAllyTarget;

        /// <summary>
        /// The skill whose landing point has already been chosen, and where it landed.
        /// Pairs the landing point with the exact skill that claimed it, so choosing a point for
        /// skill A and then pressing skill B never lends A's point to B.
        /// </summary>
        private RanUnityClient.World.RanSkillTable.Skill landAimedSkill;
        /// <summary>
        /// Meaningful only while landAimedSkill is non-null. It is read once and then dropped when
        /// PressSkill clears landAimedSkill.
        /// </summary>
        private Vector3 landAimedPoint;

        /// <summary>
        /// The landing point chosen for the cast about to be fired, or null.
        /// Handed on to <see cref="RanLandAim.PendingPoint"/> by Fire.
        /// </summary>
        private Vector3? firingLandPoint;

        /// <summary>
        /// Skill used for the most recent cast request.  <see cref="CastAccepted"/> starts its
        /// cooldown if it is not running yet.
        /// </summary>
        private RanUnityClient.World.RanSkillTable.Skill pendingSkill;
        /// <summary>
        /// Level sent along with pendingSkill. CastAccepted uses it to size the cooldown it may
        /// start.
        /// </summary>
        private int pendingLevel;

        /// <summary>
        /// A skill is cast: main id, sub id, level, target id, and whether the target is a player
        /// (null when unknown).
        /// </summary>
        public event System.Action<int, int, int, int, bool?> SkillCast;

        /// <summary>
        /// Static, so any code can read the shown page without holding the component. Attach resets
        /// it to 0.
        /// </summary>
        public static int CurrentPage { get; private set; }

        /// <summary>
        /// Turns a page-relative slot into an absolute bar position. On the third page (index 2),
        /// slot 3 becomes 2 * 10 + 3 = 23.
        /// </summary>
        public static int BarIndexOf(int wheelSlot) => CurrentPage * PageSize + wheelSlot;

        /// <summary>
        /// Adds the component to the HUD's object and wires it. Each button gets press and release
        /// handlers bound to its own index. On the mobile layout it also gets an aim pointer, and
        /// an existing pointer on the button is reused instead of adding a second one. The closing
        /// Refresh draws the bar before its first frame.
        /// </summary>
        public static RanSkillBar Attach(RanHudMobile hud) {
            RanSkillBar bar = hud.gameObject.AddComponent<RanSkillBar>();
            bar.hud = hud;
            // A newly attached bar always starts on the first page, whatever page an earlier bar
            // showed.
            CurrentPage = 0;
            bar.pressTime = new float[hud.SkillButtons.Count];
            bar.longPressed = new bool[hud.SkillButtons.Count];
            for (int i = 0; i < bar.pressTime.Length; i++) {
                // -1 marks a slot that is not being held.
                bar.pressTime[i] = -1f;
            }
            // Both toggle events advance one page, while PageSelected jumps straight to a given
            // page.
            hud.SkillPageToggled += bar.TogglePage;
            hud.PagePressed += bar.TogglePage;
            hud.PageSelected += bar.SelectPage;
            bar.aimPointers = new RanSkillAimPointer[hud.SkillButtons.Count];
            bool mobileLayout = !RanPcSkillBar.UsesPcLayout;
            for (int i = 0; i < hud.SkillButtons.Count; i++) {
                // Copy of the loop index, so each lambda below keeps its own slot rather than the
                // final value of i.
                int slot = i;
                if (mobileLayout) {
                    GameObject button = hud.SkillButtons[i].gameObject;
                    bar.aimPointers[i] = button.TryGetComponent(out RanSkillAimPointer existingPointer)
                        ? existingPointer : button.AddComponent<RanSkillAimPointer>();
                }
                hud.SkillButtons[i].Pressed += () => bar.OnSlotDown(slot);
                hud.SkillButtons[i].Released += () => bar.OnSlotUp(slot);
                hud.SkillButtons[i].NotifyPressWhileCooling = true;
            }
            // These are static events. Without the matching removals in OnDestroy, they would keep
            // calling Refresh on a destroyed bar.
            GameSession.SkillsChanged += bar.Refresh;
            GameSession.ItemsChanged += bar.Refresh;
            RanSkillCooldowns.Started += bar.OnCooldownStarted;
            bar.Refresh();
            return bar;
        }

        /// <summary>
        /// Undoes every subscription made in Attach.
        /// </summary>
        private void OnDestroy() {
            GameSession.SkillsChanged -= Refresh;
            GameSession.ItemsChanged -= Refresh;
            RanSkillCooldowns.Started -= OnCooldownStarted;
            if (hud != null) {
                hud.SkillPageToggled -= TogglePage;
                hud.PagePressed -= TogglePage;
                hud.PageSelected -= SelectPage;
            }
        }

        // ---- Page switching -------------------------------------------------

        private void TogglePage() {
            // An aim in progress belongs to a slot on the page being left, so the aim is aborted
            // and the held-press state is cleared before the page changes.
            RanSkillAim.Abort();
            aimingSlot = -1;
            // Wraps from the last page (index 3) back to 0.
            CurrentPage = (CurrentPage + 1) % PageCount;
            for (int i = 0; i < pressTime.Length; i++) {
                pressTime[i] = -1f;
                longPressed[i] = false;
            }
            Refresh();
        }

        private void SelectPage(int page) {
            // Ignores out-of-range pages and the page already shown, so re-selecting the current
            // page does not abort an aim.
            if (page < 0 || page >= PageCount || page == CurrentPage) return;
            RanSkillAim.Abort();
            aimingSlot = -1;
            CurrentPage = page;
            for (int i = 0; i < pressTime.Length; i++) {
                pressTime[i] = -1f;
                longPressed[i] = false;
            }
            Refresh();
        }

        /// <summary>
        /// Redraws the page label, the page buttons and every skill button. It does nothing until
        /// the HUD is attached and the session has received skills. It runs the one-time legacy
        /// migration first, so the first draw after the skills arrive may send slot writes to the
        /// server.
        /// </summary>
        public void Refresh() {
            if (hud == null) return;
            if (!GameSession.SkillsReceived) return;
            MigrateLegacyBarOnce();
            // The label is one-based: page index 0 shows "1/4".
            if (hud.SkillPageText != null) {
                hud.SkillPageText.text = string.Format("{0}/{1}", CurrentPage + 1, PageCount);
            }
            for (int i = 0; i < hud.PageButtons.Count; i++) {
                RanHudButton pageButton = hud.PageButtons[i];
                bool on = i == CurrentPage;
                pageButton.SetFaceColor(on ? PageOnFace : RanUiTheme.ButtonColor(Color.white));
                if (pageButton.Label != null) {
                    pageButton.Label.color = on ? new Color(0.12f, 0.08f, 0.02f, 1f) : Color.white;
                }
            }
            for (int i = 0; i < hud.SkillButtons.Count; i++) {
                RanHudButton button = hud.SkillButtons[i];
                RanUnityClient.World.RanSkillTable.Skill skill = SkillAt(i);
                // Empty slots get a zero cooldown, which clears any sweep left from the skill that
                // used to sit there. The sweep length uses a level of at least 1.
                button.ShowCooldown(
                    skill == null ? 0f : RanSkillCooldowns.Remaining(skill.MainId, skill.SubId),
                    skill == null ? 0f : RanSkillCooldowns.SweepLengthOf(skill,
                        Mathf.Max(1, GameSession.SkillLevel(skill.MainId, skill.SubId))));
                if (skill == null) {
                    button.RestorePlaceholder();
                    button.Interactable = false;
                    continue;
                }
                button.Interactable = true;
                // Any result other than None means the current weapon does not suit the skill. The
                // icon is dimmed, but the button stays pressable, and the weapon refusal comes
                // from the cast checks.
                bool wrongWeapon = RanSkillWeaponRule.CheckLocal(skill) != RanSkillWeaponRule.Hand.None;
                // A button without an icon image keeps its interactable state but draws nothing.
                if (button.Icon == null) continue;
                if (skill.Icon != null) {
                    button.Icon.sprite = skill.Icon;
                    button.Icon.color = wrongWeapon ? WrongWeaponTint : Color.white;
                    button.Icon.enabled = true;
                    button.FillIcon(true);
                } else {
                    button.RestorePlaceholder();
                    Debug.Log("[skills] '" + skill.Name + "' has no icon in this build ("
                        + (skill.IconResource ?? "no icon field")
                        + ") - keeping the placeholder. If EVERY skill says this, run RAN Mobile > UI > Reimport Mobile HUD Sprites.");
                }
            }
        }

        /// <summary>
        /// Negative slots give null. Other slots are resolved on the current page.
        /// </summary>
        public RanUnityClient.World.RanSkillTable.Skill SkillAt(int slot) {
            if (slot < 0) return null;
            return SkillAtBarIndex(BarIndexOf(slot));
        }

        /// <summary>
        /// A position holding a placed skill known to RanSkillTable returns that skill. If anything
        /// at all is placed on the bar, every other position is empty. Only a completely empty bar
        /// falls back to the learned active skills. Example: with an empty bar and learned skills
        /// [passive P, A, B], position 0 is A, position 1 is B, and position 2 is null.
        /// </summary>
        public RanUnityClient.World.RanSkillTable.Skill SkillAtBarIndex(int barSlot) {
            if (barSlot < 0) return null;
            IReadOnlyList<GameSession.KnownSkill> bar = GameSession.SkillBar;
            if (bar != null && barSlot < bar.Count) {
                GameSession.KnownSkill placed = bar[barSlot];
                if (!placed.IsEmpty) {
                    RanUnityClient.World.RanSkillTable.Skill skill =
                        RanSkillTable.Get(placed.MainId, placed.SubId);
                    // A placed id the table does not know falls through to the scan below. Because
                    // the bar is then not empty, the result is null.
                    if (skill != null) return skill;
                }
            }
            // A bar with anything placed on it shows only what was placed.
            if (bar != null) {
                foreach (GameSession.KnownSkill known in bar) {
                    if (!known.IsEmpty) return null;
                }
            }
            // An empty bar falls back to the learned active skills in order.
            IReadOnlyList<GameSession.KnownSkill> learned = GameSession.Skills;
            if (learned != null && learned.Count > 0) {
                int index = 0;
                foreach (GameSession.KnownSkill known in learned) {
                    RanUnityClient.World.RanSkillTable.Skill skill =
                        RanSkillTable.Get(known.MainId, known.SubId);
                    // Passive skills take no position, so index counts only active skills.
                    if (skill != null && skill.Role != "PASSIVE") {
                        if (index == barSlot) return skill;
                        index++;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Moves a bar laid out as 8x2 onto the 10x4 layout, once per character.
        /// </summary>
        private void MigrateLegacyBarOnce() {
            // Runs at most once per session, through the session flag, and once per character,
            // through a PlayerPrefs marker. Old page-one positions 0-7 stay where they are. Old
            // page-two positions 8-15 move to 10-17. Only positions whose contents change are
            // written to the server.
            if (GameSession.SkillBarMigrationChecked) return;
            IReadOnlyList<GameSession.KnownSkill> bar = GameSession.SkillBar;
            WorldNet net = WorldNet.Instance;
            int chaNum = GameSession.ChaNum;
            // Missing data returns before the flag is set, so a later Refresh tries again.
            if (bar == null || net == null || chaNum <= 0) return;
            // The flag is set before the remaining checks. A bar rejected by any of them is not
            // examined again this session.
            GameSession.SkillBarMigrationChecked = true;
            if (RanPcSkillBar.UsesPcLayout) return;
            // A bar shorter than 16 positions cannot hold the older layout.
            if (bar.Count < LegacyPageSize * LegacyPageCount) return;
            string prefKey = LegacyBarPrefKey + chaNum.ToString();
            if (PlayerPrefs.GetInt(prefKey, 0) != 0) return;
            // The marker is saved before any writes are sent. The conversion is therefore never
            // attempted twice for this character, even if the session ends partway.
            PlayerPrefs.SetInt(prefKey, 1);
            PlayerPrefs.Save();
            // After LegacyBarWindowEnd nothing is moved, though the marker above has already been
            // stored.
            if (System.DateTime.UtcNow > LegacyBarWindowEnd) return;
            // Anything placed past position 15 means the bar already uses the new layout.
            for (int i = LegacyPageSize * LegacyPageCount; i < bar.Count; i++) {
                if (!bar[i].IsEmpty) return;
            }
            // Old positions 8 and 9 open the old second page. When both are empty, nothing is
            // moved.
            if (bar[8].IsEmpty && bar[9].IsEmpty) return;

            // At least 20 entries, so the highest target position, 17, always fits.
            int size = Mathf.Max(bar.Count, 20);
            GameSession.KnownSkill[] moved = new GameSession.KnownSkill[size];
            for (int i = 0; i < size; i++) {
                // -1/-1 marks an empty position.
                moved[i] = new GameSession.KnownSkill(-1, -1, 0);
            }
            for (int i = 0; i < LegacyPageSize * LegacyPageCount; i++) {
                GameSession.KnownSkill known = bar[i];
                if (known.IsEmpty) continue;
                // Skills the character no longer has are dropped rather than moved, so their old
                // positions end up cleared.
                if (GameSession.SkillLevel(known.MainId, known.SubId) <= 0) {
                    Debug.Log(string.Format(
                        "[skills] bar migration: dropping unlearned {0}/{1} from old slot {2}.",
                        known.MainId, known.SubId, i));
                } else {
                    // Example: old slot 12 goes to 10 + (12 - 8) = 14, and old slot 5 stays at 5.
                    int target = i < LegacyPageSize ? i : PageSize + (i - LegacyPageSize);
                    moved[target] = known;
                }
            }
            int writes = 0;
            // Compares old and new contents by ids only. Positions past the old bar's end count as
            // empty. Each difference is sent once, and -1/-1 clears a position.
            for (int i = 0; i < size; i++) {
                GameSession.KnownSkill before = i < bar.Count
                    ? bar[i] : new GameSession.KnownSkill(-1, -1, 0);
                GameSession.KnownSkill after = moved[i];
                bool same = before.IsEmpty
                    ? after.IsEmpty
                    : !after.IsEmpty && before.MainId == after.MainId && before.SubId == after.SubId;
                if (!same) {
                    net.SendSkillQuickSet(i, after.IsEmpty ? -1 : after.MainId,
                        after.IsEmpty ? -1 : after.SubId);
                    writes++;
                }
            }
            Debug.Log(string.Format(
                "[skills] bar migration 8x2 -> 10x4 for cha {0}: {1} slot write(s) sent.",
                chaNum, writes));
        }

        /// <summary>
        /// Gathers what RanSkillCheck.Check needs about the target. The target is overrideTarget
        /// when that is non-zero, otherwise CombatController's current target. Whether the target
        /// is alive comes from own HP for self, from WorldNet for mobs, and from the remote
        /// player's state for players. The distance is measured flat from the tagged Player object,
        /// falling back to the combat controller's transform.
        /// </summary>
        private static RanSkillCheck.Result Evaluate(RanUnityClient.World.RanSkillTable.Skill skill,
            int level, bool targetIsValid = false, int overrideTarget = 0,
            bool overrideIsPlayer = false, bool groundPoint = false) {
            CombatController combat = FindAnyObjectByType<CombatController>();
            WorldNet net = WorldNet.Instance;
            int target = overrideTarget != 0 ? overrideTarget
                : (combat != null ? combat.TargetGaeaId : 0);
            bool targetIsPlayer = overrideTarget != 0 ? overrideIsPlayer
                : (combat != null && combat.TargetIsPlayer);
            bool targetAlive = false;
            Vector3? targetPosition = null;
            // Counts as self only when the target is a player whose id is the local ChaNum.
            bool targetIsSelf = targetIsPlayer && target != 0 && target == GameSession.ChaNum;
            if (target != 0) {
                if (targetIsSelf) {
                    targetAlive = GameSession.Hp > 0;
                } else if (!targetIsPlayer) {
                    targetAlive = net != null && net.IsMobAlive(target);
                    if (targetAlive) {
                        targetPosition = net.MobPosition(target);
                    }
                } else {
                    RemotePlayer remote = RemotePlayerManager.Instance?.GetPlayer(target);
                    if (remote != null) {
                        var hp = RanPvpClient.RemoteHpOf(target);
                        // A downed player is never alive. A player whose HP is unknown counts as
                        // alive.
                        targetAlive = !remote.IsDown && (!hp.HasValue || hp.Value.Item1 > 0);
                        targetPosition = remote.transform.position;
                    }
                }
            }
            // Self is at distance 0. A dead or unknown target stays at float.MaxValue, except for
            // resurrect skills, which also measure to dead targets.
            float distance = targetIsSelf ? 0f : float.MaxValue;
            if (!targetIsSelf && (targetAlive || skill.IsResurrect)) {
                GameObject player = GameObject.FindGameObjectWithTag("Player");
                Transform from = player != null ? player.transform
                    : (combat != null ? combat.transform : null);
                if (targetPosition.HasValue && from != null) {
                    Vector3 offset = targetPosition.Value - from.position;
                    // Height is ignored: a target 3 m away on the ground and 5 m up is at distance
                    // 3.
                    offset.y = 0f;
                    distance = offset.magnitude;
                } else if (targetPosition.HasValue) {
                    // A known target position with no caster transform to measure from counts as
                    // distance 0.
                    distance = 0f;
                }
            }
            // Callers that have already chosen a target pass targetIsValid, so liveness cannot
            // fail the check for any non-zero target.
            if (targetIsValid && target != 0) {
                targetAlive = true;
            }
            // A character without CP passes int.MaxValue, so any CP cost is compared against the
            // largest int.
            return RanSkillCheck.Check(skill, level, GameSession.MapId, target, targetAlive,
                distance, 4f, GameSession.Hp, GameSession.Mp, GameSession.Sp,
                GameSession.HasCp ? GameSession.Cp : int.MaxValue, groundPoint);
        }

        /// <summary>
        /// Reports the press, then records its time. On the mobile layout, it tries to start a
        /// finger aim for the slot's skill. When the aim starts, the cast waits for OnAimEnded.
        /// Otherwise, including on empty slots, Press runs straight away.
        /// </summary>
        private void OnSlotDown(int slot) {
            // Sent for every press, including empty slots, before any other check.
            RanUnityClient.World.WorldNet.SendHandInput(1, slot);
            if (slot >= 0 && slot < pressTime.Length) {
                pressTime[slot] = Time.time;
                longPressed[slot] = false;
            }
            if (slot >= 0 && aimPointers != null && slot < aimPointers.Length
                && aimPointers[slot] != null) {
                RanSkillAimPointer pointer = aimPointers[slot];
                RanUnityClient.World.RanSkillTable.Skill held = SkillAt(slot);
                bool fed = false;
                if (held != null) {
                    int heldLevel = Mathf.Max(1,
                        GameSession.SkillLevel(held.MainId, held.SubId));
                    // Captured, not read back from `slot` at finish time: the bar page or
                    // this widget can change while the pointer is still down.
                    var heldSkill = held;
                    fed = RanSkillAim.Begin(held, heldLevel, pointer.ScreenCentre,
                        (RanUnityClient.World.RanSkillAim.Outcome outcome) =>
                            OnAimEnded(heldSkill, outcome));
                }
                // Mirrors whether RanSkillAim accepted the aim. aimingSlot follows the same
                // outcome.
                pointer.Feeding = fed;
                aimingSlot = fed ? slot : -1;
                if (fed) return;
            }
            Press(slot);
        }

        /// <summary>
        /// The aim this widget started has settled.  Casts the skill with the chosen point,
        /// or not at all when the aim was cancelled.
        /// </summary>
        private void OnAimEnded(RanUnityClient.World.RanSkillTable.Skill skill,
            RanUnityClient.World.RanSkillAim.Outcome outcome) {
            // Cleared before any early return, so a cancelled or empty aim never leaves a slot
            // marked as aiming.
            aimingSlot = -1;
            if (skill == null) return;
            if (outcome.Cancelled) {
                RanHudMobile.Instance?.ShowNotice(
                    Tr.T("ยกเลิกการเล็งสกิล"));
                return;
            }
            // The point is stored together with its skill. PressSkill uses it only if that same
            // skill is the one cast.
            if (outcome.HasPoint) {
                landAimedSkill = skill;
                landAimedPoint = outcome.Point;
            }
            // Goes through PressSkill rather than Fire, so reservation, targeting and the cast
            // checks still apply to the aimed cast.
            PressSkill(skill);
        }

        /// <summary>
        /// A release only clears the hold state, because the cast was decided on press.
        /// </summary>
        private void OnSlotUp(int slot) {
            if (slot >= 0 && slot < pressTime.Length) {
                pressTime[slot] = -1f;
                longPressed[slot] = false;
            }
        }

        /// <summary>
        /// Every path returns true, so callers always treat the press as handled. A skill still
        /// cooling down only shows the cooldown notice. A skill already queued, matched by main and
        /// sub id, is ignored. Anything else joins the end of the queue, and quiet suppresses the
        /// reservation notice.
        /// </summary>
        private bool TryReserve(RanUnityClient.World.RanSkillTable.Skill skill, bool quiet = false) {
            // A skill still cooling down is not reserved; the press is consumed with a notice.
            if (RanUnityClient.World.RanSkillCooldowns.Remaining(skill.MainId, skill.SubId) > 0f) {
                string text = RanUnityClient.World.RanGameText.Get("SKILL_DELAYTIME");
                RanHudMobile.Instance?.ShowNotice(text);
                return true;
            }
            foreach (var existing in reservedSkills) {
                if (existing.MainId == skill.MainId && existing.SubId == skill.SubId)
                    return true;
            }
            reservedSkills.Add(skill);
            if (!quiet) RanHudMobile.Instance?.ShowNotice(
                Tr.F("จองสกิล {0} แล้ว - ออกต่อทันทีที่ท่าปัจจุบันจบ", skill.Name));
            return true;
        }

        /// <summary>
        /// Drains the queue one skill at a time. The whole queue is dropped when the character is
        /// down, stunned or has lost control. Otherwise it waits while a running cast blocks the
        /// next one or the gap between skills is still open, then presses the oldest entry.
        /// PressSkill may reserve that skill again if it still cannot go.
        /// </summary>
        private void PumpReservedSkills() {
            if (reservedSkills.Count == 0) return;
            if (GameSession.IsDown || RanUnityClient.World.RanBuffClient.IsStunned
                || RanUnityClient.World.RanBuffClient.ControlLost) {
                reservedSkills.Clear();
                return;
            }
            var effects = RanUnityClient.World.RanSkillEffects.Instance;
            if (effects != null && effects.IsCasting && !effects.CanStartNextSkill) {
                return;
            }
            if (GameSession.SkillGlobalDelayLeft > 0f) return;
            RanUnityClient.World.RanSkillTable.Skill next = reservedSkills[0];
            reservedSkills.RemoveAt(0);
            PressSkill(next);
        }

        /// <summary>
        /// Runs every frame, so a reserved skill goes out on the first frame the blocking cast and
        /// the gap allow it.
        /// </summary>
        private void Update() {
            PumpReservedSkills();
        }

        /// <summary>
        /// Opens the detail window for the current page's slot, using a level of at least 1.
        /// </summary>
        private void ShowDetail(int slot) {
            RanUnityClient.World.RanSkillTable.Skill skill = SkillAt(slot);
            if (skill == null) return;
            int level = Mathf.Max(1, GameSession.SkillLevel(skill.MainId, skill.SubId));
            RanSkillDetailWindow.Show(hud.transform.parent, skill, level);
        }

        /// <summary>Casts the skill in bar position <paramref name="barSlot"/>.</summary>
        public void PressBarIndex(int barSlot) {
            RanUnityClient.World.WorldNet.SendHandInput(1, 100 + barSlot);
            RanUnityClient.World.RanSkillTable.Skill skill = SkillAtBarIndex(barSlot);
            if (skill != null) PressSkill(skill);
        }

        /// <summary>Casts the first known resurrect skill on the given character.</summary>
        public bool CastReviveOn(int chaNum) {
            RanUnityClient.World.RanSkillTable.Skill skill = FindKnownResurrect();
            if (skill == null || chaNum == 0) return false;
            forcedAllyTarget = chaNum;
            PressSkill(skill);
            forcedAllyTarget = 0;
            return true;
        }

        /// <summary>
        /// Walks the learned skills in order and keeps the first resurrect skill it finds.
        /// </summary>
        public static RanUnityClient.World.RanSkillTable.Skill FindKnownResurrect() {
            RanUnityClient.World.RanSkillTable.Skill found = null;
            foreach (GameSession.KnownSkill known in GameSession.Skills) {
                RanUnityClient.World.RanSkillTable.Skill skill =
                    RanSkillTable.Get(known.MainId, known.SubId);
                if (skill != null && skill.IsResurrect && found == null) {
                    found = skill;
                }
            }
            return found;
        }

        private void Press(int slot) {
            RanUnityClient.World.RanSkillTable.Skill skill = SkillAt(slot);
            if (skill == null) return;
            PressSkill(skill);
        }

        /// <summary>
        /// The central cast path. It reserves or refuses while a cast or the gap between skills is
        /// running. It then resolves a land point and an ally or hostile target, and validates them
        /// with RanSkillTargeting and then Evaluate. Depending on the results, it fires, hands the
        /// cast to CombatController to fire once in reach, or reports why it was not cast.
        /// </summary>
        private void PressSkill(RanUnityClient.World.RanSkillTable.Skill skill) {
            var effects = RanUnityClient.World.RanSkillEffects.Instance;
            if (effects != null && effects.IsCasting && !effects.CanStartNextSkill) {
                // Ground-targeted skills (ImpactTarget 4) are never reserved. Because TryReserve
                // always returns true, only those skills reach the log and busy notice below.
                if (skill.ImpactTarget != 4 && TryReserve(skill)) return;
                Debug.Log("[skills] '" + skill.Name + "' not cast: a cast is still running.");
                RanHudMobile.Instance?.ShowNotice(
                    Tr.T("กำลังร่ายสกิลอยู่ รอท่าปัจจุบันจบก่อน"));
                return;
            }
            if (GameSession.SkillGlobalDelayLeft > 0f) {
                // Same rule for the gap between skills, but the reservation shows no notice, and
                // ground-targeted skills are only logged.
                if (skill.ImpactTarget != 4 && TryReserve(skill, quiet: true)) return;
                Debug.Log(string.Format(
                    "[skills] '{0}' not cast: {1:0.00}s left of the gap between skills.",
                    skill.Name, GameSession.SkillGlobalDelayLeft));
                return;
            }

            // Level of at least 1, since the empty-bar fallback can show skills the session
            // reports at level 0.
            int level = Mathf.Max(1, GameSession.SkillLevel(skill.MainId, skill.SubId));
            Vector3? landPoint = null;
            if (skill.ImpactTarget == 4) {
                // Ground-targeted skill: the point under the cursor on the PC layout,
                // otherwise an aim ring the player places.
                Vector3 cursor;
                // On the PC layout, the point under the cursor is used at once. Any open ring is
                // closed, and any stored point is discarded.
                if (RanPcSkillBar.UsesPcLayout && RanLandAim.TryPointUnderCursor(out cursor)) {
                    RanLandAim.Cancel();
                    landAimedSkill = null;
                    landPoint = cursor;

                    // Keep the point within the skill's reach of the caster.
                    PlayerMovement local = PlayerMovement.LocalPlayer;
                    if (local != null) {
                        Vector3 flat = cursor - local.transform.position;
                        flat.y = 0f;
                        // Reach is TarRange, plus SkillTarRangeAll when ImpactSide is 1. Example:
                        // with a cap of 10, a cursor 14 m away on the flat is pulled back to 10 m
                        // along the same direction and dropped to the ground.
                        float cap = skill.TarRange
                            + (skill.ImpactSide == 1
                                ? GameSession.SkillTarRangeAll : 0f);
                        if (flat.magnitude > cap) {
                            landPoint = RanLandAim.DropToGround(
                                local.transform.position
                                    + flat.normalized * cap,
                                local.transform.position.y);
                        }
                    }
                } else {
                    // Pressing the skill again while its ring is open cancels the aim.
                    if (RanLandAim.IsAiming(skill)) {
                        RanLandAim.Cancel();
                        return;
                    }
                    // The first press opens the ring and returns. Confirming a point stores it
                    // with the skill and presses again, and this time landAimedSkill matches, so
                    // the point is used. If Begin opens no ring, the cast goes on without a point.
                    // A stored point is used once, then cleared.
                    if (landAimedSkill != skill && RanLandAim.Begin(
                            skill, level,
                        (UnityEngine.Vector3 at) => {
                            landAimedSkill = skill;
                            landAimedPoint = at;
                            PressSkill(skill);
                        })) return;
                    if (landAimedSkill == skill) {
                        landPoint = landAimedPoint;
                    }
                    landAimedSkill = null;
                }
            } else {
                // Other skills use a stored point only when it was chosen for this exact skill and
                // the skill is ImpactTarget 3 or a ground trap. The stored point is cleared either
                // way.
                if (landAimedSkill == skill && skill.ImpactTarget == 3) {
                    landPoint = landAimedPoint;
                } else if (landAimedSkill == skill && RanSkillTable.IsGroundTrap(skill)) {
                    landPoint = landAimedPoint;
                }
                landAimedSkill = null;
            }

            // A ground trap with no chosen point and no live enemy locked is placed
            // in front of the caster.
            bool trapPlaced = false;
            if (RanSkillTable.IsGroundTrap(skill)) {
                if (landPoint.HasValue) {
                    trapPlaced = true;
                } else {
                    CombatController locked = CombatController.Instance;
                    if (locked != null) {
                        // A dead locked target is dropped first, so a corpse never counts as the
                        // enemy the trap would be aimed at.
                        locked.DropDeadTarget();
                    }
                    if (!HasLockedEnemy(locked)) {
                        GameObject owner = GameObject.FindGameObjectWithTag("Player");
                        if (owner != null) {
                            Vector3 forward = owner.transform.forward;
                            forward.y = 0f;
                            forward = forward.sqrMagnitude > 0.0001f
                                ? forward.normalized : Vector3.forward;
                            Vector3 origin = owner.transform.position;
                            // Placed half the skill's range ahead on flat ground: with TarRange 8,
                            // that is 4 m in front. A facing with no horizontal part falls back to
                            // world forward.
                            landPoint = RanLandAim.DropToGround(
                                origin + forward * (skill.TarRange * 0.5f), origin.y);
                            trapPlaced = true;
                        }
                    }
                }
            }

            CombatController combat = FindAnyObjectByType<CombatController>();
            allyTarget = 0;
            // A forced revive target is never used for hostile skills (ImpactSide 1).
            if (forcedAllyTarget != 0 && skill.ImpactSide != 1) {
                allyTarget = forcedAllyTarget;
            } else if (combat != null && skill.IsResurrect) {
                // Example: an apply range of 5 at this level gives 4 + 5 + 2 = 11.
                float reviveRange = 4 + skill.ApplyRangeOf(skill.At(level)) + 2f;
                allyTarget = combat.AcquireReviveTarget(reviveRange);
            } else if (combat != null && !IsSelfCast(skill) && !trapPlaced) {
                float reach = 4 + skill.TarRange + 2f;
                if (skill.ImpactSide == 1) {
                    bool dropped = combat.DropDeadTarget();
                    // A hostile skill re-acquires a target only when auto-targeting is on or a
                    // dead target was just dropped, so with auto-targeting off a live manual
                    // target is kept.
                    if (RanGameOptions.SkillAutoTargetActive || dropped) {
                        combat.AcquireSkillTarget(reach);
                    }
                } else {
                    allyTarget = combat.AcquireAllyTarget(reach,
                        skill.ImpactSide == 2, skill.IsFriendlySingleTarget);
                }
            }

            // An ally wins. A placed trap with no ally sends target 0. Otherwise the locked target
            // is used.
            int targetChaNum = allyTarget != 0 ? allyTarget
                : (trapPlaced ? 0 : (combat != null ? combat.TargetGaeaId : 0));
            bool targetIsPlayer = allyTarget != 0
                || (combat != null && combat.TargetIsPlayer);
            Vector3 castPosition = combat != null
                ? combat.transform.position
                : Vector3.zero;
            // The tagged Player's position takes precedence over the combat controller's
            // transform.
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null) {
                castPosition = player.transform.position;
            }

            RanUnityClient.World.RanSkillTargeting.Result targeting =
                RanUnityClient.World.RanSkillTargeting.Select(skill, level,
                    targetChaNum, targetIsPlayer, castPosition, landPoint);
            // Stored even when targeting refuses. Fire hands it on, or the next press overwrites
            // it.
            firingLandPoint = targeting.LandPoint;
            if (!targeting.Ok) {
                Debug.Log("[skills] '" + skill.Name + "' not cast: "
                    + targeting.Refusal);
                // With auto-targeting on, a refused cast looks for a target at any distance. If
                // one is found, CombatController fires the cast once that target is within 4 +
                // TarRange + 2 and a fresh Evaluate gives Ok, NotSp or TargetTooFar.
                if (combat != null && !IsSelfCast(skill)
                    && RanGameOptions.SkillAutoTargetActive) {
                    int acquired = combat.AcquireSkillTarget(float.MaxValue);
                    bool acquiredPlayer = acquired != 0 && combat.TargetIsPlayer;
                    // Copies the ally id now, because the callback runs later, when the field may
                    // hold something else.
                    int allyAgain = allyTarget;
                    if (acquired != 0) {
                        combat.ReserveSkill(acquired,
                            4 + skill.TarRange + 2f, () => {
                                RanUnityClient.World.RanSkillCheck.Result r2 =
                                    Evaluate(skill, level, targetIsValid: true,
                                        overrideTarget: allyAgain,
                                        overrideIsPlayer: allyAgain != 0);
                                if (r2 == RanUnityClient.World.RanSkillCheck.Result.Ok
                                    || r2 == RanUnityClient.World.RanSkillCheck.Result.NotSp
                                    || r2 == RanUnityClient.World.RanSkillCheck
                                        .Result.TargetTooFar) {
                                    Fire(skill, level);
                                }
                            }, acquiredPlayer);
                        return;
                    }
                }
                // The controller's own no-target reason is used when there is one. For hostile
                // skills with auto-targeting off and no duel partner, a fixed message is used
                // instead.
                string refusal = combat != null ? combat.NoTargetReason()
                    : RanUnityClient.World.RanGameText.Get("NOTARGET_SKILL");
                if (!RanGameOptions.SkillAutoTargetActive && skill.ImpactSide == 1
                    && RanUnityClient.World.RanPvpClient.DuelPartner == 0) {
                    refusal = Tr.T(
                        "เลือกเป้าหมายก่อนใช้สกิล (ปิดการหาเป้าอัตโนมัติไว้ในตั้งค่า)");
                }
                RanHudMobile.Instance?.AddChatLine(refusal);
                RanHudMobile.Instance?.ShowNotice(refusal);
                return;
            }

            // groundPoint is set only for traps that ended up with a land point.
            var result = Evaluate(skill, level, targetIsValid: true,
                overrideTarget: allyTarget,
                overrideIsPlayer: allyTarget != 0,
                groundPoint: trapPlaced && targeting.LandPoint.HasValue);
            // Too far with a combat controller keeps the chosen target (the ally, if any) and
            // fires once it is within 4 + TarRange + 2.
            if (result == RanUnityClient.World.RanSkillCheck.Result.TargetTooFar
                && combat != null) {
                // Keep the target and cast once it is in reach.
                int allyHeld = allyTarget;
                // The revive flag is passed only for resurrects aimed at an ally. The callback
                // restores allyTarget, because Fire clears it after reading it.
                combat.ReserveSkill(allyHeld != 0 ? allyHeld : combat.TargetGaeaId,
                    4 + skill.TarRange + 2f, () => { allyTarget = allyHeld; Fire(skill, level); },
                    allyHeld != 0 || combat.TargetIsPlayer, skill.IsResurrect && allyHeld != 0);
                return;
            }
            switch (result) {
                case RanUnityClient.World.RanSkillCheck.Result.Ok:
                // NotSp still fires, so the SP shortfall does not block the request sent from
                // here.
                case RanUnityClient.World.RanSkillCheck.Result.NotSp:
                    Fire(skill, level); break;
                default:
                    // A Failed result with a reason shows that reason. Peace-zone failures show
                    // their own notice, at most once per 3 seconds. After that, any result with a
                    // message key also posts its message to chat and the notice.
                    if (result == RanUnityClient.World.RanSkillCheck.Result.Failed
                        && !RanUnityClient.World.RanSkillCheck.LastFailWasPeaceZone
                        && RanUnityClient.World.RanSkillCheck.LastFailReason
                            .Length > 0) {
                        RanHudMobile.Instance?.ShowNotice(
                            Tr.F("ใช้สกิลไม่ได้: {0}",
                                RanUnityClient.World.RanSkillCheck
                                    .LastFailReason));
                    } else if (result == RanUnityClient.World.RanSkillCheck.Result.Failed
                         && RanUnityClient.World.RanSkillCheck.LastFailWasPeaceZone
                         && UnityEngine.Time.unscaledTime >= nextPeaceZoneNotice) {
                        nextPeaceZoneNotice = UnityEngine.Time.unscaledTime + 3f;
                        RanHudMobile.Instance?.ShowNotice(
                            Tr.T(
                                "ใช้สกิลในเขตปลอดภัยไม่ได้"));
                    }
                    string key = RanSkillCheck.MessageKey(result);
                    if (key != null) {
                        // %s is the weapon kind - NOT the skill name.
                        string msg = result == RanUnityClient.World.RanSkillCheck
                                .Result.NotItem
                            ? RanUnityClient.World.RanSkillWeaponRule
                                .RefusalMessage(skill)
                            : RanUnityClient.World.RanGameText.Get(key);
                        RanHudMobile.Instance?.AddChatLine(msg);
                        RanHudMobile.Instance?.ShowNotice(msg);
                    }
                    UnityEngine.Debug.Log("[skills] '" + skill.Name + "' not cast: " + result + ".");
                    break;
            }
        }

        /// <summary>
        /// ImpactTarget 0 counts as a self cast.
        /// </summary>
        private static bool IsSelfCast(RanUnityClient.World.RanSkillTable.Skill skill) {
            return skill.ImpactTarget == 0;
        }

        /// <summary>A locked hostile target which <see cref="Evaluate"/> could actually test.</summary>
        private static bool HasLockedEnemy(CombatController combat) {
            // A live mob target always counts. A player target counts only when RanPvpClient
            // allows attacking it.
            if (combat == null || !combat.HasLiveEnemyTarget) return false;
            if (!combat.TargetIsPlayer) return true;
            RemotePlayer target = RemotePlayerManager.Instance != null
                ? RemotePlayerManager.Instance.GetPlayer(combat.TargetGaeaId) : null;
            return target != null
                && RanUnityClient.World.RanPvpClient.CanAttack(target);
        }

        /// <summary>
        /// Refuses skills still cooling down. It then hands the chosen land point to RanLandAim and
        /// remembers the skill for CastAccepted. It works out the target id and raises SkillCast.
        /// The cooldown starts only if RanSkillEffects reports a cast running, or if there is no
        /// RanSkillEffects at all.
        /// </summary>
        private void Fire(RanUnityClient.World.RanSkillTable.Skill skill, int level) {
            // A skill still cooling down is not sent.
            if (RanUnityClient.World.RanSkillCooldowns.Remaining(skill.MainId,
                    skill.SubId) > 0f) {
                string text = RanUnityClient.World.RanGameText.Get(
                    "SKILL_DELAYTIME");
                RanHudMobile.Instance?.AddChatLine(text);
                RanHudMobile.Instance?.ShowNotice(text);
                return;
            }

            // The land point this cast will be sent with.
            RanUnityClient.World.RanLandAim.PendingPoint = firingLandPoint;
            // The land point is consumed once, so a later cast never reuses it.
            firingLandPoint = null;

            pendingSkill = skill;
            pendingLevel = level;

            CombatController combat = FindAnyObjectByType<CombatController>();
            // Self and ground skills send no target unless they are hostile (ImpactSide 1). A trap
            // with a pending point always sends none.
            bool useSelf = (IsSelfCast(skill) || skill.ImpactTarget == 4)
                && skill.ImpactSide != 1;
            if (RanSkillTable.IsGroundTrap(skill)
                && RanUnityClient.World.RanLandAim.PendingPoint.HasValue) {
                useSelf = true;
            }
            int friendlyTargetId = allyTarget != 0 ? allyTarget
                : (useSelf ? 0 : (combat != null ? combat.TargetGaeaId : 0));
            // true only for an ally; otherwise null, meaning unknown.
            bool? friendlyTargetIsPlayer = allyTarget != 0
                ? (bool?)true
                : null;
            // Cleared before the event is raised, so the next cast starts with no ally carried
            // over.
            allyTarget = 0;
            SkillCast?.Invoke(skill.MainId, skill.SubId, level,
                friendlyTargetId, friendlyTargetIsPlayer);

            var effects = RanUnityClient.World.RanSkillEffects.Instance;
            if (effects != null && !effects.IsCasting) {
                // No cast started, so no cooldown and no pending point.
                pendingSkill = null;
                RanUnityClient.World.RanLandAim.PendingPoint = null;
                return;
            }
            // If this starts the cooldown, CastAccepted will not restart it, because it checks
            // IsReady first.
            RanUnityClient.World.RanSkillCooldowns.Begin(skill, level);
        }

        /// <summary>The server accepted the last cast: start its cooldown if it is not running.</summary>
        public void CastAccepted() {
            // Nothing is pending after Fire cleared it or after a repeated acceptance.
            if (pendingSkill == null) return;
            if (RanSkillCooldowns.IsReady(pendingSkill.MainId, pendingSkill.SubId)) {
                RanSkillCooldowns.Begin(pendingSkill, pendingLevel);
            }
            pendingSkill = null;
        }

        /// <summary>
        /// Redraws only the first button on the current page that shows the skill, then stops.
        /// Other pages pick the cooldown up on their next Refresh.
        /// </summary>
        private void OnCooldownStarted(int mainId, int subId, float seconds) {
            if (hud == null) return;
            for (int i = 0; i < hud.SkillButtons.Count; i++) {
                RanUnityClient.World.RanSkillTable.Skill skill = SkillAt(i);
                if (skill != null && skill.MainId == mainId && skill.SubId == subId) {
                    hud.SkillButtons[i].ShowCooldown(
                        RanSkillCooldowns.Remaining(mainId, subId),
                        RanSkillCooldowns.SweepLengthOf(skill,
                            Mathf.Max(1, GameSession.SkillLevel(mainId, subId))));
                    return;
                }
            }
        }

        /// <summary>
        /// The on-screen slot whose finger aim is running, or -1. Page changes and aim endings
        /// reset it.
        /// </summary>
        private int aimingSlot = -1;
        /// <summary>
        /// First-in, first-out queue holding at most one entry per main and sub id pair.
        /// </summary>
        private readonly List<RanUnityClient.World.RanSkillTable.Skill> reservedSkills =
            new List<RanUnityClient.World.RanSkillTable.Skill>();

        /// <summary>
        /// Face colour of the page button for the page on screen. The others use the themed white.
        /// </summary>
        private static readonly Color PageOnFace = new Color(1f, 0.82f, 0.3f, 1f);
        /// <summary>
        /// Grey, partly transparent tint for icons of skills the current weapon does not suit.
        /// </summary>
        private static readonly Color WrongWeaponTint = new Color(0.42f, 0.42f, 0.42f, 0.75f);
        /// <summary>
        /// Cutoff time after which MigrateLegacyBarOnce no longer moves anything.
        /// </summary>
        private static readonly System.DateTime LegacyBarWindowEnd =
            new System.DateTime(2026, 12, 31, 0, 0, 0, System.DateTimeKind.Utc);
    }
}
