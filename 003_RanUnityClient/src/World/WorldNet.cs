/*
 * Creates the world component, connects it to packet and game events, and decides how mob
 * nameplates are coloured and labelled. Attach builds the component and a "Mobs" root under the
 * given world root, publishes it as Instance, and then tells a long run of feature clients that a
 * world is attached. OnEnable clears per-world state before subscribing handlers, and OnDisable
 * removes those same handlers again. Nameplate colour and text come from the static crowNames and
 * crowLevels tables, the player's level and the experience-rate table. The vehicle handlers redraw
 * the local or remote ride when boarding, alighting or paint changes.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// Receives the server's world data and materialises it in the 3D world.
    /// </summary>
    public sealed partial class WorldNet : MonoBehaviour
    {
        public static bool VerboseCombatLog;
        private const bool Verbose = false;

        private const int MobRecordSize = 44;
        /// <summary>
        /// These are bit values packed into one flags field. CheckIsNpc tests MobFlagNpc with a
        /// bitwise AND, so a flags value of 5 (NPC plus hide-name) still counts as an NPC.
        /// </summary>
        private const int MobFlagNpc = 1;
        private const int MobFlagSummon = 2;
        private const int MobFlagHideName = 4;
        private const int MobFlagFresh = 8;
        public const int MobLayer = 9;
        public const int GroundLayer = 8;

        private Transform mobRoot;
        private Camera worldCamera;
        private Transform player;
        private Animator playerAnim;

        /// <summary>
        /// ColorForKind maps kinds 1, 2 and 3 to their own colours. Any other byte, 0 included,
        /// falls through to the hostile colour.
        /// </summary>
        private const byte CrowKindHostile = 0;
        private const byte CrowKindNoExp = 1;
        private const byte CrowKindScenery = 2;
        private const byte CrowKindNpc = 3;

        private int groundProbeLogs;
        private bool footprintLogged;
        private bool lastRiding;
        /// <summary>
        /// Marks the first unhandled entry in pendingSpawns. PendingSpawnCount subtracts it from
        /// the list count, so 10 queued entries with a head of 4 leave 6 pending.
        /// </summary>
        private int pendingSpawnHead;
        private const int SpawnsPerFrame = 4;
        private const int MoveRecordSize = 28;
        private const float MobSnapDistance = 60f;
        private const float MobCorrectionRate = 0.35f;
        private const float GroundProbeInterval = 0.15f;
        private const float IdleGroundProbeInterval = 1f;
        private const float MapCeiling = 600f;
        private const float MapFloor = -400f;
        private const int SkillRequestTries = 3;
        private const float SkillRequestGap = 1.5f;
        private int skillRequests;
        private int itemRequests;
        private static float armSwapSentAt;
        private static int skillRefusedLast;
        private static string lastSelfLook;
        private const int ItemRecordMin = 38;
        private const float VitalGainFraction = 0.03f;
        private const float VitalLossPopInterval = 0.6f;
        private int hpPopCredit;
        private float petRegenAt;
        private float petRegenCarry;
        private float petRegenNextPop;
        private const float PetRegenPopInterval = 1f;
        private bool modelSwapDirty;
        private float nextModelPoll;
        private const float ModelPollInterval = 1f;
        private const int ModelSwapsPerFrame = 4;
        private static bool warpPending;
        private const float CorpseLingerSeconds = 3f;
        private const float PlateRefDistance = 55f;
        private const float PlateMaxGrowth = 2.2f;
        private const float NameSightRange = 160f;
        private const float NameSightCheckEvery = 0.25f;
        private const float EngagedBarSeconds = 6f;
        private static Ray lastPickRay;
        private static int lastPickCount;

        /// <summary>Nameplate colour: NPCs and scenery by kind, hostiles by whether
        /// they still give experience at the player's level.</summary>
        private static Color MobNameColor(int crowId, CrowLabel label, bool isNpc)
        {
            // An NPC flag or an NPC kind wins before any level check. Scenery is decided by kind
            // alone.
            if (isNpc || label.Kind == CrowKindNpc) return NameColorNpc;
            if (label.Kind == CrowKindScenery) return NameColorScenery;
            // Whenever the rate table isn't ready, the player's level is unknown, or the crow has
            // no positive level, the colour falls back to the plain kind colour.
            if (!RanExpRate.Ready) return ColorForKind(label.Kind);
            int selfLevel = GameSession.Level;
            if (selfLevel <= 0) return ColorForKind(label.Kind);
            int crowLevel;
            if (!crowLevels.TryGetValue(crowId, out crowLevel) || crowLevel <= 0)
                return ColorForKind(label.Kind);
            // A non-zero experience rate at these two levels gives the hostile colour. A zero rate
            // gives the no-exp colour, whatever kind the crow was labelled with.
            return RanExpRate.Rate(selfLevel, crowLevel) != 0f ? NameColorHostile : NameColorNoExp;
        }

        /// <summary>
        /// Recolours every nameplate that has a label and a known crow, and allies always keep the
        /// ally colour. Views with hidden names get the colour but keep their text. Text is
        /// rewritten only when it differs, and the backdrop is resized to fit it. The level used is
        /// stored in nameColorLevel.
        /// </summary>
        private void RepaintMobNames()
        {
            foreach (MobView view in mobs.Values)
            {
                CrowLabel label;
                if (view.NameLabel == null || !crowNames.TryGetValue(view.CrowId, out label)) continue;
                view.NameLabel.color = view.IsAlly ? NameColorAlly : MobNameColor(view.CrowId, label, view.IsNpc);
                if (view.HideName) continue;
                string text = MobPlateText(label, view.Level, view.IsNpc, view.CrowId);
                if (view.NameLabel.text != text)
                {
                    view.NameLabel.text = text;
                    SizeNameBackdrop(view.NameLabel, view.NameBackdrop);
                }
            }
            nameColorLevel = GameSession.Level;
        }

        private static string MobPlateText(CrowLabel label, int level, bool isNpc, int crowId)
        {
            // NPCs and scenery always show the bare name, with no level prefix.
            if (isNpc || label.Kind == CrowKindNpc || label.Kind == CrowKindScenery) return label.Name;
            // The view's own level is used first, with the crowLevels table as the fallback. For
            // example, a view level of 0 with 12 in the table for name X gives "Lv.12 X".
            if (level <= 0 && !crowLevels.TryGetValue(crowId, out level)) level = 0;
            if (level <= 0) return label.Name;
            return string.Format("Lv.{0} {1}", level, label.Name);
        }

        private static string MobPlainName(MobView v)
        {
            // A null view gives null. A view with a hidden name gives whatever text its label
            // already shows.
            if (v == null || v.HideName)
                return v?.NameLabel != null ? v.NameLabel.text : null;
            CrowLabel label;
            // Otherwise the table name is returned without the level prefix that MobPlateText
            // adds. If the crow isn't in the table, the label text is used instead.
            if (crowNames.TryGetValue(v.CrowId, out label)) return label.Name;
            return v.NameLabel != null ? v.NameLabel.text : null;
        }

        private static Color ColorForKind(byte kind)
        {
            switch (kind)
            {
                case CrowKindNoExp: return NameColorNoExp;
                case CrowKindScenery: return NameColorScenery;
                case CrowKindNpc: return NameColorNpc;
                default: return NameColorHostile;
            }
        }

        private static bool CheckIsNpc(int crowId, int flags = 0)
        {
            // Scenery counts as an NPC here as well, so either the flag bit or kind 2 or 3 returns
            // true.
            if ((flags & MobFlagNpc) != 0) return true;
            CrowLabel label;
            return crowNames.TryGetValue(crowId, out label)
                && (label.Kind == CrowKindNpc || label.Kind == CrowKindScenery);
        }

        public static WorldNet Instance { get; private set; }

        public int MobCount => mobs.Count;

        /// <summary>A GM_MOB_GEN has come to this world, an empty one too (a map that holds no mobs).</summary>
        public bool SpawnsHeard { get; private set; }

        /// <summary>
        /// Counts entries queued but not yet handled, measured from pendingSpawnHead.
        /// </summary>
        public int PendingSpawnCount => pendingSpawns.Count - pendingSpawnHead;

        public bool SpawnQueueDrained => PendingSpawnCount <= 0;

        public event Action<int> MobDied;

        /// <summary>
        /// Any characterHeight of 1 or less is replaced by a unit scale of 20. Instance is assigned
        /// before the feature clients below are notified.
        /// </summary>
        public static WorldNet Attach(Transform worldRoot, Camera camera, float characterHeight, Transform player = null)
        {
            var go = new GameObject("WorldNet");
            go.transform.SetParent(worldRoot, false);
            WorldNet net = go.AddComponent<WorldNet>();
            net.worldCamera = camera;
            net.unitScale = characterHeight > 1f ? characterHeight : 20f;
            net.player = player;
            net.playerAnim = player != null ? player.GetComponentInChildren<Animator>() : null;
            net.mobRoot = new GameObject("Mobs").transform;
            net.mobRoot.SetParent(worldRoot, false);
            Instance = net;
            // A player who is already down on entry is laid down at once. When LieSelfDown returns
            // false, the "Die" animator trigger is used instead.
            if (GameSession.IsDown)
            {
                if (!LieSelfDown(net.player != null ? net.player.gameObject : null, null))
                    net.SetPlayerTrigger("Die");
            }
            // The pick cache is static and outlives any single instance, so it is reset for each
            // new world.
            lastPickFrame = -1;
            lastPickCount = 0;
            RanPartyClient.OnWorldAttached();
            RanClubClient.OnWorldAttached();
            RanFriendClient.OnWorldAttached();
            RanGroupChatClient.OnWorldAttached();
            RanPveClient.OnWorldAttached();
            RanCtfClient.OnWorldAttached();
            RanCtiClient.OnWorldAttached();
            RanClubWarClient.OnWorldAttached();
            RanCdmClient.OnWorldAttached();
            RanClubBattleClient.OnWorldAttached();
            RanBuffClient.EnsureListening();
            // Leftover auras are cleared before the aura layer is attached again for this world.
            RanBuffAura.ClearAll();
            RanBuffAura.Attach();
            RanVitalPop.ClearAll();
            RanEventClient.EnsureListening();
            // Unlike the other calls, this one sends a request to the server on every attach.
            RanEventClient.SendBonusTimeReq();
            RanAttendanceClient.EnsureListening();
            RanTitleClient.EnsureListening();
            RanTransformClient.EnsureListening();
            RanEventPromptWindow.EnsureWired();
            RanVehicleClient.OnWorldAttached();
            RanPetClient.OnWorldAttached();
            return net;
        }

        void OnEnable()
        {
            lastSelfLook = null;           // let the first poll reconcile the model
            bundleRequests.Clear();        // crow+bundle dedupe is per-world
            UnpinAllMobBuckets();          // nobody guards requests across a world (re)attach
            warpPending = false;
            // All the resets above happen before any handler is subscribed. A packet that arrives
            // straight after enabling therefore meets clean per-world state.
            OnEnableInner();
        }

        private void OnEnableInner()
        {
            if (Network.PacketHandler.Instance != null)
                Network.PacketHandler.Instance.OnPacketReceived += HandlePacket;
            RanQuestState.MarkersChanged += RefreshQuestMarkers;
            RanCtfWarClient.Changed += RefreshPillarBadges;
            // Re-evaluate the drawn vehicle whenever we board, alight, change
            // paint, or the server grants a new one.
            RanVehicleClient.Changed += OnLocalVehicleChanged;
            RanVehicleClient.RemoteChanged += OnRemoteVehicleChanged;
            RanVehicleClient.Mounted += OnLocalMounted;
            RanVehicleClient.RemoteMounted += OnRemoteMounted;
            RanMapBundles.BundleOpened += OnMobBundleOpened;
        }

        private int lastRideMid, lastRideSid;   // last applied ride (whole-model swap gate)

        /// <summary>
        /// Removes each subscription made in OnEnableInner. It also unpins mob buckets and resets
        /// RanStateBlow, so nothing stays pinned once the world is disabled.
        /// </summary>
        private void OnDisable()
        {
            RanMapBundles.BundleOpened -= OnMobBundleOpened;
            UnpinAllMobBuckets();
            RanStateBlow.Reset();
            if (Network.PacketHandler.Instance != null)
                Network.PacketHandler.Instance.OnPacketReceived -= HandlePacket;
            RanQuestState.MarkersChanged -= RefreshQuestMarkers;
            RanCtfWarClient.Changed -= RefreshPillarBadges;
            RanVehicleClient.Changed -= OnLocalVehicleChanged;
            RanVehicleClient.RemoteChanged -= OnRemoteVehicleChanged;
            RanVehicleClient.Mounted -= OnLocalMounted;
            RanVehicleClient.RemoteMounted -= OnRemoteMounted;
        }

        /// <summary>Re-evaluate the drawn vehicle after any change in whether we
        /// are riding or what we ride (boarding, alighting, a paint change, or a
        /// fresh grant).</summary>
        private void OnLocalVehicleChanged()
        {
            bool riding = RanVehicleClient.IsRiding;
            // When not riding, both ids are forced to 0. Two dismounts in a row therefore compare
            // equal however different the last vehicles were, and the second one returns early.
            int mid = riding ? RanVehicleClient.VehMid : 0;
            int sid = riding ? RanVehicleClient.VehSid : 0;
            if (riding == lastRiding && mid == lastRideMid && sid == lastRideSid) return;   // no real change
            // The state is recorded before the player lookup. A missing player still counts the
            // change as applied, so it is not retried on the next event.
            lastRiding = riding; lastRideMid = mid; lastRideSid = sid;
            // The lookup tries the "Player" tag first, then the two object names in turn.
            GameObject playerGo = GameObject.FindWithTag("Player")
                               ?? GameObject.Find("PlayerCharacter")
                               ?? GameObject.Find("Player");
            if (playerGo == null) return;
            RedressSelfIfLookChanged();   // drawn vehicle + foot gear from one reconcile
            // The board flag is set only while riding a board. Alighting always clears it, and
            // nothing happens if the player has no nameplate.
            playerGo.GetComponent<PlayerNameplate>()?.SetRidingBoard(riding && RanVehicleClient.IsBoard);
        }

        /// <summary>One-shot mount effect at the local character.</summary>
        private void OnLocalMounted()
        {
            GameObject playerGo = GameObject.FindWithTag("Player")
                               ?? GameObject.Find("PlayerCharacter")
                               ?? GameObject.Find("Player");
            if (playerGo == null) return;
            RanCharEffects.PlayAt("strVEHICLE_GEN_EFFECT",
                playerGo.transform.position, playerGo.transform.rotation);
        }

        private void OnRemoteMounted(int chaNum)
        {
            Transform t = RemotePlayerManager.Instance?.GetPlayer(chaNum)?.transform;
            if (t == null) return;
            // The remote mount effect is skipped when the effects level does not admit remote
            // character effects. The local effect is not gated this way.
            if (!RanFxLevel.AdmitChar(RanFxLevel.Owner.Remote)) return;
            RanCharEffects.PlayAt("strVEHICLE_GEN_EFFECT", t.position, t.rotation);
        }

        /// <summary>A visible rider's vehicle changed; the remote character
        /// re-forms its ride.</summary>
        private void OnRemoteVehicleChanged(int chaNum)
        {
            // This does nothing when the manager or that character is absent.
            RemotePlayerManager.Instance?.GetPlayer(chaNum)?.RefreshRide();
        }
    }
}
