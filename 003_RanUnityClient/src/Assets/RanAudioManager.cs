/*
 * Plays music, ambience, UI sounds and sound effects from one persistent singleton, loading clips
 * through RanMapBundles and caching them. Music cross-fades between two looping 2D sources that
 * swap roles when a fade completes. Ambience and UI each have one source, and effects draw from a
 * pool of 24 child sources picked by occupancy arrays rather than by querying the sources. Loaded
 * clips sit in an LRU cache capped at 192 keys, and the name and id lookup tables are tied to
 * cache keys through alias records so that eviction also clears them. Volume and mute settings
 * round-trip through PlayerPrefs.
 */
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.World;

namespace RanUnityClient.Assets
{
    public class RanAudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake or by the Instance getter; a second component that wakes while one exists
        /// destroys its own GameObject.
        /// </summary>
        private static RanAudioManager instance;
        /// <summary>Non-lazy read of the singleton. The <see cref="Instance"/> property
        /// auto-spawns one on first touch; this one does not.</summary>
        public static bool HasInstance => instance != null;

        /// <summary>
        /// Creates a new GameObject and adds the component on first access; AddComponent runs Awake
        /// at once, so the returned instance already has its settings and sources.
        /// </summary>
        public static RanAudioManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject go = new GameObject("[RanAudioManager]");
                    instance = go.AddComponent<RanAudioManager>();
                    DontDestroyOnLoad(go);
                }
                return instance;
            }
        }

        /// <summary>
        /// Each channel's effective level is its own volume times masterVolume, or zero when muted;
        /// masterVolume is neither read nor written by LoadSettings and SaveSettings.
        /// </summary>
        [Header("Volume Settings")]
        [Range(0f, 1f)] public float masterVolume = 1.0f;
        [Range(0f, 1f)] public float bgmVolume = 0.7f;
        [Range(0f, 1f)] public float sfxVolume = 0.9f;
        [Range(0f, 1f)] public float ambienceVolume = 0.5f;

        /// <summary>
        /// BGM and ambience mutes zero the effective volume, while sfxMuted makes every UI and SFX
        /// play call return before loading anything.
        /// </summary>
        public bool bgmMuted = false;
        public bool sfxMuted = false;
        public bool ambienceMuted = false;

        // --- Audio Sources ---
        private AudioSource bgmSourceA;
        private AudioSource bgmSourceB;
        /// <summary>
        /// True while bgmSourceA is the current music source; only a completed cross-fade flips it,
        /// so a fade stopped midway leaves the roles unchanged.
        /// </summary>
        private bool isPlayingSourceA = true;
        /// <summary>
        /// The single fade routine driving the BGM sources; it is stopped before another starts so
        /// two routines never write the same volumes.
        /// </summary>
        private Coroutine bgmFadeCoroutine;

        private AudioSource ambienceSource;
        private AudioSource uiSource;
        private List<AudioSource> sfxPool = new List<AudioSource>();
        private const int SFX_POOL_SIZE = 24;

        // --- Clip bundle refs ---
        // LRU-capped clip cache. The alias tables map sound names and ids to a cache key, so an
        // eviction drops every route to the evicted clip.
        private readonly Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Front holds the most recently used key and the back is evicted first; the list counts
        /// BGM and SFX keys together.
        /// </summary>
        private readonly LinkedList<string> clipLru = new LinkedList<string>();
        /// <summary>
        /// Gives each key's list node in constant time so TouchClip can move it without searching
        /// the list.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<string>> clipLruNodes = new Dictionary<string, LinkedListNode<string>>();
        /// <summary>
        /// Per cache key, the names and ids that point at that clip in sfxByName and sfxById.
        /// </summary>
        private readonly Dictionary<string, ClipAliases> aliasOfKey = new Dictionary<string, ClipAliases>();
        /// <summary>
        /// Keyed by the exact string the caller passed, before any cleaning, so "Hit.wav" and "hit"
        /// are separate entries for one clip.
        /// </summary>
        private readonly Dictionary<string, AudioClip> sfxByName = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names recorded as missing, only after bundle content is ready; FlushClipCaches does not
        /// clear this set, so a recorded miss survives world teardown.
        /// </summary>
        private readonly HashSet<string> missingSfx = new HashSet<string>();
        private readonly Dictionary<int, AudioClip> sfxById = new Dictionary<int, AudioClip>();
        private readonly HashSet<int> missingSfxIds = new HashSet<int>();
        /// <summary>
        /// A new key that pushes the count to 193 evicts the single least recently touched key.
        /// </summary>
        private const int MaxCachedClips = 192;

        /// <summary>
        /// Only records routes for DropAliases to remove; the clips themselves live in clipCache
        /// and the two lookup tables.
        /// </summary>
        private sealed class ClipAliases
        {
            public readonly List<string> Names = new List<string>();
            public readonly List<int> Ids = new List<int>();
        }
        /// <summary>
        /// Compared by PlayBgmWhenFetched after its wait; if it differs from that routine's track,
        /// the routine ends without playing.
        /// </summary>
        private string pendingBgm;
        /// <summary>
        /// Lowercase, extension-free track name, or empty when stopped; FlushClipCaches rebuilds
        /// the cache key from it to spare the playing track.
        /// </summary>
        private string currentBgmName = "";

        /// <summary>Move a cache key to the most-recently-used end.</summary>
        private void TouchClip(string key)
        {
            // A known key's node is unlinked (if still in the list) and relinked at the front;
            // AddFirst needs a node that belongs to no list, hence the List check.
            if (clipLruNodes.TryGetValue(key, out LinkedListNode<string> node))
            {
                if (node.List == clipLru) clipLru.Remove(node);
                clipLru.AddFirst(node);
            }
            else
            {
                clipLruNodes[key] = clipLru.AddFirst(key);
            }
        }

        /// <summary>
        /// Each pass drops the back key from the list, the node map, the cache and its aliases;
        /// callers touch the new key first, so the key just loaded is never the one evicted.
        /// </summary>
        private void TrimClipCache()
        {
            while (clipLru.Count > MaxCachedClips)
            {
                LinkedListNode<string> victim = clipLru.Last;
                clipLru.RemoveLast();
                clipLruNodes.Remove(victim.Value);
                clipCache.Remove(victim.Value);
                DropAliases(victim.Value);
            }
        }

        /// <summary>
        /// Removes the alias record and each name and id entry it lists; a key with no record is a
        /// no-op.
        /// </summary>
        private void DropAliases(string key)
        {
            if (!aliasOfKey.TryGetValue(key, out ClipAliases set)) return;
            aliasOfKey.Remove(key);
            foreach (string name in set.Names) sfxByName.Remove(name);
            foreach (int id in set.Ids) sfxById.Remove(id);
        }

        /// <summary>
        /// Creates the alias record on first use so callers can append without checking.
        /// </summary>
        private ClipAliases AliasesFor(string key)
        {
            if (!aliasOfKey.TryGetValue(key, out ClipAliases set))
                aliasOfKey[key] = set = new ClipAliases();
            return set;
        }

        /// <summary>
        /// Drop the clip caches on world teardown, except the track that is still playing.
        /// </summary>
        public void FlushClipCaches()
        {
            // Built exactly like LoadBgmClip's key: "Town.OGG" lowers to "town.ogg", loses ".ogg"
            // and becomes "BGM/town".
            string current = string.IsNullOrEmpty(currentBgmName)
                ? null : "BGM/" + currentBgmName.ToLower().Replace(".ogg", "").Replace(".wav", "");
            int dropped = 0;
            // Iterates a copy of the keys because removing from the dictionary while enumerating
            // it would throw.
            foreach (var key in new List<string>(clipCache.Keys))
            {
                if (key == current) continue; // the current track keeps playing
                clipCache.Remove(key);
                DropAliases(key);
                if (clipLruNodes.TryGetValue(key, out LinkedListNode<string> node))
                {
                    if (node.List == clipLru) clipLru.Remove(node);
                    clipLruNodes.Remove(key);
                }
                dropped++;
            }
            // A second sweep by clip reference rather than by alias records, so any name or id
            // whose clip is not among the kept cache values goes as well.
            PruneOrphanAliases();
            Debug.Log($"[RanAudioManager] Flushed {dropped} cached clip(s) on world teardown " +
                $"({clipCache.Count} kept).");
        }

        /// <summary>Drop aliases whose clip is no longer cached.</summary>
        private void PruneOrphanAliases()
        {
            var deadNames = new List<string>();
            foreach (var kv in sfxByName)
                if (kv.Value == null || !clipCache.ContainsValue(kv.Value)) deadNames.Add(kv.Key);
            foreach (var name in deadNames) sfxByName.Remove(name);

            var deadIds = new List<int>();
            foreach (var kv in sfxById)
                if (kv.Value == null || !clipCache.ContainsValue(kv.Value)) deadIds.Add(kv.Key);
            foreach (int id in deadIds) sfxById.Remove(id);
        }

        /// <summary>
        /// Settings load before the sources are built, and the duplicate check comes first so a
        /// destroyed duplicate never touches the shared state.
        /// </summary>
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);

            LoadSettings();
            InitializeAudioSources();
            RanSoundTable.EnsureInitialized();
        }

        /// <summary>
        /// Defaults match the field initializers; playing sources keep their old levels until a
        /// setter or fade applies the new values.
        /// </summary>
        public void LoadSettings()
        {
            bgmVolume = PlayerPrefs.GetFloat("Ran_BGMVolume", 0.7f);
            bgmMuted = PlayerPrefs.GetInt("Ran_BGMMute", 0) == 1;
            sfxVolume = PlayerPrefs.GetFloat("Ran_SFXVolume", 0.9f);
            sfxMuted = PlayerPrefs.GetInt("Ran_SFXMute", 0) == 1;
            ambienceVolume = PlayerPrefs.GetFloat("Ran_EnvVolume", 0.5f);
            ambienceMuted = PlayerPrefs.GetInt("Ran_EnvMute", 0) == 1;
        }

        /// <summary>
        /// Writes the six keys LoadSettings reads; none of the setters call this, so changes
        /// persist only when a caller saves.
        /// </summary>
        public void SaveSettings()
        {
            PlayerPrefs.SetFloat("Ran_BGMVolume", bgmVolume);
            PlayerPrefs.SetInt("Ran_BGMMute", bgmMuted ? 1 : 0);
            PlayerPrefs.SetFloat("Ran_SFXVolume", sfxVolume);
            PlayerPrefs.SetInt("Ran_SFXMute", sfxMuted ? 1 : 0);
            PlayerPrefs.SetFloat("Ran_EnvVolume", ambienceVolume);
            PlayerPrefs.SetInt("Ran_EnvMute", ambienceMuted ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// The BGM, ambience and UI sources sit on the manager itself as 2D sources, while each SFX
        /// source gets its own child object so it can be moved to a world position.
        /// </summary>
        private void InitializeAudioSources()
        {
            // BGM Sources
            bgmSourceA = gameObject.AddComponent<AudioSource>();
            bgmSourceA.loop = true;
            bgmSourceA.playOnAwake = false;
            bgmSourceA.spatialBlend = 0f; // 2D

            bgmSourceB = gameObject.AddComponent<AudioSource>();
            bgmSourceB.loop = true;
            bgmSourceB.playOnAwake = false;
            bgmSourceB.spatialBlend = 0f; // 2D

            // Ambience Source
            ambienceSource = gameObject.AddComponent<AudioSource>();
            ambienceSource.loop = true;
            ambienceSource.playOnAwake = false;
            ambienceSource.spatialBlend = 0f; // 2D

            // UI Sound Source
            uiSource = gameObject.AddComponent<AudioSource>();
            uiSource.loop = false;
            uiSource.playOnAwake = false;
            uiSource.spatialBlend = 0f; // 2D

            // 3D SFX Source Pool
            for (int i = 0; i < SFX_POOL_SIZE; i++)
            {
                GameObject sfxGo = new GameObject($"SFX_Source_{i}");
                sfxGo.transform.SetParent(transform);
                AudioSource src = sfxGo.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = false;
                // Both the blend and the distances are overwritten on each play by Play2DSFX or
                // Play3DSFX, since any pooled source can serve either kind.
                src.spatialBlend = 1.0f; // Default to 3D spatial
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 200f;
                src.maxDistance = 2000f;
                sfxPool.Add(src);
            }
        }

        // ------------------------------------------------------------------------
        //  Clip Cache Loading & Resources
        // ------------------------------------------------------------------------

        public AudioClip LoadBgmClip(string bgmName)
        {
            // PlayBGM passes an already-sanitized name, so PlayBGM("Town.ogg") reaches here as
            // "town", uses key "BGM/town" and tries "Sounds/BGM/town" twice.
            if (string.IsNullOrEmpty(bgmName)) return null;

            string key = "BGM/" + bgmName.ToLower().Replace(".ogg", "").Replace(".wav", "");
            // Unity's null check treats a destroyed clip as a miss, so it is reloaded rather than
            // returned.
            if (clipCache.TryGetValue(key, out AudioClip cached) && cached != null)
            {
                TouchClip(key);
                return cached;
            }

            // Try the exact name, then a lowercase variant before giving up.
            AudioClip clip = RanMapBundles.Load<AudioClip>("Sounds/BGM/" + bgmName);
            if (clip == null) clip = RanMapBundles.Load<AudioClip>("Sounds/BGM/" + bgmName.ToLower());

            if (clip != null)
            {
                clipCache[key] = clip;
                TouchClip(key);
                TrimClipCache();
            }
            else
            {
                // BGM misses are not remembered, so every call for a missing track retries the
                // load and warns again.
                Debug.LogWarning($"[RanAudioManager] BGM clip not found: Sounds/BGM/{bgmName}");
            }
            return clip;
        }

        public AudioClip LoadSfxClip(string sfxName)
        {
            if (string.IsNullOrEmpty(sfxName)) return null;
            // The exact-string fast path does not touch the LRU, so a clip reached only this way
            // can age out and be evicted, which also removes this entry.
            if (sfxByName.TryGetValue(sfxName, out AudioClip fast) && fast != null)
                return fast;
            // Checked after the name table but before any cleaning, so a name recorded as missing
            // costs one hash lookup.
            if (missingSfx.Contains(sfxName)) return null;

            // "Hit.wav " becomes "Hit" and key "SFX/hit"; the load tries "Sounds/SFX/Hit", then
            // "Sounds/SFX/hit".
            string cleanName = sfxName.Replace(".wav", "").Replace(".ogg", "").Trim();
            string key = "SFX/" + cleanName.ToLower();
            if (clipCache.TryGetValue(key, out AudioClip fastCached) && fastCached != null)
            {
                // The clip is cached under this key but the name table never learned this
                // name. Teach the name table.
                sfxByName[sfxName] = fastCached;
                AliasesFor(key).Names.Add(sfxName);
                TouchClip(key);
                return fastCached;
            }
            AudioClip clip = RanMapBundles.Load<AudioClip>("Sounds/SFX/" + cleanName);
            if (clip == null) clip = RanMapBundles.Load<AudioClip>("Sounds/SFX/" + cleanName.ToLower());

            if (clip != null)
            {
                clipCache[key] = clip;
                sfxByName[sfxName] = clip;
                AliasesFor(key).Names.Add(sfxName);
                TouchClip(key);
                TrimClipCache();
            }
            else
            {
                // Not loadable now — possibly because the bundles have not been fetched yet.
                if (!RanMapBundles.ContentReady) return null; // do NOT record it as missing
                missingSfx.Add(sfxName);
                Debug.LogWarning($"[RanAudioManager] SFX clip not found (this is reported once): " +
                    $"Sounds/SFX/{cleanName}. Resources.Load is CASE-SENSITIVE on Android and not " +
                    $"in the Windows Editor - check the case first.");
            }
            return clip;
        }

        /// <summary>
        /// Tries the id table, then the id miss set, then resolves a name through RanSoundTable and
        /// loads it by name, which also fills the name tables and the cache.
        /// </summary>
        public AudioClip LoadSfxClipById(int soundId)
        {
            if (sfxById.TryGetValue(soundId, out AudioClip fast) && fast != null)
                return fast;
            if (missingSfxIds.Contains(soundId)) return null;

            string clipName = RanSoundTable.GetClipName(soundId);
            AudioClip clip = LoadSfxClip(clipName);
            // An empty or unknown clip name ends up here too, since LoadSfxClip returns null for
            // an empty string.
            if (clip == null)
            {
                // LoadSfxClip refuses to record a miss while the bundles are still unfetched.
                if (!RanMapBundles.ContentReady) return null;
                missingSfxIds.Add(soundId);
                Debug.LogWarning($"[RanAudioManager] Failed to load clip for soundId {soundId} " +
                    $"(clipName: {clipName}). Reported once.");
            }
            else
            {
                sfxById[soundId] = clip;
                // Record the id under the key LoadSfxClip cached this clip under, so an
                // eviction drops both routes.
                string cleanName = clipName.Replace(".wav", "").Replace(".ogg", "").Trim().ToLower();
                AliasesFor("SFX/" + cleanName).Ids.Add(soundId);
            }
            return clip;
        }

        // ------------------------------------------------------------------------
        //  BGM Playback with CrossFading
        // ------------------------------------------------------------------------

        public void PlayMapBGM(int mapId, float fadeDuration = 1.0f)
        {
            // A map whose table entry counts as no music fades the current track out instead.
            string bgm = RanSoundTable.GetMapBgm(mapId);
            if (RanSoundTable.IsNoBgm(bgm))
            {
                StopBGM(fadeDuration);
                return;
            }
            PlayBGM(bgm, fadeDuration);
        }

        /// <summary>
        /// Stopping on a no-music name comes before sanitizing, so an entry the table treats as no
        /// music never reaches the clip loader.
        /// </summary>
        public void PlayBGM(string bgmName, float fadeDuration = 1.0f, bool loop = true)
        {
            if (RanSoundTable.IsNoBgm(bgmName))
            {
                StopBGM(fadeDuration);
                return;
            }

            string sanitizedName = bgmName.ToLower().Replace(".ogg", "").Replace(".wav", "");
            // During a cross-fade to this same track the outgoing source is still playing, so a
            // repeat request is ignored rather than restarting the fade.
            if (currentBgmName == sanitizedName)
            {
                // If it is currently playing or fading in, do nothing.
                if ((isPlayingSourceA && bgmSourceA.isPlaying) || (!isPlayingSourceA && bgmSourceB.isPlaying))
                    return;
            }

            AudioClip nextClip = LoadBgmClip(sanitizedName);
            // A failed load leaves currentBgmName and the current music untouched.
            if (nextClip == null) return;

            currentBgmName = sanitizedName;

            // Stop any in-flight fade, stop and restart source
            if (bgmFadeCoroutine != null)
            {
                StopCoroutine(bgmFadeCoroutine);
            }

            // A new routine starts from the current volumes, so a request arriving mid-fade picks
            // up from wherever the previous fade left off.
            bgmFadeCoroutine = StartCoroutine(CrossFadeBgmRoutine(nextClip, fadeDuration, loop));
        }

        // Waits until the track's bundle is fetched, then cross-fades to it.
        private System.Collections.IEnumerator PlayBgmWhenFetched(string track, float fadeDuration, bool loop)
        {
            // Yields on RanMapBundles.EnsureBgm, then plays only if pendingBgm still names this
            // track and the clip loads.
            yield return RanMapBundles.EnsureBgm(track);
            if (pendingBgm != track) yield break;       // another track was requested meanwhile
            pendingBgm = null;
            AudioClip nextClip = LoadBgmClip(track);
            if (nextClip == null) yield break;
            currentBgmName = track;
            if (bgmFadeCoroutine != null) StopCoroutine(bgmFadeCoroutine);
            bgmFadeCoroutine = StartCoroutine(CrossFadeBgmRoutine(nextClip, fadeDuration, loop));
        }

        /// <summary>
        /// The incoming source starts at zero and the outgoing one from its current level, both
        /// moved linearly over the duration in unscaled time.
        /// </summary>
        private System.Collections.IEnumerator CrossFadeBgmRoutine(AudioClip newClip, float duration, bool loop)
        {
            AudioSource activeSource = isPlayingSourceA ? bgmSourceA : bgmSourceB;
            AudioSource incomingSource = isPlayingSourceA ? bgmSourceB : bgmSourceA;

            incomingSource.clip = newClip;
            incomingSource.loop = loop;
            incomingSource.volume = 0f;
            incomingSource.Play();

            float targetVolume = GetEffectiveBgmVolume();
            float startActiveVol = activeSource.volume;
            float elapsed = 0f;

            // UnscaledDeltaTime keeps the BGM robust against Time.timeScale changes
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                // With duration 1 and a 0.25 s frame, t is 0.25: incoming at a quarter of the
                // target, outgoing at three quarters of its start; Lerp clamps t, so an
                // overshooting last frame lands on the ends.
                float t = elapsed / duration;

                // Re-read every frame so a volume or mute change made during the fade takes effect
                // at once.
                targetVolume = GetEffectiveBgmVolume();
                incomingSource.volume = Mathf.Lerp(0f, targetVolume, t);
                activeSource.volume = Mathf.Lerp(startActiveVol, 0f, t);

                yield return null;
            }

            // Also covers a zero duration, where the loop never runs and the switch is instant.
            incomingSource.volume = targetVolume;
            activeSource.Stop();
            activeSource.volume = 0f;
            // The roles swap only here, after the old source has stopped.
            isPlayingSourceA = !isPlayingSourceA;
            bgmFadeCoroutine = null;
        }

        public void StopBGM(float fadeDuration = 1.0f)
        {
            // Cleared first so a later PlayBGM of the same track starts again instead of being
            // ignored.
            currentBgmName = "";
            if (bgmFadeCoroutine != null)
            {
                StopCoroutine(bgmFadeCoroutine);
            }
            bgmFadeCoroutine = StartCoroutine(FadeOutBgmRoutine(fadeDuration));
        }

        /// <summary>
        /// Both sources fade, since a cut-short cross-fade can leave both audible; the
        /// active-source flag is left as it is.
        /// </summary>
        private System.Collections.IEnumerator FadeOutBgmRoutine(float duration)
        {
            AudioSource active = isPlayingSourceA ? bgmSourceA : bgmSourceB;
            AudioSource other = isPlayingSourceA ? bgmSourceB : bgmSourceA;
            float startVol = active.volume;
            float otherStartVol = other.volume;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                // A zero duration skips the loop and both sources stop at once.
                active.volume = Mathf.Lerp(startVol, 0f, elapsed / duration);
                other.volume = Mathf.Lerp(otherStartVol, 0f, elapsed / duration);
                yield return null;
            }

            active.Stop();
            active.volume = 0f;
            other.Stop();
            other.volume = 0f;
            bgmFadeCoroutine = null;
        }

        // ------------------------------------------------------------------------
        //  Ambience Loop
        // ------------------------------------------------------------------------

        public void PlayAmbience(int soundId, float volume = 0.5f, bool loop = true)
        {
            // The level is the effective ambience volume times this factor: ambience 0.5, master 1
            // and volume 0.5 give 0.25.
            AudioClip clip = LoadSfxClipById(soundId);
            if (clip != null)
            {
                ambienceSource.clip = clip;
                ambienceSource.loop = loop;
                ambienceSource.volume = GetEffectiveAmbienceVolume() * volume;
                ambienceSource.Play();
            }
        }

        public void StopAmbience()
        {
            // Does nothing while no ambience is playing.
            if (ambienceSource != null && ambienceSource.isPlaying)
            {
                ambienceSource.Stop();
            }
        }

        // ------------------------------------------------------------------------
        //  SFX and UI Clicks
        // ------------------------------------------------------------------------

        public void PlayUISound(int soundId, float volumeScale = 1.0f)
        {
            // Plays through the UI source with PlayOneShot, so UI sounds overlap freely and bypass
            // the pool's limits.
            if (sfxMuted) return;
            AudioClip clip = LoadSfxClipById(soundId);
            if (clip != null && uiSource != null)
            {
                uiSource.PlayOneShot(clip, volumeScale * sfxVolume * masterVolume);
            }
        }

        public void PlayUISound(string clipName, float volumeScale = 1.0f)
        {
            if (sfxMuted) return;
            AudioClip clip = LoadSfxClip(clipName);
            if (clip != null && uiSource != null)
            {
                uiSource.PlayOneShot(clip, volumeScale * sfxVolume * masterVolume);
            }
        }

        // Universal button click sound
        public void PlayButtonClick() => PlayUISound(200, 1.0f);

        /// <summary>2D sound.</summary>
        public void PlaySFX(int soundId, float volumeScale = 1.0f)
        {
            if (sfxMuted) return;
            AudioClip clip = LoadSfxClipById(soundId);
            if (clip != null) Play2DSFX(clip, volumeScale);
        }

        /// <summary>2D sound by asset name.</summary>
        public void PlaySFX(string clipName, float volumeScale = 1.0f)
        {
            if (sfxMuted) return;
            AudioClip clip = LoadSfxClip(clipName);
            if (clip != null) Play2DSFX(clip, volumeScale);
        }

        private void Play2DSFX(AudioClip clip, float volumeScale)
        {
            if (sfxMuted) return;
            // 2D sounds are marked important, so when the pool is full they take over the busy
            // source that ends soonest.
            AudioSource source = GetAvailableSfxSource(clip, important: true);
            if (source != null)
            {
                // Reset because the source may have last played a positioned 3D sound.
                source.transform.position = Vector3.zero;
                source.spatialBlend = 0f;
                source.PlayOneShot(clip, volumeScale * sfxVolume * masterVolume);
            }
        }

        public void PlaySFXAt(int soundId, Vector3 position, float volumeScale = 1.0f, float minDistance = 200f, float maxDistance = 2000f)
        {
            if (sfxMuted) return;
            AudioClip clip = LoadSfxClipById(soundId);
            if (clip != null) Play3DSFX(clip, position, volumeScale, minDistance, maxDistance);
        }

        public void PlaySFXAt(string clipName, Vector3 position, float volumeScale = 1.0f, float minDistance = 200f, float maxDistance = 2000f)
        {
            if (sfxMuted) return;
            AudioClip clip = LoadSfxClip(clipName);
            if (clip != null) Play3DSFX(clip, position, volumeScale, minDistance, maxDistance);
        }

        private void Play3DSFX(AudioClip clip, Vector3 position, float volumeScale, float minDistance, float maxDistance)
        {
            if (sfxMuted) return;

            // Positional sounds are not important: when the pool is full they are dropped
            // instead of cutting off a playing source (see GetAvailableSfxSource).
            AudioSource source = GetAvailableSfxSource(clip, important: false);
            if (source != null)
            {
                source.transform.position = position;
                source.spatialBlend = 1.0f; // Full 3D spatial
                // These distances stay on the source until its next 3D play; 2D plays ignore them
                // because their blend is zero.
                source.minDistance = minDistance;
                source.maxDistance = maxDistance;
                source.PlayOneShot(clip, volumeScale * sfxVolume * masterVolume);
            }
        }

        // Pool-occupancy bookkeeping: which clip each pooled source plays, and when it started
        // and ends, so a free source is found without querying the sources.
        private AudioClip[] poolClip;
        private float[] poolStart;
        private float[] poolEnd;

        // At most this many copies of one clip play at once, and a copy started within the gap
        // of another is dropped.
        private const int MaxSameClip = 3;
        private const float SameClipGap = 0.04f;

        /// <summary>
        /// One scan finds the first free slot, counts live copies of this clip and tracks the busy
        /// slot ending soonest; the checks that follow can refuse the sound before any slot is
        /// claimed.
        /// </summary>
        private AudioSource GetAvailableSfxSource(AudioClip clip, bool important)
        {
            int count = sfxPool.Count;
            if (count == 0 || clip == null) return null;
            // Allocated on first use and again if the pool size changes, which resets every slot
            // to free.
            if (poolClip == null || poolClip.Length != count)
            {
                poolClip = new AudioClip[count];
                poolStart = new float[count];
                poolEnd = new float[count];
            }
            float now = Time.unscaledTime;

            int sameClip = 0, free = -1, oldest = -1;
            for (int i = 0; i < count; i++)
            {
                // A destroyed source is neither busy nor eligible as free, so its slot is skipped.
                bool busy = poolEnd[i] > now && sfxPool[i] != null;
                if (!busy) { if (free < 0 && sfxPool[i] != null) free = i; continue; }
                if (poolClip[i] == clip)
                {
                    sameClip++;
                    // At now = 10.00, a copy of the same clip started at 9.98 is 0.02 s old, under
                    // the 0.04 s gap, so the new play is dropped.
                    if (now - poolStart[i] < SameClipGap) return null; // same clip just started
                }
                if (oldest < 0 || poolEnd[i] < poolEnd[oldest]) oldest = i;
            }
            if (sameClip >= MaxSameClip) return null;                 // too many copies of this clip
            int chosen = free >= 0 ? free : (important ? oldest : -1); // only important sounds steal a source
            if (chosen < 0) return null;                              // pool full: ignore the new sound
            AudioSource src = sfxPool[chosen];
            // Stop cuts whatever the reused source was still playing, which is how an important
            // sound takes the soonest-ending slot.
            src.Stop();
            poolClip[chosen] = clip;
            poolStart[chosen] = now;
            // A 1.2 s clip started at 10.00 holds its slot until 11.20; zero-length clips still
            // hold it for 0.05 s.
            poolEnd[chosen] = now + Mathf.Max(0.05f, clip.length);
            return src;
        }

        // ------------------------------------------------------------------------
        //  Volume Settings
        // ------------------------------------------------------------------------

        public void SetMasterVolume(float vol)
        {
            // Values outside 0..1 are clamped; the new level reaches the playing music and
            // ambience at once.
            masterVolume = Mathf.Clamp01(vol);
            UpdateActiveVolumes();
        }

        public void SetBgmVolume(float vol)
        {
            bgmVolume = Mathf.Clamp01(vol);
            UpdateActiveVolumes();
        }

        public void SetBgmMute(bool mute)
        {
            bgmMuted = mute;
            UpdateActiveVolumes();
        }

        public void SetSfxVolume(float vol)
        {
            // Effect levels are applied per play, so sounds already playing keep the level they
            // started with.
            sfxVolume = Mathf.Clamp01(vol);
        }

        public void SetSfxMute(bool mute)
        {
            sfxMuted = mute;
        }

        public void SetAmbienceVolume(float vol)
        {
            ambienceVolume = Mathf.Clamp01(vol);
            UpdateActiveVolumes();
        }

        public void SetAmbienceMute(bool mute)
        {
            ambienceMuted = mute;
            UpdateActiveVolumes();
        }

        /// <summary>
        /// Mute wins over any volume; otherwise the channel's volume times the master volume.
        /// </summary>
        public float GetEffectiveBgmVolume() => bgmMuted ? 0f : bgmVolume * masterVolume;
        public float GetEffectiveSfxVolume() => sfxMuted ? 0f : sfxVolume * masterVolume;
        public float GetEffectiveAmbienceVolume() => ambienceMuted ? 0f : ambienceVolume * masterVolume;

        /// <summary>
        /// Updates only the current music source and the ambience source, and only while they are
        /// playing; during a cross-fade the fade loop overwrites these levels on its next frame.
        /// </summary>
        private void UpdateActiveVolumes()
        {
            float bgmVol = GetEffectiveBgmVolume();
            if (isPlayingSourceA && bgmSourceA.isPlaying) bgmSourceA.volume = bgmVol;
            else if (!isPlayingSourceA && bgmSourceB.isPlaying) bgmSourceB.volume = bgmVol;

            if (ambienceSource.isPlaying)
            {
                ambienceSource.volume = GetEffectiveAmbienceVolume();
            }
        }
    }
}
