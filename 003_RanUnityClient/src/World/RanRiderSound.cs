/*
 * Plays vehicle engine sounds for an animated rider from a text table keyed by sex, rig and mode
 * ("stay", "walk", "run" or "booster"). Each frame UpdateFrame picks a mode from the Animator's
 * Speed, or boost state for the player. It then decides whether the rider is audible: the SFX
 * volume must be above zero and no loading quiet period active. Remote riders must also be moving,
 * admitted by RanFxLevel, and among the two nearest found by the shared, once-per-frame RankOthers
 * pass. A mode change restarts the looping sources. Non-looping entries fire when a cycle timer
 * passes their trigger point. The static load flags set by NoteLoadBegin and NoteLoadDone silence
 * every instance.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using RanUnityClient.Assets;

namespace RanUnityClient.World
{
    public sealed class RanRiderSound : MonoBehaviour
    {
        /// <summary>
        /// One table row: a clip either loops for the whole mode or fires once per cycle of Length
        /// seconds at Fraction * Length.
        /// </summary>
        struct Entry
        {
            public string Wav;
            public bool Loop;
            public float Fraction;
            public float Length;
        }

        const int MaxOtherEngines = 2;
        const float OtherHearRange = 1500f;
        const float OwnMoveVolume = 0.5f;
        const float OwnStayVolume = 0.25f;
        const float OtherLoopVolume = 0.3f;
        const float OwnShotVolume = 0.7f;
        const float OtherShotVolume = 0.35f;
        const float OtherMinDistance = 150f;
        const float OtherMaxDistance = 1500f;
        const float QuietAfterLoad = 5f;
        const float LoadingMaxSeconds = 120f;

        /// <summary>
        /// Keyed "sex|rig|mode" and loaded once by the first Start; it stays an empty dictionary if
        /// the resource is missing.
        /// </summary>
        static Dictionary<string, List<Entry>> table;
        static Transform localPlayer;
        static float nextPlayerLookup;
        static bool loadingNow;
        static float loadingSince;
        static float quietUntil;
        static readonly int SpeedParam = Animator.StringToHash("Speed");
        /// <summary>
        /// Enabled instances; RankOthers scans this list to pick remote riders.
        /// </summary>
        static readonly List<RanRiderSound> live = new List<RanRiderSound>();
        /// <summary>
        /// Shared ranking of the two closest moving remote riders, rebuilt at most once per frame.
        /// </summary>
        static readonly RanRiderSound[] nearest = new RanRiderSound[MaxOtherEngines];
        static readonly float[] nearestDist = new float[MaxOtherEngines];
        static int rankedFrame = -1;

        public string Sex = "m";
        public string Rig = "";

        Animator animator;
        float cycleTimer;
        List<Entry> current;
        bool own;
        bool moving;
        float loopVolume;
        int frameFaults;
        string mode = "";
        readonly List<AudioSource> loopSources = new List<AudioSource>();

        public static void NoteLoadBegin() { loadingNow = true; loadingSince = Time.unscaledTime; }
        public static void NoteLoadDone() { loadingNow = false; quietUntil = Time.unscaledTime + QuietAfterLoad; }
        /// <summary>
        /// True while a load is flagged or the loading screen shows, and for QuietAfterLoad seconds
        /// afterwards, because each such call pushes quietUntil forward.
        /// </summary>
        public static bool QuietForLoad
        {
            get
            {
                var now = Time.unscaledTime;
                // A load flag older than LoadingMaxSeconds is dropped; for example, a begin at 10
                // s with no done call is cleared after 130 s.
                if (loadingNow && now - loadingSince > LoadingMaxSeconds) loadingNow = false;
                if (loadingNow || RanLoadingScreen.IsShowing) { quietUntil = now + QuietAfterLoad; return true; }
                return now < quietUntil;
            }
        }

        static void LoadTable()
        {
            if (table != null) return;
            table = new Dictionary<string, List<Entry>>();
            var asset = Resources.Load<TextAsset>("Data/rider-clip-sounds");
            if (asset == null) return;
            foreach (var line in asset.text.Split('\n'))
            {
                var p = line.Trim().Split('|');
                // Rows need seven pipe-separated fields: sex, rig, mode, wav, loop flag, fraction
                // and length. Shorter rows and the three listed wav names are skipped.
                if (p.Length < 7 || p[3] == "01000939.wav" || p[3] == "01000941.wav" || p[3] == "01000940.wav") continue;
                string key = p[0] + "|" + p[1] + "|" + p[2];
                if (!table.TryGetValue(key, out var list)) table[key] = list = new List<Entry>();
                list.Add(new Entry
                {
                    Wav = p[3], Loop = p[4] == "1",
                    Fraction = float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f,
                    Length = float.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var l) && l > 0.05f ? l : 1f,
                });
            }
        }

        void Start()
        {
            LoadTable();
            animator = GetComponentInParent<Animator>();
        }

        void OnEnable() { if (!live.Contains(this)) live.Add(this); }
        void OnDisable() { live.Remove(this); StopLoops(); mode = ""; }
        void OnDestroy() { live.Remove(this); StopLoops(); }
        void Update()
        {
            // A clean frame resets the fault count; when RanFrameFault.Note returns true, the
            // component disables itself.
            try { UpdateFrame(); frameFaults = 0; }
            catch (System.Exception e) { if (RanFrameFault.Note("RanRiderSound.Update", e, ref frameFaults, true)) enabled = false; }
        }
        void UpdateFrame()
        {
            if (table == null || string.IsNullOrEmpty(Rig)) return;
            // Ownership is re-evaluated every frame from the root's tag.
            own = transform.root.CompareTag("Player");
            string want = PickMode();
            // Other instances read moving during ranking; instances not yet updated this frame
            // still show last frame's value.
            moving = want != "stay";
            float vol = RanAudioManager.HasInstance ? RanAudioManager.Instance.GetEffectiveSfxVolume() : 0f;
            bool audible = vol > 0.001f && !QuietForLoad;
            if (audible && !own)
            {
                RankOthers();
                audible = moving && RanFxLevel.AdmitChar(RanFxLevel.Owner.Remote) && IsNearest(this);
            }
            // An empty mode means silent; moving between silent and audible goes through the same
            // restart path as a mode change.
            string targetMode = audible ? want : "";
            if (targetMode != mode)
            {
                mode = targetMode;
                cycleTimer = 0f;
                StopLoops();
                current = null;
                if (mode.Length > 0)
                {
                    loopVolume = !own ? OtherLoopVolume : mode == "stay" ? OwnStayVolume : OwnMoveVolume;
                    // With no row for this key, current stays null and the frame ends at the next
                    // check.
                    table.TryGetValue(Sex + "|" + Rig + "|" + mode, out current);
                    if (current != null)
                        foreach (var e in current)
                            if (e.Loop) StartLoop(e);
                }
            }
            if (current == null) return;
            for (int i = 0; i < loopSources.Count; i++)
                if (loopSources[i] != null) loopSources[i].volume = loopVolume * vol;

            float prev = cycleTimer;
            cycleTimer += Time.deltaTime;
            foreach (var e in current)
            {
                if (e.Loop) continue;
                float trigger = e.Fraction * e.Length, len = e.Length;
                float a = prev % len, b = cycleTimer % len;
                // Detects whether the trigger was passed between frames, including wrap-around.
                // With len 2 and trigger 0.5, going from 0.4 to 0.6 fires. With trigger 0, going
                // from 1.95 to 2.05 wraps to a = 1.95 and b = 0.05, and 0 < 0.05 fires. On the
                // first frame of a mode, prev is 0, so a trigger at 0 fires at once.
                bool crossed = a <= b ? (a <= trigger && trigger < b) : (trigger >= a || trigger < b);
                if (crossed) PlayOnce(e);
            }
        }

        static void RankOthers()
        {
            if (rankedFrame == Time.frameCount) return;
            rankedFrame = Time.frameCount;
            // Slots are emptied each pass; if there is no anchor below, they stay empty and every
            // remote rider is silent that frame.
            for (int i = 0; i < MaxOtherEngines; i++) { nearest[i] = null; nearestDist[i] = float.MaxValue; }
            // While no player exists, the tag search runs at most once per second.
            if (localPlayer == null && Time.unscaledTime >= nextPlayerLookup)
            {
                nextPlayerLookup = Time.unscaledTime + 1f;
                var p = GameObject.FindWithTag("Player");
                localPlayer = p != null ? p.transform : null;
            }
            Vector3 anchor;
            if (localPlayer != null) anchor = localPlayer.position;
            else
            {
                var cam = Camera.main;
                if (cam == null) return;
                anchor = cam.transform.position;
            }
            // Squared distances avoid a square root; a range of 1500 compares against 2,250,000.
            float hear = OtherHearRange * OtherHearRange;
            for (int i = 0; i < live.Count; i++)
            {
                var r = live[i];
                if (r == null || r.own || !r.moving) continue;
                float d = (r.transform.position - anchor).sqrMagnitude;
                if (d > hear) continue;
                // Inserts into a two-slot sorted list. For example, [100, 400] with a new 200
                // becomes [100, 200], and 400 drops out.
                for (int k = 0; k < MaxOtherEngines; k++)
                {
                    if (d >= nearestDist[k]) continue;
                    for (int m = MaxOtherEngines - 1; m > k; m--) { nearest[m] = nearest[m - 1]; nearestDist[m] = nearestDist[m - 1]; }
                    nearest[k] = r; nearestDist[k] = d;
                    break;
                }
            }
        }
        static bool IsNearest(RanRiderSound r)
        {
            for (int i = 0; i < MaxOtherEngines; i++) if (nearest[i] == r) return true;
            return false;
        }

        /// <summary>
        /// With a RanRiderSound on the wearer, a shot plays only while that instance is audible
        /// (mode not empty) and uses its ownership. Without one, only the local player's shots
        /// play, and only outside the load quiet period.
        /// </summary>
        public static void PlayVehicleShot(UnityEngine.Animator wearer, string wav, Vector3 at)
        {
            if (!RanAudioManager.HasInstance || string.IsNullOrEmpty(wav)) return;
            var m = wearer != null ? wearer.GetComponent<RanRiderSound>() : null;
            bool own;
            if (m != null)
            {
                if (m.mode.Length == 0) return;
                own = m.own;
            }
            else
            {
                own = wearer != null && wearer.transform.root.CompareTag("Player");
                if (!own || QuietForLoad) return;
            }
            if (own) RanAudioManager.Instance.PlaySFXAt(wav, at, OwnShotVolume, 200f, 2000f);
            else RanAudioManager.Instance.PlaySFXAt(wav, at, OtherShotVolume, OtherMinDistance, OtherMaxDistance);
        }

        string PickMode()
        {
            // Boost state is read from RanVehicleClient and counts only for a rider with a rig
            // under the Player-tagged root.
            if (!string.IsNullOrEmpty(Rig) && RanVehicleClient.BoostState == RanVehicleClient.BoostUsing
                && transform.root.CompareTag("Player")) return "booster";
            float s = animator != null ? animator.GetFloat(SpeedParam) : 0f;
            // Speed 0.8 gives "run", 0.3 gives "walk", and 0.1 gives "stay".
            return s >= 0.75f ? "run" : s >= 0.15f ? "walk" : "stay";
        }

        void StartLoop(Entry e)
        {
            var clip = RanAudioManager.Instance != null ? RanAudioManager.Instance.LoadSfxClip(e.Wav) : null;
            if (clip == null) return;
            // Each loop gets its own AudioSource component on this object, tracked in loopSources
            // so StopLoops can remove it.
            var src = gameObject.AddComponent<AudioSource>();
            src.clip = clip; src.loop = true; src.playOnAwake = false; src.spatialBlend = 1f;
            // The own rider uses linear rolloff from 200 to 2000; others use logarithmic rolloff
            // from 150 to 1500.
            if (own) { src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 200f; src.maxDistance = 2000f; }
            else { src.rolloffMode = AudioRolloffMode.Logarithmic; src.minDistance = OtherMinDistance; src.maxDistance = OtherMaxDistance; }
            src.volume = loopVolume * RanAudioManager.Instance.GetEffectiveSfxVolume();
            src.Play();
            loopSources.Add(src);
        }

        void PlayOnce(Entry e)
        {
            if (!RanAudioManager.HasInstance) return;
            if (own) RanAudioManager.Instance.PlaySFXAt(e.Wav, transform.position, OwnShotVolume, 200f, 2000f);
            else RanAudioManager.Instance.PlaySFXAt(e.Wav, transform.position, OtherShotVolume, OtherMinDistance, OtherMaxDistance);
        }
        void StopLoops()
        {
            // Sources are stopped and destroyed before the list is cleared, so a restart never
            // stacks old loops.
            foreach (var s in loopSources) if (s != null) { s.Stop(); Destroy(s); }
            loopSources.Clear();
        }
    }
}
