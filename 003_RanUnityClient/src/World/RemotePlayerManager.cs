using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Character;
using RanUnityClient.Core;
using RanUnityClient.Assets;
using RanUnityClient.UI;

namespace RanUnityClient.World
{
    public class RemotePlayerManager : MonoBehaviour
    {
        /// <summary>Times the per-frame dress budget cut a drain short.</summary>
        public static int DressBudgetStops { get; private set; }

        /// <summary>
        /// Avatar-spawn cost attribution, read and reset by the stat log.
        /// Q = dresses, then stage (avg ms, max), finish (avg ms, max),
        /// preload wait (avg ms) and preload timeouts.
        /// </summary>
        internal static int StatDressed;
        internal static int StatWaited;
        internal static int StatTimeouts;
        internal static double StatStageMs;
        internal static double StatStageMax;
        internal static double StatFinishMs;
        internal static double StatFinishMax;
        internal static double StatWaitMs;

        internal static string TakeDressStats()
        {
            int n = StatDressed;
            // Example: 4 dresses, 10 ms staging (max 5.2), 20 ms finishing (max 9.9), 2 waits
            // totalling 300 ms and 1 timeout read "Q4/2/5/5/9/150/1". Stage and finish averages
            // divide by dresses, the wait average by waits, and each guards against zero.
            string outS = "Q" + n + "/"
                + (n > 0 ? (int)(StatStageMs / n) : 0) + "/" + (int)StatStageMax
                + "/" + (n > 0 ? (int)(StatFinishMs / n) : 0) + "/" + (int)StatFinishMax
                + "/" + (StatWaited > 0 ? (int)(StatWaitMs / StatWaited) : 0)
                + "/" + StatTimeouts;
            // Reading resets every counter, so each report covers only the span since the last
            // one.
            StatDressed = 0;
            StatWaited = 0;
            StatTimeouts = 0;
            StatStageMs = 0;
            StatStageMax = 0;
            StatFinishMs = 0;
            StatFinishMax = 0;
            StatWaitMs = 0;
            return outS;
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; t must come from Stopwatch.GetTimestamp.
        /// </summary>
        private static double MsSince(long t)
            => (System.Diagnostics.Stopwatch.GetTimestamp() - t) * 1000.0
               / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>Spawns dressed per frame outside the loading screen.</summary>
        public const int SpawnsPerFrame = 3;

        /// <summary>Budget in milliseconds per frame; at least one dress always
        /// runs.</summary>
        public static float DressBudgetMs = 6.0f;
        /// <summary>Seconds a despawned character stays parked before it is
        /// destroyed.</summary>
        public static float ParkSeconds = 8.0f;
        /// <summary>Hard ceiling on parked characters; the oldest is evicted
        /// when a new one would exceed it.</summary>
        public static int ParkedCap = 60;

        public static int QueuedCount { get; private set; }
        public static int ParkedCount { get; private set; }

        private static readonly Queue<float> spawnStamps = new Queue<float>();
        /// <summary>Dressings over the last ~1 s. Slid on read so the rate
        /// decays with the last second instead of freezing until more spawns
        /// arrive.</summary>
        public static int SpawnsThisSecond
        {
            get
            {
                float now = Time.unscaledTime;
                // Stamps older than one second are dropped on read.
                while (spawnStamps.Count > 0 && now - spawnStamps.Peek() > 1f)
                    spawnStamps.Dequeue();
                return spawnStamps.Count;
            }
        }

        /// <summary>Re-appearances served from the park since launch.</summary>
        public static int ReusedTotal { get; private set; }

        private static void NoteSpawn()
        {
            spawnStamps.Enqueue(Time.unscaledTime);
            // Caps the queue when the rate is never read, so stamps cannot pile up without limit.
            if (spawnStamps.Count > 2048) spawnStamps.Dequeue();
        }

        // --- Static spawn API, safe during the world rebuild gap ----------

        // Spawns that arrive while no manager exists (after the old one is
        // destroyed and before the new one wakes) are held here and drained
        // once the new manager is up. Last command per character wins, so a
        // despawn arriving in the window cancels a parked spawn.

        private readonly struct PendingSpawn
        {
            public readonly int ChaNum, ClassIndex, School, Sex, Face, Hair,
                HairColor, UpperMid, LowerMid, FootMid, WeaponMid,
                UpperSid, LowerSid, FootSid, WeaponSid, HeadMid, HeadSid,
                HandMid, HandSid, LHandMid, LHandSid, BeltMid, BeltSid, Level;
            public readonly string Name;
            public readonly Vector3 Pos;
            public readonly float RotY;
            public readonly int Hp, MaxHp;
            public PendingSpawn(int chaNum, string name, int classIndex, int school,
                int sex, int face, int hair, int upperMid, int lowerMid, int footMid,
                int weaponMid, Vector3 pos, float rotY, int hp, int maxHp, int level,
                int hairColor, int upperSid, int lowerSid, int footSid, int weaponSid,
                int headMid, int headSid,
                int handMid, int handSid, int lhandMid, int lhandSid,
                int beltMid, int beltSid)
            {
                ChaNum = chaNum; Name = name; ClassIndex = classIndex; School = school;
                Sex = sex; Face = face; Hair = hair;
                UpperMid = upperMid; LowerMid = lowerMid; FootMid = footMid; WeaponMid = weaponMid;
                Pos = pos; RotY = rotY; Hp = hp; MaxHp = maxHp; Level = level;
                HairColor = hairColor;
                UpperSid = upperSid; LowerSid = lowerSid; FootSid = footSid; WeaponSid = weaponSid;
                HeadMid = headMid; HeadSid = headSid;
                HandMid = handMid; HandSid = handSid; LHandMid = lhandMid; LHandSid = lhandSid;
                BeltMid = beltMid; BeltSid = beltSid;
            }
        }
        /// <summary>
        /// Keyed by character number, so a later spawn for the same character replaces the earlier
        /// one.
        /// </summary>
        private static readonly Dictionary<int, PendingSpawn> Pending =
            new Dictionary<int, PendingSpawn>();

        public static void SpawnOrQueue(int chaNum, string name, int classIndex,
            int school, int sex, int face, int hair,
            int upperMid, int lowerMid, int footMid, int weaponMid,
            Vector3 pos, float rotY, int hp, int maxHp, int level,
            int hairColor = 0,
            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
            int headMid = 0, int headSid = -1,
            int handMid = 0, int handSid = -1, int lhandMid = 0, int lhandSid = -1,
            int beltMid = 0, int beltSid = -1)
        {
            if (Instance != null)
                Instance.SpawnPlayer(chaNum, name, classIndex, school, sex, face, hair,
                    upperMid, lowerMid, footMid, weaponMid, pos, rotY, hp, maxHp, level,
                    hairColor, upperSid, lowerSid, footSid, weaponSid, headMid, headSid,
                    handMid, handSid, lhandMid, lhandSid, beltMid, beltSid);
            else
                Pending[chaNum] = new PendingSpawn(chaNum, name, classIndex, school,
                    sex, face, hair, upperMid, lowerMid, footMid, weaponMid,
                    pos, rotY, hp, maxHp, level, hairColor,
                    upperSid, lowerSid, footSid, weaponSid, headMid, headSid,
                    handMid, handSid, lhandMid, lhandSid, beltMid, beltSid);
        }

        public static void DespawnOrCancel(int chaNum)
        {
            // Always cleared first, so a spawn held during the rebuild cannot come back after its
            // despawn.
            Pending.Remove(chaNum);
            if (Instance != null) Instance.DespawnPlayer(chaNum);
        }

        // --- Lifecycle ------------------------------------------------------

        private void Awake()
        {
            // Instance is set before the pending spawns drain, so any spawn arriving from here on
            // goes straight to this manager.
            Instance = this;
            RanPvpClient.HostileChanged += OnPvpStateChanged;
            RanPvpClient.PkModeChanged += OnPvpModeChanged;
            RanPvpClient.PvpDamaged += OnPvpDamaged;
            RanScreenView.ResetReport();
            RanBadWordClient.OnJoin();
            DrainPending();
            StartCoroutine(PkRefreshLoop());
        }

        private System.Collections.IEnumerator PkRefreshLoop()
        {
            // Real time, unaffected by time scale; the same wait object is reused every second.
            var wait = new WaitForSecondsRealtime(1f);
            for (;;)
            {
                yield return wait;
                // Once a second, repaint every remote character's PK state.
                foreach (RemotePlayer p in players.Values)
                    if (p != null) p.RefreshPkState();
            }
        }

        private void OnPvpStateChanged(int chaNum)
        {
            RemotePlayer p = GetPlayer(chaNum);
            if (p != null) p.RefreshPkState();
        }

        /// <summary>Stands a downed character back up, at full hp, after a
        /// delay.</summary>
        public void StandUpAfter(int chaNum, float seconds)
            => StartCoroutine(StandUpRoutine(chaNum, seconds));

        private System.Collections.IEnumerator StandUpRoutine(int chaNum,
            float seconds)
        {
            // Scaled time. The character is looked up again afterwards because it may have
            // despawned or been replaced meanwhile.
            yield return new WaitForSeconds(seconds);
            RemotePlayer p = GetPlayer(chaNum);
            if (p == null) yield break;
            p.SetDown(false);
            // Without a known max hp the vitals are left as they are.
            if (p.MaxHp > 0) p.SetRemoteVitals(p.MaxHp, p.MaxHp);
        }

        private void OnPvpModeChanged()
        {
            foreach (RemotePlayer p in players.Values)
                if (p != null) p.RefreshPkState();
        }

        /// <summary>The victim of a PvP hit repaints its PK state.</summary>
        private void OnPvpDamaged(int attacker, int victim, int damage, int hpNow,
            int maxHp, bool critical, int kind, int aniSel)
        {
            RemotePlayer v = GetPlayer(victim);
            if (v != null) v.RefreshPkState();
        }

        private void DrainPending()
        {
            if (Pending.Count == 0) return;
            // Copied and cleared before spawning, so the table is already empty when the held
            // spawns run.
            var spawns = new List<PendingSpawn>(Pending.Values);
            Pending.Clear();
            foreach (PendingSpawn s in spawns)
                SpawnPlayer(s.ChaNum, s.Name, s.ClassIndex, s.School, s.Sex, s.Face,
                    s.Hair, s.UpperMid, s.LowerMid, s.FootMid, s.WeaponMid,
                    s.Pos, s.RotY, s.Hp, s.MaxHp, s.Level, s.HairColor,
                    s.UpperSid, s.LowerSid, s.FootSid, s.WeaponSid, s.HeadMid, s.HeadSid,
                    s.HandMid, s.HandSid, s.LHandMid, s.LHandSid, s.BeltMid, s.BeltSid);
            Debug.Log($"[RemotePlayer] drained {spawns.Count} spawn(s) queued during the rebuild.");
        }

        private void OnDestroy()
        {
            RanPvpClient.HostileChanged -= OnPvpStateChanged;
            RanPvpClient.PkModeChanged -= OnPvpModeChanged;
            RanPvpClient.PvpDamaged -= OnPvpDamaged;
            // Cleared only if it still points here, so a newer manager that already woke keeps its
            // registration.
            if (Instance == this) Instance = null;
            ClearAll();
        }
        public static RemotePlayerManager Instance { get; private set; }

        public int PlayerCount => players.Count;

        /// <summary>Live remote characters by character number.</summary>
        public IEnumerable<KeyValuePair<int, RemotePlayer>> All => players;

        /// <summary>Tears every remote character out of the scene — live and
        /// parked — and forgets the spawn queue.</summary>
        public void ClearAll()
        {
            foreach (RemotePlayer p in players.Values)
                if (p != null && p.gameObject != null) Object.Destroy(p.gameObject);
            players.Clear();
            spawnQueue.Clear();
            stagedQueue.Clear();
            RanMapBundles.ForgetPreloads();
            QueuedCount = 0;
            FlushParked();
        }

        private void FlushParked()
        {
            foreach (RemotePlayer p in parked.Values)
                if (p != null && p.gameObject != null) Object.Destroy(p.gameObject);
            parked.Clear();
            ParkedCount = 0;
        }

        /// <summary>Re-applies the stall title on every remote character.</summary>
        public void RefreshStallTitles()
        {
            foreach (RemotePlayer p in players.Values)
                if (p != null) p.RefreshStallTitle();
        }

        public RemotePlayer GetPlayer(int chaNum)
        {
            players.TryGetValue(chaNum, out RemotePlayer p);
            return p;
        }

        /// <summary>Repaints the party tag on every remote character and on the
        /// local nameplate.</summary>
        public void RefreshPartyTags()
        {
            // In stats-only mode the local nameplate is left alone too.
            if (RanPartyClient.StatsOnly) return;
            foreach (RemotePlayer p in players.Values)
                if (p != null) p.RefreshPartyTag();
            PlayerNameplate.Local?.SetPartyTag(
                RanPartyClient.InParty, RanPartyClient.IsMaster);
        }

        /// <summary>Repaints the club tag on every remote character and
        /// re-applies the local rank title.</summary>
        public void RefreshClubTags()
        {
            foreach (RemotePlayer p in players.Values)
                if (p != null) p.RefreshClubTag();
            RanRankTitleClient.ApplyLocal();
        }

        /// <summary>A club mark changed: repaint every club tag, and the local
        /// nameplate's when it is the local player's club.</summary>
        private void OnMarkChanged(int clubId)
        {
            RefreshClubTags();
            if (clubId == RanClubClient.ClubId)
                PlayerNameplate.Local?.SetClubTag(RanClubClient.MyNick,
                    RanClubClient.ClubName, true, RanClubClient.ClubId);
        }

        private void OnEnable()
        {
            // Tag subscriptions follow enable and disable; the PvP ones follow Awake and
            // OnDestroy.
            RanPartyClient.Changed += RefreshPartyTags;
            RanClubClient.Changed += RefreshClubTags;
            RanClubClient.MarkChanged += OnMarkChanged;
            RanClubBattleClient.Changed += RefreshClubTags;
        }

        private void OnDisable()
        {
            RanPartyClient.Changed -= RefreshPartyTags;
            RanClubClient.Changed -= RefreshClubTags;
            RanClubClient.MarkChanged -= OnMarkChanged;
            RanClubBattleClient.Changed -= RefreshClubTags;
        }

        /// <summary>First remote character whose display name matches.</summary>
        public Transform FindByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (RemotePlayer p in players.Values)
            {
                if (p == null) continue;
                // Ordinal, case-sensitive match. With duplicate names, the one returned follows
                // dictionary order.
                if (string.Equals(p.DisplayName, name,
                        System.StringComparison.Ordinal))
                    return p.transform;
            }
            return null;
        }

        // --- Self-test spawns ------------------------------------------------

        /// <summary>Throwaway spawn for load tests, dressed at once.
        /// <paramref name="wornMid"/> and <paramref name="wornSid"/> are indexed
        /// by slot (0 head · 1 upper · 2 lower · 3 hand · 4 foot · 5 weapon ·
        /// 6 left hand · 14 belt); a shorter array or a 0 mid dresses that slot
        /// with nothing.</summary>
        internal void SpawnForSelfTest(int chaNum, int classIndex, int sex, int face,
            int hair, int[] wornMid, int[] wornSid, Vector3 pos)
        {
            // Missing slots fall back to mid 0 and sid -1.
            int Mid(int slot) { return wornMid != null && slot >= 0 && slot < wornMid.Length ? wornMid[slot] : 0; }
            int Sid(int slot) { return wornSid != null && slot >= 0 && slot < wornSid.Length ? wornSid[slot] : -1; }
            (selfTestSpawns ?? (selfTestSpawns = new HashSet<int>())).Add(chaNum);
            // Self-test spawns use school 0, rotation 0, hp and max hp 1, level 1 and hair colour
            // 0.
            SpawnPlayer(chaNum, "selftest" + chaNum, classIndex, 0, sex, face, hair,
                Mid(1), Mid(2), Mid(4), Mid(5), pos, 0f, 1, 1, 1, 0, Sid(1), Sid(2), Sid(4), Sid(5),
                Mid(0), Sid(0), Mid(3), Sid(3), Mid(6), Sid(6), Mid(14), Sid(14));
            DressQueuedNow(chaNum);
        }

        /// <summary>Destroys every <see cref="SpawnForSelfTest"/> spawn without
        /// parking it and forgets the ids.</summary>
        internal void DespawnAllForSelfTest()
        {
            if (selfTestSpawns == null) return;
            foreach (int id in selfTestSpawns)
                DespawnPlayer(id, false);
            selfTestSpawns.Clear();
        }

        private HashSet<int> selfTestSpawns;

        // --- Outfit tier -----------------------------------------------------

        /// <summary>Characters currently wearing the full outfit.</summary>
        internal int FullOutfitCount
        {
            get
            {
                int n = 0;
                foreach (RemotePlayer p in players.Values)
                    if (p != null && p.Tier == RemotePlayer.OutfitTier.Full) n++;
                return n;
            }
        }

        // How many of the nearest characters get the full outfit on arrival.
        private const int InstantFullRank = 8;

        /// <summary>
        /// Where distance ranking starts: the local player when there is one,
        /// else the main camera, else the manager itself.
        /// </summary>
        private Vector3 TierOrigin()
        {
            var local = PlayerMovement.LocalPlayer;
            // The Unity object test also treats a destroyed player or camera as missing.
            if (local) return local.transform.position;
            var cam = Camera.main;
            return cam ? cam.transform.position : transform.position;
        }

        /// <summary>
        /// Instant tier for an arriving character: Full when fewer than
        /// <see cref="InstantFullRank"/> characters stand nearer, Base otherwise
        /// or while dressing is paused.
        /// </summary>
        private RemotePlayer.OutfitTier SpawnTierFor(Vector3 pos)
        {
            // A dressing pause makes every arrival Base, whatever its distance.
            if (RanMemoryGovernor.DressPaused) return RemotePlayer.OutfitTier.Base;

            Vector3 origin = TierOrigin();
            float mineSq = (pos - origin).sqrMagnitude;
            int nearer = 0;
            foreach (RemotePlayer p in players.Values)
            {
                if (p == null) continue;
                // Stops counting once the rank is reached. Seven nearer characters give Full;
                // eight give Base. Queued, undressed characters are counted too.
                if ((p.transform.position - origin).sqrMagnitude < mineSq
                    && ++nearer >= InstantFullRank)
                    break;
            }
            return nearer < InstantFullRank
                ? RemotePlayer.OutfitTier.Full : RemotePlayer.OutfitTier.Base;
        }

        private float nextTierTickAt;

        // Ranking cadence and how many Base characters one tick may promote.
        private const float TierTickInterval  = 0.5f;
        private const int   TierRedressesPerTick = 3;

        // Slower, smaller cadence while dressing is paused.
        private const float TierTickIntervalPaused  = 3f;
        private const int   TierRedressesPerTickPaused = 1;

        /// <summary>Promotes the nearest Base characters to Full, a few per
        /// tick.</summary>
        internal void TickCrowdTier()
        {
            float now = Time.unscaledTime;
            if (now < nextTierTickAt) return;
            bool paused = RanMemoryGovernor.DressPaused;
            // The next tick is scheduled before the empty checks, so ticks stay spaced even when
            // there is nothing to do.
            nextTierTickAt = now + (paused ? TierTickIntervalPaused
                                           : TierTickInterval);
            if (players.Count == 0) return;

            // Skips ranking and sorting when no one is left to promote.
            bool anyBase = false;
            foreach (RemotePlayer p in players.Values)
                if (p != null && p.Tier == RemotePlayer.OutfitTier.Base) { anyBase = true; break; }
            if (!anyBase) return;

            Vector3 origin = TierOrigin();

            if (tierOrder == null) tierOrder = new List<TierEntry>();
            // The comparison is cached in a static so ticks do not allocate a new delegate.
            if (nearerFirst == null) nearerFirst = (a, b) => a.SqrDist.CompareTo(b.SqrDist);

            tierOrder.Clear();
            foreach (RemotePlayer p in players.Values)
                if (p != null) tierOrder.Add(new TierEntry(
                    (p.transform.position - origin).sqrMagnitude, p));
            tierOrder.Sort(nearerFirst);

            // The budget counts promotions only; Full characters are passed over for free. While
            // paused, at most one promotion every three seconds.
            int budget = paused ? TierRedressesPerTickPaused : TierRedressesPerTick;
            for (int i = 0; i < tierOrder.Count && budget > 0; i++)
            {
                RemotePlayer p = tierOrder[i].Player;
                if (p == null || p.Tier != RemotePlayer.OutfitTier.Base) continue;
                budget--;
                p.SetTier(RemotePlayer.OutfitTier.Full);
            }

            // Cleared after use so the list holds no references to characters between ticks.
            tierOrder.Clear();
        }

        private readonly struct TierEntry
        {
            public readonly float SqrDist;
            public readonly RemotePlayer Player;
            public TierEntry(float sqrDist, RemotePlayer player)
            { SqrDist = sqrDist; Player = player; }
        }

        private List<TierEntry> tierOrder;
        private static System.Comparison<TierEntry> nearerFirst;
        #region Outfit option — live switch over every remote avatar

        /// <summary>
        /// The outfit option changed: parked characters are dropped and every
        /// live one is redressed.
        /// </summary>
        public static void RefreshOutfitOption()
        {
            RemotePlayerManager mgr = Instance;
            if (mgr == null) return;
            // Parked characters are dropped because their dress follows the old option.
            mgr.FlushParked();
            foreach (RemotePlayer p in mgr.players.Values)
                if (p != null) p.RedressCurrent();
        }
        #endregion


        private readonly Dictionary<int, RemotePlayer> players =
            new Dictionary<int, RemotePlayer>();

        /// <summary>Spawns waiting to be dressed, spread across frames in
        /// <see cref="DrainSpawnQueue"/>.</summary>
        private readonly List<RemotePlayer> spawnQueue = new List<RemotePlayer>();

        /// <summary>Players whose model has been staged and who wait for the
        /// full dress. SplitDress=false never uses it.</summary>
        private readonly List<RemotePlayer> stagedQueue = new List<RemotePlayer>();

        /// <summary>Despawned characters kept for quick reuse.</summary>
        private readonly Dictionary<int, RemotePlayer> parked =
            new Dictionary<int, RemotePlayer>();
        private readonly List<int> parkedScratch = new List<int>();

        /// <summary>Per-frame dress budget and spawn count while the loading
        /// screen is up.</summary>
        public static float LoadingDressBudgetMs = 25f;
        public static int LoadingSpawnsPerFrame = 12;

        private float nextParkSweepAt;
        private bool preloadIndexWarmed;
        #region Body preload --------------------------------------

        /// <summary>Ask for an avatar's bodies before dressing it and hold it
        /// until they are resident or the hold expires.</summary>
        public static bool PreloadBeforeDress = true;

        /// <summary>Ceiling in seconds on a preload hold.</summary>
        public static float PreloadWaitMax = 0.5f;

        /// <summary>Preloads started per frame.</summary>
        public static int PreloadsPerFrame = 6;

        /// <summary>Stage the model first and finish the dress on a later pass.
        /// Off = one full Dress().</summary>
        public static bool SplitDress = true;

        #endregion

        private void Update()
        {
            RanScreenView.Tick();
            RanWarLite.Tick();
            if (!preloadIndexWarmed)
            {
                // Set before the try, so a failing warm-up is never retried; the failure turns
                // preloading off instead.
                preloadIndexWarmed = true;
                try { RanMapBundles.WarmPreloadIndex(); }
                catch (System.Exception e)
                {
                    RanMapBundles.PreloadEnabled = false;
                    Debug.LogException(e);
                }
            }
            DrainSpawnQueue();
            SweepParked();
            RanMapBundles.SweepPreloadHolds();
        }

        /// <summary>Dresses staged players first, then queued spawns closest
        /// first, within the per-frame time and count budgets.</summary>
        private void DrainSpawnQueue()
        {
            // With both queues empty the counters are zeroed here, since the code below is
            // skipped.
            if (spawnQueue.Count == 0 && stagedQueue.Count == 0)
            {
                RanScreenView.OffscreenShells = 0;
                QueuedCount = 0;
                return;
            }
            bool hidden = RanLoadingScreen.IsShowing;
            Vector3 origin = TierOrigin();
            float budgetMs = hidden ? LoadingDressBudgetMs : DressBudgetMs;
            // Outside the loading screen at most three queued spawns are picked per frame. The
            // loading screen raises both the count and the time budget.
            int spawnBudget = hidden ? LoadingSpawnsPerFrame : 3;
            long frameStart = System.Diagnostics.Stopwatch.GetTimestamp();
            bool budgetHit = false;
            int dressedThisFrame = 0;

            // Staged players finish before any new spawn is picked, with no count limit here, only
            // the time budget.
            while (stagedQueue.Count > 0)
            {
                // The first dress of the frame is never cut, so at least one always runs even on a
                // slow frame. A budget of zero or less turns the time limit off.
                if (dressedThisFrame > 0 && budgetMs > 0f
                    && MsSince(frameStart) >= budgetMs)
                {
                    budgetHit = true;
                    DressBudgetStops++;
                    break;
                }
                RemotePlayer sp = stagedQueue[0];
                stagedQueue.RemoveAt(0);
                // Entries destroyed or already dressed since staging are dropped without counting
                // toward the frame's dresses.
                if (sp == null || sp.gameObject == null || sp.Dressed) continue;
                dressedThisFrame++;
                DressNow(sp);
            }

            // Body preload: start each candidate's preload, dress only once
            // its bodies are ready (or the hold expires), and resume here next
            // frame. Closest queued spawn first.
            bool usePreload = PreloadBeforeDress && !hidden
                              && RanMapBundles.CanPreload;
            int preloadsLeft = PreloadsPerFrame;
            // Spawns skipped because the screen view would not dress them, and
            // whether the last pass over the queue completed.
            int shellSkipped = 0;
            bool drainedClear = false;
            float now = Time.unscaledTime;
            while (!budgetHit && spawnBudget > 0 && spawnQueue.Count > 0)
            {
                if (dressedThisFrame > 0 && budgetMs > 0f
                    && MsSince(frameStart) >= budgetMs)
                {
                    DressBudgetStops++;
                    budgetHit = true;
                    break;
                }
                int best = -1;
                float bestD = float.MaxValue;
                // Both values restart on every selection pass, so after the loop they describe the
                // last pass only.
                shellSkipped = 0;
                drainedClear = true;
                // Walk backwards so removing a null entry at i never shifts an entry not yet
                // visited. Any best found so far sits above i, so it moves down one slot with the
                // removal.
                for (int i = spawnQueue.Count - 1; i >= 0; i--)
                {
                    var cand = spawnQueue[i];
                    if (cand == null)
                    {
                        spawnQueue.RemoveAt(i);
                        if (best > i) best--;
                        continue;
                    }
                    if (!RanScreenView.ShouldDress(
                            cand.transform.position))
                    {
                        shellSkipped++;
                        continue;
                    }
                    if (usePreload)
                    {
                        if (!cand.PreloadTried)
                        {
                            // Once this frame's preload starts are spent, an untried candidate is
                            // skipped rather than dressed without a preload.
                            if (preloadsLeft <= 0) continue;
                            preloadsLeft--;
                            // One failure must not take the queue down with it.
                            try { cand.StartPreload(); }
                            catch (System.Exception e)
                            {
                                // The first failure turns preloading off globally and for the rest
                                // of this pass, so later candidates dress without a hold.
                                RanMapBundles.PreloadEnabled = false;
                                usePreload = false;
                                Debug.LogException(e);
                            }
                        }
                        // Held until its bodies are ready or the hold expires. With PreloadAt 10.0
                        // and PreloadWaitMax 0.5, it waits at 10.3 and becomes eligible at 10.5
                        // whether ready or not.
                        if (now - cand.PreloadAt < PreloadWaitMax
                            && !cand.PreloadReady)
                            continue;
                    }
                    float d = (cand.transform.position - origin).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = i; }
                }
                // Nothing eligible: every remaining entry is offscreen or still held, so the rest
                // waits for a later frame.
                if (best < 0) break;
                RemotePlayer p = spawnQueue[best];
                // Swap-remove: queue order carries no meaning because every pass picks by distance
                // again.
                int last = spawnQueue.Count - 1;
                spawnQueue[best] = spawnQueue[last];
                spawnQueue.RemoveAt(last);
                spawnBudget--;
                dressedThisFrame++;
                // Only dresses that went through a preload add to the wait figures. A dress that
                // was not ready when picked counts as a timeout.
                if (p.PreloadTried)
                {
                    StatWaited++;
                    StatWaitMs += (now - p.PreloadAt) * 1000.0;
                    if (!p.PreloadReady) StatTimeouts++;
                }
                // Placement split: stage the model now and finish the dress
                // from the staged queue.
                if (SplitDress && !hidden) StageNow(p);
                else DressNow(p);
            }

            // The shell count is only replaced when the loop stopped because nothing was eligible,
            // with count and time budget left. A pass cut short by a budget keeps the previous
            // figure.
            QueuedCount = spawnQueue.Count + stagedQueue.Count;
            if (spawnQueue.Count == 0)
            {
                RanScreenView.OffscreenShells = 0;
            }
            else if (drainedClear && spawnBudget > 0 && !budgetHit)
            {
                RanScreenView.OffscreenShells = shellSkipped;
            }
        }

        /// <summary>Staging phase only: the model is staged and the player
        /// waits in the staged queue for its full dress.</summary>
        private void StageNow(RemotePlayer p)
        {
            long t = System.Diagnostics.Stopwatch.GetTimestamp();
            long n = RanHitchProbe.Begin();
            // A failed stage is logged and swallowed; the player still joins the staged queue so
            // its full dress is tried later.
            try { p.StageModel(); }
            catch (System.Exception e) { Debug.LogException(e); }
            finally
            {
                RanHitchProbe.End(1, n);
                double ms = MsSince(t);
                StatStageMs += ms;
                if (ms > StatStageMax) StatStageMax = ms;
            }
            stagedQueue.Add(p);
        }

        /// <summary>Instant dress for one character, jumping any queue.</summary>
        private void DressQueuedNow(int chaNum)
        {
            if (!players.TryGetValue(chaNum, out var p) || p == null || p.Dressed)
                return;
            // A non-short-circuit or, so the character is taken out of both queues.
            bool queued = spawnQueue.Remove(p) | stagedQueue.Remove(p);
            if (queued) QueuedCount = spawnQueue.Count + stagedQueue.Count;
            // Runs outside the per-frame budgets.
            DressNow(p);
        }

        /// <summary>Actual dress + its fallout for one character.</summary>
        private void DressNow(RemotePlayer p)
        {
            if (p == null || p.gameObject == null) return;
            long n = RanHitchProbe.Begin();
            try
            {
                p.Dress();
                // Counted toward the spawn rate only when Dress returns normally.
                NoteSpawn();
            }
            finally
            {
                // Tags, nameplate and spawn notice run even when Dress throws; the exception still
                // propagates afterwards.
                FinishSpawn(p);
                RanHitchProbe.End(1, n);
                double ms = MsSince(n);
                StatDressed++;
                StatFinishMs += ms;
                if (ms > StatFinishMax) StatFinishMax = ms;
            }
        }

        private void FinishSpawn(RemotePlayer p)
        {
            // Repaint every tag once, then let the nameplate rebuild and
            // announce the spawn.
            PlayerNameplate np = p.Nameplate;
            // The nested finally blocks make sure the nameplate resumes and the spawn is announced
            // even if a tag refresh or the resume throws.
            try
            {
                p.RefreshPartyTag();
                p.RefreshClubTag();
                p.RefreshStallTitle();
                p.RefreshTitle();
                p.RefreshRankTitle();
                p.RefreshPkState();
            }
            finally
            {
                try
                {
                    if (np != null) np.ResumeRebuild();
                }
                finally
                {
                    RanTransformClient.OnPlayerSpawned(p.ChaNum);
                }
            }
        }

        /// <summary>Destroys parked characters whose time is up, every half
        /// second; all of them while dressing is paused.</summary>
        private void SweepParked()
        {
            if (parked.Count == 0) return;
            // Under a dressing pause every parked character is destroyed at once, ignoring the
            // half-second cadence.
            if (RanMemoryGovernor.DressPaused)
            {
                FlushParked();
                return;
            }
            float now = Time.unscaledTime;
            if (now < nextParkSweepAt) return;
            nextParkSweepAt = now + 0.5f;
            // Ids are collected first because the dictionary cannot be changed while it is
            // enumerated.
            parkedScratch.Clear();
            foreach (KeyValuePair<int, RemotePlayer> kv in parked)
                if (kv.Value == null || kv.Value.gameObject == null
                    || now - kv.Value.ParkedAt >= ParkSeconds)
                    parkedScratch.Add(kv.Key);
            foreach (int id in parkedScratch)
            {
                if (parked.TryGetValue(id, out RemotePlayer p)
                    && p != null && p.gameObject != null)
                    Object.Destroy(p.gameObject);
                parked.Remove(id);
            }
            parkedScratch.Clear();
            ParkedCount = parked.Count;
        }

        /// <summary>Adds or updates a remote character. A live one with the same
        /// look only moves; a parked one with the same look is revived; anything
        /// else is built fresh and queued for dressing.</summary>
        public void SpawnPlayer(int chaNum, string name, int classIndex,
            int school, int sex, int face, int hair,
            int upperMid, int lowerMid, int footMid, int weaponMid,
            Vector3 pos, float rotY, int hp, int maxHp, int level,
            int hairColor = 0,
            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
            int headMid = 0, int headSid = -1,
            int handMid = 0, int handSid = -1, int lhandMid = 0, int lhandSid = -1,
            int beltMid = 0, int beltSid = -1)
        {
            // A live character with the same look keeps its model. Only position, rotation and hp
            // are taken; the gear arguments are not passed on this path.
            if (players.TryGetValue(chaNum, out RemotePlayer live))
            {
                if (live.SameLook(name, classIndex, sex, face, hair, hairColor))
                {
                    live.UpdateState(pos, rotY, hp, maxHp);
                    return;
                }
                // A changed look rebuilds from scratch; the old model is destroyed, not parked.
                DespawnPlayer(chaNum, false);
            }

            if (parked.TryGetValue(chaNum, out RemotePlayer held))
            {
                // The parked entry always leaves the park here. A different look destroys it and
                // falls through to a fresh build.
                parked.Remove(chaNum);
                ParkedCount = parked.Count;
                if (held != null && held.gameObject != null)
                {
                    if (held.SameLook(name, classIndex, sex, face, hair, hairColor))
                    {
                        // Registered before Revive, so the entry stays live and FinishSpawn still
                        // runs if Revive throws. A revived character skips the dress queues.
                        players[chaNum] = held;
                        try
                        {
                            held.Revive(chaNum, name, classIndex, school, sex, face, hair,
                                upperMid, lowerMid, footMid, weaponMid, pos, rotY, hp, maxHp,
                                level, hairColor, upperSid, lowerSid, footSid, weaponSid,
                                headMid, headSid, handMid, handSid, lhandMid, lhandSid,
                                beltMid, beltSid);
                            ReusedTotal++;
                        }
                        finally
                        {
                            FinishSpawn(held);
                        }
                        return;
                    }
                    Object.Destroy(held.gameObject);
                }
            }

            var go = new GameObject($"RemotePlayer_{chaNum}_{name}");
            go.transform.SetParent(transform, false);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, rotY, 0f);
            RemotePlayer p = go.AddComponent<RemotePlayer>();
            // In lite mode the outfit tier is fixed at arrival by distance rank. Base arrivals are
            // counted as downgrades.
            if (RanPage.IsLite)
            {
                RemotePlayer.OutfitTier tier = SpawnTierFor(pos);
                if (tier == RemotePlayer.OutfitTier.Base)
                    RanRuntimeCounters.Inc(RanCounter.OutfitDowngrade, null);
                p.PresetTier(tier);
            }
            p.Prepare(chaNum, name, classIndex, school, sex, face, hair,
                upperMid, lowerMid, footMid, weaponMid, pos, rotY, hp, maxHp, level,
                hairColor, upperSid, lowerSid, footSid, weaponSid, headMid, headSid,
                handMid, handSid, lhandMid, lhandSid, beltMid, beltSid);
            players[chaNum] = p;
            spawnQueue.Add(p);
            QueuedCount = spawnQueue.Count;
        }

        public void DespawnPlayer(int chaNum)
        {
            DespawnPlayer(chaNum, true);
        }

        /// <summary>Removes a remote character. An undressed one is dropped from
        /// the queues and destroyed; a dressed one is parked when
        /// <paramref name="park"/> allows it, else destroyed.</summary>
        internal void DespawnPlayer(int chaNum, bool park)
        {
            if (!players.TryGetValue(chaNum, out RemotePlayer p)) return;
            // Removed from the table before the null check, so stale entries for destroyed objects
            // are cleared too.
            players.Remove(chaNum);
            if (p == null || p.gameObject == null) return;

            // An undressed character has nothing worth keeping, so it is destroyed whatever park
            // says.
            if (!p.Dressed)
            {
                // A non-short-circuit or, so both queues are purged.
                if (spawnQueue.Remove(p) | stagedQueue.Remove(p))
                    QueuedCount = spawnQueue.Count + stagedQueue.Count;
                Object.Destroy(p.gameObject);
                return;
            }

            // No parking in lite mode, while dressing is paused, or when ParkSeconds is zero or
            // less.
            if (!park || ParkSeconds <= 0f || RanPage.IsLite
                || RanMemoryGovernor.DressPaused)
            {
                Object.Destroy(p.gameObject);
                return;
            }

            // An older parked object under the same number is destroyed before being overwritten,
            // so it is not left orphaned in the scene.
            if (parked.TryGetValue(chaNum, out RemotePlayer old)
                && old != null && old.gameObject != null)
                Object.Destroy(old.gameObject);
            // Evicting before the insert keeps the park at ParkedCap: with a cap of 60 and 60
            // parked, the oldest goes and the new one makes 60 again.
            if (parked.Count >= ParkedCap) EvictOldestParked();
            p.Park();
            parked[chaNum] = p;
            ParkedCount = parked.Count;
        }

        private void EvictOldestParked()
        {
            int oldestId = 0;
            float oldestAt = float.MaxValue;
            bool found = false;
            foreach (KeyValuePair<int, RemotePlayer> kv in parked)
            {
                // Null entries rank as oldest, so they are evicted first.
                float at = kv.Value != null ? kv.Value.ParkedAt : float.MinValue;
                if (!found || at < oldestAt)
                {
                    found = true;
                    oldestAt = at;
                    oldestId = kv.Key;
                }
            }
            if (!found) return;
            if (parked.TryGetValue(oldestId, out RemotePlayer p)
                && p != null && p.gameObject != null)
                Object.Destroy(p.gameObject);
            parked.Remove(oldestId);
        }
    }
}
