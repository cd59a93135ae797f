/*
 * Builds the in-game world for the session's current map under a single "World" root. Build clears
 * leftover lobby preview objects and resolves the spawn point. It then adds, in reported stages,
 * the environment, the local player, a third-person camera, network, combat and skill components,
 * and the touch HUD canvas. Enter runs the first build behind a loading screen that waits for
 * mobs, the environment and the player's own assets. Meanwhile a coroutine swaps the fallback
 * plane for real terrain once the map's bundles arrive. A gate's MapChanged event goes through
 * Rebuild, which loads bundles, tears down the old root and builds again, with static fields such
 * as current, envParent and MeasuredHeight carrying state between these calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using RanUnityClient.Assets;
using RanUnityClient.CharacterCreation;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World.CharEffects;

namespace RanUnityClient.World
{
    public static class WorldSceneBuilder
    {
        /// <summary>
        /// Used whenever the map catalog returns null for the session's map id, for both the
        /// resolved name and the asset name.
        /// </summary>
        private const string FallbackMapName = "w_school_01";
        /// <summary>
        /// Selects the mobile HUD branch in BuildTouchControls over the plain joystick-and-button
        /// layout.
        /// </summary>
        private static readonly bool UseMobileHud = true;
        /// <summary>
        /// Side length of the fallback ground cube in world units; the camera's far clip plane
        /// reuses it.
        /// </summary>
        private const float GroundSize = 6000f;
        /// <summary>
        /// Layer for everything walkable (terrain, props, placed effects, fallback plane); the
        /// player's ground mask is 1 &lt;&lt; 8 = 256.
        /// </summary>
        private const int GroundLayer = 8;
        /// <summary>
        /// Root of the live world. Build sets it only after the player was built; Teardown destroys
        /// it and sets it back to null.
        /// </summary>
        private static GameObject current;
        /// <summary>
        /// Static, so the lazy-content first-drop notice fires at most once for the whole process,
        /// not once per map.
        /// </summary>
        private static bool firstLoadingDropNoted;
        private static int buildCount;
        /// <summary>
        /// Character height measured in BuildPlayer. The camera, mob listener, combat and
        /// skill-effect steps read it, so BuildPlayer must run before them in each build.
        /// </summary>
        private static float MeasuredHeight;
        /// <summary>
        /// Time.frameCount at the last Teardown; -1000 until the first one.
        /// </summary>
        public static int LastTeardownFrame { get; private set; } = -1000;

        /// <summary>
        /// Spawn precedence: a position carried in the session wins, then the gate table entry for
        /// (MapId, GateId), then the world origin with an error log.
        /// </summary>
        private static Vector3 ResolveSpawn()
        {
            if (GameSession.HasSpawnPosition)
            {
                Debug.Log($"[World] Spawn from the session's carried position: {GameSession.SpawnPosition} "
                        + $"(map {GameSession.MapId}, gate {GameSession.GateId}).");
                return GameSession.SpawnPosition;
            }

            if (RanGateTable.TrySpawn(GameSession.MapId, GameSession.GateId, out var spawn))
            {
                Debug.Log($"[World] Spawn from gate {GameSession.GateId} of map {GameSession.MapId}: {spawn}.");
                return spawn;
            }

            Debug.LogError($"[World] No gate {GameSession.GateId} on map {GameSession.MapId} in the gate "
                        + $"table - run 'RAN Mobile/Import Map Gates'. Falling back to the origin.");
            return Vector3.zero;
        }

        /// <summary>
        /// Both properties read GameSession.MapId on every access. MapName is the catalog's
        /// resolved name; MapAsset is the base used in bundle paths such as
        /// "World/&lt;asset&gt;_Terrain".
        /// </summary>
        private static string MapName => RanMapCatalog.Resolve(GameSession.MapId) ?? FallbackMapName;
        private static string MapAsset => RanMapCatalog.AssetName(GameSession.MapId) ?? FallbackMapName;

        /// <summary>
        /// Handler for WorldGate.MapChanged. The mapId argument only feeds the log, load signal and
        /// page mark here. RebuildNow, Build and the MapName/MapAsset properties all read
        /// GameSession.MapId, so the session must already hold the new map. The loading screen
        /// receives the bundle coroutine, the map name, RebuildNow, the WorldPopulated check and
        /// ShowUi.
        /// </summary>
        private static void Rebuild(int mapId)
        {
            var mapName = RanMapCatalog.Resolve(mapId) ?? FallbackMapName;
            Debug.Log($"[World] rebuilding for map {mapId} ({mapName}).");
            RanLoadSignal.Begin(mapId);
            RanRiderSound.NoteLoadBegin();
            RanPage.Mark("warp:" + (RanMapCatalog.AssetName(mapId) ?? FallbackMapName));
            RanLoadingScreen.RunAfter(
                EnsureBundlesForMap(),
                mapName,
                RebuildNow,
                WorldPopulated,
                ShowUi);
        }

        public static void Enter()
        {
            RanPage.Mark("stage:world");
            // Waits on three things: the map's mobs (or none) spawned with the queue drained, the environment ready,
            // and, with lazy content on, the player's own assets. Build runs synchronously after
            // the screen is up, and the terrain upgrade runs alongside as an extra task.
            RanLoadingScreen.Run(RanMapNames.Resolve(GameSession.MapId),
                null,
                () => WorldPopulated() && EnvironmentReady
                      && (!RanLazyContent.Enabled || !RanLazyContent.HasPending("self")),
                ShowUi);
            // Build runs synchronously here, after the loading screen is up; unlike Rebuild, no
            // Teardown comes first.
            Build();
            RanLoadSignal.Begin(GameSession.MapId);
            RanRiderSound.NoteLoadBegin();
            // Started after Build, because the coroutine needs envParent from BuildEnvironment.
            // EnvironmentReady stays false until it either loads terrain or finds no bundle, which
            // keeps the loading screen up meanwhile.
            RanLoadingScreen.StartExtra(UpgradeEnvironmentWhenReady());
        }

        /// <summary>
        /// True once WorldNet exists and its spawn queue is drained, and either a mob is present or
        /// spawn messages were heard. The SpawnsHeard case lets a map with no mobs finish loading.
        /// </summary>
        private static bool WorldPopulated()
        {
            var net = WorldNet.Instance;
            return net != null && (net.MobCount > 0 || net.SpawnsHeard) && net.SpawnQueueDrained;
        }

        /// <summary>
        /// Runs when loading ends. After the load signals, it searches every GameObject, including
        /// inactive ones, for objects named "WorldCanvas" that carry a Canvas. It re-enables both
        /// the object and the component if either was off, and logs a warning naming the current
        /// root's children when any had to be restored.
        /// </summary>
        private static void ShowUi()
        {
            RanPage.Mark("stage:play");
            RanLoadSignal.Done(GameSession.MapId);
            RanRiderSound.NoteLoadDone();
            if (RanLazyContent.Enabled && !firstLoadingDropNoted)
            {
                firstLoadingDropNoted = true;
                RanLazyContent.OnFirstLoadingScreenDropped();
            }

            // FindObjectsInactive.Include is needed here: a canvas whose object was switched off
            // would otherwise not be returned at all.
            GameObject[] all = UnityEngine.Object.FindObjectsByType<GameObject>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            int found = 0, restored = 0;
            foreach (GameObject go in all)
            {
                if (go == null || go.name != "WorldCanvas") continue;
                Canvas c = go.GetComponent<Canvas>();
                if (c == null) continue;
                found++;
                bool goWasOff   = !c.gameObject.activeSelf;
                bool compWasOff = !c.enabled;
                if (goWasOff)   c.gameObject.SetActive(true);
                if (compWasOff) c.enabled = true;
                // A canvas counts once toward restored even when both its object and its component
                // were off.
                if (goWasOff || compWasOff) restored++;
            }
            if (found == 0)
                Debug.LogWarning("[World] no 'WorldCanvas' anywhere in the scene to re-show.");
            else if (restored > 0)
                Debug.LogWarning("[World] interface was hidden after the load; restored "
                                 + $"{restored} of {found} 'WorldCanvas'. "
                                 + $"currentRoot='{(current != null ? current.name : "<null>")}' "
                                 + $"currentChildren=" + DescribeChildren(current));
        }

        /// <summary>
        /// Formats the direct children's names, e.g. "[Sun, Player, MainCamera]"; a root with no
        /// children gives "[]", a null root "&lt;null&gt;".
        /// </summary>
        private static string DescribeChildren(GameObject root)
        {
            if (root == null) return "<null>";
            var sb = new System.Text.StringBuilder("[");
            for (int i = 0; i < root.transform.childCount; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(root.transform.GetChild(i).name);
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Denominator for progress. Build calls Stage up to nine times (environment, character,
        /// camera, mob listener, combat, auto bot, skill effects, touch controls, gates), so the
        /// reported fractions run 0/8 through 8/8.
        /// </summary>
        private const int TotalStages = 8;
        private static int stagesDone;
        /// <summary>
        /// Reports before incrementing, so each stage shows the share completed before it starts.
        /// For example, the third stage, "camera", reports 2/8 = 0.25.
        /// </summary>
        private static void Stage(string name)
        {
            RanLoadingScreen.Report(stagesDone / (float)TotalStages, name);
            stagesDone++;
        }

        /// <summary>
        /// Resets summon and death UI state and clears the packet buffer. It then hides and
        /// destroys the world root, and flushes skill animation, skill effect prefab and audio clip
        /// caches. In lite mode it also releases lazy content, trims effect textures and flushes
        /// gesture data, then schedules an unused-asset sweep.
        /// </summary>
        public static void Teardown()
        {
            LastTeardownFrame = Time.frameCount;
            RanSummonPlaceholder.ResetState();
            RanDeathOverlay.Hide();
            RanUnityClient.Network.PacketHandler.Instance?.ClearBuffer();
            Debug.LogWarning($"[World] Teardown: destroying '{(current != null ? current.name : "<null>")}'.");
            if (current != null)
            {
                // Destroy only takes effect at the end of the frame, so deactivating first stops
                // the old world from updating or rendering for the rest of this frame.
                current.SetActive(false);
                UnityEngine.Object.Destroy(current);
            }
            // Cleared so ShowUi's diagnostics and a repeated Teardown see no stale root.
            current = null;
            RanSkillAnimation.FlushCache();
            RanSkillEffects.FlushPrefabCache();
            if (RanAudioManager.HasInstance) RanAudioManager.Instance.FlushClipCaches();
            if (RanPage.IsLite)
            {
                if (RanLazyContent.Enabled) RanLazyContent.OnTeardown();
                RanCharEffectManifest.TrimTextureCache();
                RanGestureAnimation.FlushForTeardown();
            }
            UnloadNextFrame();
        }

        /// <summary>
        /// Creates the sweeper host on first use. DontDestroyOnLoad keeps it alive across scene
        /// loads, so it outlives the World root it cleans up after.
        /// </summary>
        private static void UnloadNextFrame()
        {
            if (unloadHost == null)
            {
                var go = new GameObject("[RanAssetUnloader]");
                UnityEngine.Object.DontDestroyOnLoad(go);
                unloadHost = go.AddComponent<AssetUnloader>();
            }
            unloadHost.Schedule();
        }

        /// <summary>
        /// The old root and caches are released before the new map builds; both run in the same
        /// call, inside the loading screen.
        /// </summary>
        private static void RebuildNow()
        {
            Teardown();
            Build();
        }

        /// <summary>
        /// Resets the stage counter and makes sure an EventSystem exists. It removes lobby preview
        /// objects, then creates the root and resolves the spawn. The environment, mob listener,
        /// combat, auto bot, skill effects, touch controls and gates run inside Step, so an
        /// exception there is logged and building continues. Player and camera construction are not
        /// wrapped. Returns the root, which holds only the environment when the player could not be
        /// assembled.
        /// </summary>
        public static GameObject Build()
        {
            LastBuiltRealtime = Time.realtimeSinceStartup;
            buildCount++;
            stagesDone = 0;
            Debug.LogWarning($"[World] Build #{buildCount} starting for map {GameSession.MapId}.");
            EnsureEventSystem();
            ClearLobbyLeftovers();

            var root = new GameObject("World");
            Vector3 spawn = ResolveSpawn();

            // The environment comes first: BuildEnvironment records envParent and clears
            // envHasTerrain, and the upgrade coroutine depends on both.
            Step("environment", () =>
            {
                BuildEnvironment(root.transform, spawn);
                BuildGateVisualizers(root.transform);
                RanClubWarCurtain.Build(root.transform, GameSession.MapId);
            });

            Stage("character");
            GameObject player = BuildPlayer(root.transform, spawn);
            // On this early return, current keeps its previous value and the MapChanged
            // subscription below is skipped.
            if (player == null)
            {
                Debug.LogWarning("[World] Could not build the player character; world is empty.");
                RanLoadingScreen.Report(1f, "world");
                return root;
            }

            Stage("camera");
            ThirdPersonCamera camera = BuildCamera(root.transform);
            RanSoftLook.Apply();
            RanWarLite.OnWorldBuilt();
            // MeasuredHeight was just set inside BuildPlayer, so framing uses this build's
            // character height.
            camera.FrameFor(MeasuredHeight);
            camera.SetTarget(player.transform);
            // Needs the Camera component, so it has to follow BuildCamera.
            RanSkyDome.Build(root.transform, camera.GetComponent<Camera>(), MapAsset);

            PlayerMovement movement = player.GetComponent<PlayerMovement>();
            movement.SetCamera(camera.transform);

            root.AddComponent<RemotePlayerManager>();

            RanGroundDrops.Attach(root.transform, player.transform);

            Step("mob listener", () =>
                WorldNet.Attach(root.transform, camera.GetComponent<Camera>(),
                                MeasuredHeight, player.transform));

            // Declared outside the lambda so later steps can use it. If the combat step throws,
            // combat stays null and the auto bot and touch controls receive null.
            CombatController combat = null;
            Step("combat", () =>
                combat = CombatController.Attach(root.transform, player.transform,
                                                 camera.GetComponent<Camera>(), MeasuredHeight));
            // WorldNet.Instance is whatever the mob-listener step produced; it is read when this
            // step runs.
            Step("auto bot", () =>
                RanAutoBot.Attach(root.transform, player.transform, combat, WorldNet.Instance));

            RanSkillEffects skillEffects = null;
            Step("skill effects", () =>
                skillEffects = RanSkillEffects.Attach(root.transform, player.transform, MeasuredHeight));

            Canvas worldCanvas = null;
            Step("touch controls", () =>
                worldCanvas = BuildTouchControls(root.transform, movement, combat, skillEffects));

            // The gate step needs the HUD canvas, so it is skipped, and not counted as a stage,
            // when the touch-controls step failed.
            if (worldCanvas != null)
                Step("gates", () => WorldGate.Attach(root.transform, worldCanvas));

            current = root;

            // The event is static and survives every rebuild. Removing before adding keeps exactly
            // one Rebuild subscription, however many builds ran before.
            WorldGate.MapChanged -= Rebuild;
            WorldGate.MapChanged += Rebuild;

            // Counts every transform under the canvas, inactive ones included, for the diagnostic
            // line below.
            int uiObjects  = worldCanvas != null ? worldCanvas.GetComponentsInChildren<Transform>(true).Length : 0;
            Debug.LogWarning($"[World] Ready(diag4). '{GameSession.Name}' at map {GameSession.MapId} "
                             + $"({MapName}) gate {GameSession.GateId}, "
                           + $"canvasName='{(worldCanvas != null ? worldCanvas.name : "<null>")}' "
                           + $"canvasParent='{(worldCanvas != null && worldCanvas.transform.parent != null ? worldCanvas.transform.parent.name : "<none>")}' "
                           + $"canvas={(worldCanvas != null)} "
                           + $"canvasActive={(worldCanvas != null && worldCanvas.isActiveAndEnabled)} "
                           + $"sorting={(worldCanvas != null ? worldCanvas.sortingOrder : -1)} "
                           + $"uiObjects={uiObjects} "
                           + $"hud={(RanHudMobile.Instance != null)} "
                             + $"| {DescribeInactive(worldCanvas)}");
            // At full progress the loading screen still waits on its own completion check before
            // ShowUi runs.
            RanLoadingScreen.Report(1f, "waiting for the world");
            // Stops any ambience still playing, then starts the background music for the session's
            // map id.
            RanAudioManager.Instance.StopAmbience();
            RanAudioManager.Instance.PlayMapBGM(GameSession.MapId);
            return root;
        }

        /// <summary>
        /// Explains why a canvas is not rendering. It checks first whether the Canvas component
        /// itself is disabled. Then it walks from the canvas up to the scene root and reports the
        /// first object whose own active flag is off.
        /// </summary>
        private static string DescribeInactive(Canvas canvas)
        {
            if (canvas == null) return "no canvas";
            if (canvas.isActiveAndEnabled) return "canvas is live";
            if (!canvas.enabled) return "the Canvas COMPONENT is disabled";
            for (Transform t = canvas.transform; t != null; t = t.parent)
                if (!t.gameObject.activeSelf)
                    return $"first inactive object up the chain: '{t.name}' (parent '{(t.parent != null ? t.parent.name : "<scene root>")}')";
            // Reached when the component is enabled and every ancestor is active, yet
            // isActiveAndEnabled is still false.
            return "component enabled and every ancestor active, yet not live";
        }

        /// <summary>
        /// Counts a stage, then runs the body. Any exception is logged as a warning and swallowed,
        /// so Build carries on. Anything the body assigned before throwing stays assigned.
        /// </summary>
        private static void Step(string name, Action body)
        {
            Stage(name);
            try { body(); }
            catch (Exception e)
            {
                Debug.LogWarning($"[World] stage '{name}' FAILED - the rest of the world is "
                               + $"still being built.\n{e}");
            }
        }

        private static void ClearLobbyLeftovers()
        {
            // DestroyImmediate removes these at once, so the name sweep and Camera.allCameras
            // below no longer see them, and the new World built in this same frame never sits
            // alongside them.
            foreach (var p in UnityEngine.Object.FindObjectsByType<CharacterPreview3D>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                UnityEngine.Object.DestroyImmediate(p.gameObject);

            var previewNames = new[] { "CharacterPreviewScene", "CharacterPreviewCamera",
                                       "CharacterPreviewKeyLight", "CharacterPreviewFillLight" };
            // Catches preview objects by name, which covers ones that carry no CharacterPreview3D
            // component.
            foreach (var go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (previewNames.Contains(go.name))
                    UnityEngine.Object.DestroyImmediate(go);

            // Camera.allCameras lists only enabled cameras. Every one that draws to the screen is
            // switched off, and render-texture cameras are left alone. The world's own camera is
            // created later in Build, so it is not affected.
            foreach (var cam in Camera.allCameras)
                if (cam.targetTexture == null) cam.gameObject.SetActive(false);
        }

        /// <summary>
        /// Places one world_gate effect per gate of the current map under a "GateVisualizers"
        /// holder, each at its trigger's centre and 0.05 units above it.
        /// </summary>
        private static void BuildGateVisualizers(Transform parent)
        {
            var gates = RanGateTable.ForMap(GameSession.MapId);
            // A null or empty gate list creates no holder. A missing prefab leaves an empty
            // holder, because the check sits inside the loop.
            if (gates == null || gates.Count == 0) return;
            var holder = new GameObject("GateVisualizers");
            holder.transform.SetParent(parent, false);
            var prefab = RanMapBundles.Load<GameObject>("Effects/world_gate");
            foreach (var g in gates)
            {
                if (prefab == null) continue;
                var inst = UnityEngine.Object.Instantiate(prefab);
                inst.name = $"Gate {g.GateId} Area";
                inst.transform.SetParent(holder.transform, false);
                inst.transform.position = new Vector3(g.Trigger.center.x, g.Trigger.center.y + 0.05f, g.Trigger.center.z);
            }
        }

        /// <summary>
        /// envParent, envSpawn, envHasTerrain and NoBundleForThisMap are set by BuildEnvironment
        /// and read by UpgradeEnvironmentWhenReady, tying the later terrain swap to the root built
        /// last.
        /// </summary>
        private static Transform envParent;
        private static Vector3 envSpawn;
        private static bool envHasTerrain;
        /// <summary>
        /// Gates Enter's loading screen. It turns true once terrain is in place, or once the
        /// upgrade has decided this map has no usable bundle.
        /// </summary>
        public static bool EnvironmentReady => envHasTerrain || NoBundleForThisMap;
        private static bool NoBundleForThisMap;

        /// <summary>
        /// Warp-time bundle loader handed to the loading screen. It loads the stage bundles first,
        /// then, with lazy content on, releases the old world's pins, and only then loads this
        /// map's asset bundle.
        /// </summary>
        private static IEnumerator EnsureBundlesForMap()
        {
            yield return RanMapBundles.EnsureStage();
            if (RanLazyContent.Enabled)
            {
                // Release the old world's pins before this map's bundles load.
                WorldNet.ReleaseMobPinsForWarp();
                RanLazyContent.PreWarpRelease();
            }
            yield return RanMapBundles.Ensure(MapAsset);
        }

        /// <summary>
        /// Terrain upgrade coroutine. It exits early when terrain is already present, checking both
        /// before and after waiting for bundles, or when BuildEnvironment never ran. A missing
        /// bundle or terrain prefab sets NoBundleForThisMap, so EnvironmentReady still turns true
        /// and the player keeps the fallback plane. On success it gives the local player the nav
        /// mesh at its current position, removes the fallback plane and grid, and adds props,
        /// water, grass and placed effects. Lighting is not rebuilt: the fallback path in
        /// BuildEnvironment already added it.
        /// </summary>
        public static System.Collections.IEnumerator UpgradeEnvironmentWhenReady()
        {
            // Cleared at the start so a flag left by an earlier map cannot report the environment
            // ready while this map's bundles are still loading.
            NoBundleForThisMap = false;
            if (envHasTerrain) yield break;
            yield return RanMapBundles.EnsureStage();
            yield return RanMapBundles.Ensure(MapAsset);
            // Checked again after the yields, since a Build during the wait may have loaded
            // terrain directly.
            if (envHasTerrain) yield break;
            if (envParent == null) yield break;
            if (!RanMapBundles.Ready(MapAsset))
            {
                Debug.LogWarning($"[World] ไม่มีก้อนฉากของ '{MapAsset}' ยืนบนพื้นเปล่าต่อ");
                NoBundleForThisMap = true;
                yield break;
            }
            if (!TryBuildTerrain(envParent))
            {
                Debug.LogWarning($"[World] ยังหาพื้นของ '{MapAsset}' ไม่เจอ ยืนบนพื้นเปล่าต่อ");
                NoBundleForThisMap = true;
                yield break;
            }
            var nav = RanNavMesh.Load(MapAsset);
            var pm = PlayerMovement.LocalPlayer;
            // With no local player, the mesh is loaded but not applied; only a missing mesh is
            // marked on the page.
            if (nav != null && pm != null) pm.SetNavMesh(nav, pm.transform.position);
            else if (nav == null) RanPage.Mark("navmesh-late-null:" + MapAsset);

            // Removes only the fallback children by name. The Sun, the newly built terrain and
            // anything else under envParent stay.
            for (int i = envParent.childCount - 1; i >= 0; --i)
            {
                var c = envParent.GetChild(i);
                if (c.name == "Ground" || c.name == "GridOverlay") UnityEngine.Object.Destroy(c.gameObject);
            }
            // Set before props are added, so EnvironmentReady is already true even if one of the
            // builders below throws and ends the coroutine.
            envHasTerrain = true;
            BuildMapPieces(envParent);
            BuildMapWater(envParent);
            RanGrassField.Build(envParent, MapAsset);
            BuildPlacedEffects(envParent);
            Debug.Log($"[World] สลับพื้นเปล่าเป็นฉากจริงของ '{MapAsset}' แล้ว");
        }

        /// <summary>
        /// Returns null for every map asset without building anything.
        /// </summary>
        internal static GameObject ProbeBuildEnvironment(string mapAsset) => null;

        /// <summary>
        /// Resets the shared environment state for this build. With a terrain prefab, it adds
        /// terrain, props, water, grass, placed effects and lighting. Without one, it adds a large
        /// ground cube under the spawn, a reference grid and lighting, and leaves the rest to
        /// UpgradeEnvironmentWhenReady.
        /// </summary>
        private static void BuildEnvironment(Transform parent, Vector3 spawn)
        {
            envParent = parent;
            envSpawn = spawn;
            envHasTerrain = false;
            NoBundleForThisMap = false;
            if (TryBuildTerrain(parent))
            {
                envHasTerrain = true;
                BuildMapPieces(parent);
                BuildMapWater(parent);
                RanGrassField.Build(parent, MapAsset);
                BuildPlacedEffects(parent);
                BuildLighting(parent);
                return;
            }

            Debug.LogWarning($"[World] No terrain prefab for '{MapName}'; standing on the fallback plane. "
                           + "Run RAN Mobile > World > Build Terrain Prefab (All Maps).");

            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.layer = GroundLayer;
            ground.transform.SetParent(parent, false);
            // Centre 5 below the spawn with a height of 10 puts the top face exactly at spawn.y.
            // For example, a spawn at y 120 gives a centre at 115 and a top at 120.
            ground.transform.position = new Vector3(spawn.x, spawn.y - 5f, spawn.z);
            ground.transform.localScale = new Vector3(GroundSize, 10f, GroundSize);

            // Shader.Find returns null when a shader is not included, in which case the built-in
            // Standard shader is tried instead.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            mat.color = new Color(0.26f, 0.29f, 0.24f);
            ground.GetComponent<MeshRenderer>().sharedMaterial = mat;

            var grid = new GameObject("GridOverlay");
            grid.transform.SetParent(parent, false);
            DrawReferenceGrid(grid.transform, spawn);

            BuildLighting(parent);
        }

        /// <summary>
        /// Loads "World/&lt;asset&gt;_Terrain" from the map bundles and places it at the parent's
        /// origin. It applies the ground layer and mesh colliders to the whole hierarchy. Returns
        /// false only when the prefab is missing.
        /// </summary>
        private static bool TryBuildTerrain(Transform parent)
        {
            var prefab = RanMapBundles.LoadPrefab("World/" + MapAsset + "_Terrain");
            if (prefab == null) return false;

            var terrain = UnityEngine.Object.Instantiate(prefab, parent);
            terrain.name = MapAsset + "_Terrain";
            terrain.transform.localPosition = Vector3.zero;
            terrain.transform.localRotation = Quaternion.identity;
            // The negative X scale mirrors the terrain left to right; props and water are placed
            // with scale 1.
            terrain.transform.localScale    = new Vector3(-1f, 1f, 1f);
            EnsureGroundLayer(terrain, GroundLayer);
            Debug.Log($"[World] Loaded terrain '{MapName}' from prefab.");
            return true;
        }

        /// <summary>
        /// Props share the ground layer but cast no shadows. Every renderer is switched off for
        /// shadows, inactive ones included.
        /// </summary>
        private static void BuildMapPieces(Transform parent)
        {
            var prefab = RanMapBundles.LoadPrefab("World/" + MapAsset + "_Pieces");
            if (prefab == null)
            {
                Debug.Log($"[World] No map pieces for '{MapName}'; the map has no props. "
                        + $"Run pis_export.py, then RAN Mobile > Build Map Pieces.");
                return;
            }

            var pieces = UnityEngine.Object.Instantiate(prefab, parent);
            pieces.name = MapAsset + "_Pieces";
            pieces.transform.localPosition = Vector3.zero;
            pieces.transform.localRotation = Quaternion.identity;
            pieces.transform.localScale    = Vector3.one;
            // Unlike EnsureGroundLayer, this adds no MeshColliders, so props collide only where
            // the prefab already has colliders.
            SetLayerRecursive(pieces, GroundLayer);
            foreach (var r in pieces.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.Off;
            int meshes = pieces.GetComponentsInChildren<MeshFilter>(true).Length;
            Debug.Log($"[World] Loaded {meshes} placed object(s) for '{MapName}'.");
        }

        /// <summary>
        /// Optional: a map without a water prefab silently gets none, and water keeps the layers
        /// set in its prefab.
        /// </summary>
        private static void BuildMapWater(Transform parent)
        {
            var prefab = RanMapBundles.LoadPrefab("World/" + MapAsset + "_Water");
            if (prefab == null) return;
            var water = UnityEngine.Object.Instantiate(prefab, parent);
            water.name = MapAsset + "_Water";
            water.transform.localPosition = Vector3.zero;
            water.transform.localRotation = Quaternion.identity;
            water.transform.localScale = Vector3.one;
            int n = water.GetComponentsInChildren<MeshFilter>(true).Length;
            Debug.Log($"[World] Loaded {n} water surface(s) for '{MapName}'.");
        }

        /// <summary>
        /// Place the map's saved effects from the prefabs built by the
        /// 'RAN Mobile/Build Placed Effects' menu.
        ///
        /// The list lives in <see cref="RanEffectTable"/>.
        /// </summary>
        private static void BuildPlacedEffects(Transform parent)
            => BuildPlacedEffects(parent, GameSession.MapId);

        /// <summary>
        /// Instantiates one prefab per placement from "Effects/&lt;EffectName&gt;" under an
        /// "Effects" holder, using the placement's local position, rotation and scale. An empty
        /// table creates no holder.
        /// </summary>
        private static void BuildPlacedEffects(Transform parent, int mapId)
        {
            var placements = RanEffectTable.For(mapId);
            if (placements.Count == 0) return;

            var holder = new GameObject("Effects");
            holder.transform.SetParent(parent, false);

            int placed = 0;
            // A set, so an effect missing from many placements is listed once in the log.
            var missing = new HashSet<string>();
            foreach (var p in placements)
            {
                var prefab = RanMapBundles.Load<GameObject>("Effects/" + p.EffectName);
                if (prefab == null) { missing.Add(p.EffectName); continue; }

                var fx = UnityEngine.Object.Instantiate(prefab, holder.transform);
                // Named effect plus placement name, so two placements of the same effect stay
                // distinguishable in the hierarchy.
                fx.name = p.EffectName + " " + p.Name;
                fx.transform.localPosition = p.Position;
                fx.transform.localRotation = p.Rotation;
                fx.transform.localScale    = p.Scale;
                placed++;
            }

            // Runs after all instances are in place, so each effect gets the ground layer and,
            // where it has a bare mesh, a MeshCollider.
            EnsureGroundLayer(holder.gameObject, GroundLayer);
            Debug.Log($"[World] Placed {placed} effect(s) on map {mapId}.");

            if (missing.Count > 0)
                Debug.Log($"[World] No prefab yet for: {string.Join(", ", missing)}. "
                        + "Run 'RAN Mobile/Build Placed Effects'.");
        }

        /// <summary>
        /// Recursive over the whole hierarchy. A MeshCollider is added only where a MeshFilter has
        /// no Collider of any kind, so colliders already authored in the prefab are kept.
        /// </summary>
        private static void EnsureGroundLayer(GameObject go, int layer)
        {
            go.layer = layer;
            if (go.GetComponent<MeshFilter>() != null && go.GetComponent<Collider>() == null)
                go.AddComponent<MeshCollider>();
            foreach (Transform child in go.transform)
                EnsureGroundLayer(child.gameObject, layer);
        }

        /// <summary>
        /// Layer only; no colliders are added, unlike EnsureGroundLayer.
        /// </summary>
        private static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayerRecursive(child.gameObject, layer);
        }

        // ------------------------------------------------------------------ //
        // Lighting - the map's own sun direction and ambient/diffuse colours.
        // ------------------------------------------------------------------ //
        private const float SunIntensityScale = 0.55f;
        /// <summary>
        /// AmbientScale also scales the fixed fallback ambient in ApplyWorldLight and
        /// ClearCharacterLight, so all three stay consistent.
        /// </summary>
        private const float AmbientScale = 1.7f;

        // At night the daytime sun and ambient scales are lowered further, so
        // night reads clearly darker than day.
        private const float NightAmbientScale = 0.35f;
        private const float NightSunScale = 0.35f;

        // Shadow darkness for the directional sun, the same on every map.
        private const float ShadowStrength = 0.55f;

        /// <summary>
        /// Creates a shadow-casting directional "Sun" under the parent and sets trilight ambient
        /// mode. On maps without a cycle it applies the map's noon light once, with baseFact 1.
        /// Cycling maps start from the current clock's baseFact and get a RanDayNightDriver
        /// initialised with the same noon, night and sky inputs.
        /// </summary>
        private static void BuildLighting(Transform parent)
        {
            int mapId = GameSession.MapId;
            RanSunTable.Sun noon = RanSunTable.Noon(mapId);
            RanSunTable.Sun night = RanSunTable.Night(mapId);

            var sun = new GameObject("Sun");
            sun.transform.SetParent(parent, false);
            var light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            light.shadows = RanSoftLook.SunShadows;
            light.shadowStrength = ShadowStrength;

            RenderSettings.ambientMode = AmbientMode.Trilight;

            bool cycles = RanSunTable.Cycles(mapId);
            float baseFact = cycles ? RanDayNight.BaseFactNow : 1f;
            // The sky dome is found by type here, before Build creates this map's dome, so the
            // reference may be null.
            RanSkyDome sky = UnityEngine.Object.FindAnyObjectByType<RanSkyDome>();
            ApplyWorldLight(light, noon, night, sky, baseFact);

            if (cycles)
            {
                var driver = sun.AddComponent<RanDayNightDriver>();
                driver.Init(light, noon, night, sky);
                Debug.Log($"[World] map {mapId} runs the day/night cycle (Thai clock, "
                        + $"now baseFact {baseFact:F2} at {RanDayNight.ThaiHour:F1}h).");
            }
            else
            {
                Debug.Log($"[World] map {mapId} keeps a fixed daytime (no day/night cycle).");
            }
        }

        /// <summary>
        /// Drives the directional sun + RenderSettings ambient to a given night/day blend.
        /// baseFact 1.0 is the map's noon light, 0.0 its night light.
        /// </summary>
        internal static void ApplyWorldLight(Light light, RanSunTable.Sun noon, RanSunTable.Sun night, RanSkyDome sky, float baseFact)
        {
            // Clamped so out-of-range inputs behave as full night (0) or full noon (1).
            baseFact = Mathf.Clamp01(baseFact);
            RanSunTable.Sun cur = BlendSun(noon, night, baseFact);
            // The sun direction is used only when it is valid and not near zero length; otherwise
            // the fixed default light below applies.
            if (cur.Valid && cur.Direction.sqrMagnitude > 1e-4f)
            {
                light.transform.rotation = Quaternion.LookRotation(cur.Direction.normalized);
                Color d = cur.Diffuse;
                float maxC = Mathf.Max(d.r, Mathf.Max(d.g, d.b));
                if (maxC > 1e-3f)
                {
                    // The colour is normalised so its brightest channel is 1, and that peak moves
                    // into the intensity. For example, a diffuse of (0.8, 0.6, 0.4) gives a colour
                    // of (1, 0.75, 0.5) and a peak of 0.8.
                    light.color = new Color(d.r / maxC, d.g / maxC, d.b / maxC);
                    // Intensity is peak × 0.55 × Lerp(0.35, 1, baseFact). With a peak of 0.8 that
                    // is 0.44 at noon, 0.8×0.55×0.675 ≈ 0.297 at baseFact 0.5, and 0.154 at night.
                    light.intensity = maxC * SunIntensityScale * Mathf.Lerp(NightSunScale, 1f, baseFact);
                }
                else
                {
                    light.color = Color.white;
                    light.intensity = 1f;
                }
                // The ambient multiplier runs from 0.35 at night to 1.7 at noon; at baseFact 0.5
                // it is 1.025.
                float ambientBlend = Mathf.Lerp(NightAmbientScale, AmbientScale, baseFact);
                SetAmbient(cur.Ambient * ambientBlend);
            }
            else
            {
                // Default light, pointing down and slightly forward, with a warm white sun and a
                // fixed grey ambient, used when the map has no usable sun data.
                light.transform.rotation = Quaternion.LookRotation(new Vector3(-1f, -2f, 2f).normalized);
                light.color = new Color(1f, 0.97f, 0.92f);
                light.intensity = 1.15f;
                SetAmbient(new Color(0.34f, 0.33f, 0.31f) * AmbientScale);
            }

            RanSkyDome.ApplyDayFactor(baseFact);
            // With dayBlend 1 the character ambient comes out pure white whatever the map's
            // colours are.
            PublishCharacterLight(cur, dayBlend: 1f);
            PublishEffectLight(cur);
            RanSequenceEffect.NightAndDay = RanSunTable.Cycles(GameSession.MapId);
            // Strictly greater, so exactly 0.5 counts as lights on.
            RanSequenceEffect.LightsOff = baseFact > 0.5f;
        }

        private static void SetAmbient(Color ambient)
            => RenderSettings.ambientLight = ambient;

        // ------------------------------------------------------------------ //
        // Character and effect lighting, published as global shader properties.
        // ------------------------------------------------------------------ //
        private static readonly int FxLightDirId = Shader.PropertyToID("_RanFxLightDir");
        private static readonly int FxDiffuseId  = Shader.PropertyToID("_RanFxDiffuse");
        private static readonly int FxAmbientId  = Shader.PropertyToID("_RanFxAmbient");

        /// <summary>Publish the sun itself, for the effect shaders to light their
        /// own models by, with the same noon/night blend the world uses.</summary>
        private static void PublishEffectLight(RanSunTable.Sun cur)
        {
            Vector3 dir = cur.Valid && cur.Direction.sqrMagnitude > 1e-4f
                ? cur.Direction.normalized
                : new Vector3(-1f, -2f, 2f).normalized;
            Color diffuse = cur.Valid ? cur.Diffuse : new Color(1f, 0.97f, 0.92f);
            Color ambient = cur.Valid ? cur.Ambient : new Color(0.34f, 0.33f, 0.31f);

            Shader.SetGlobalVector(FxLightDirId, -dir);
            Shader.SetGlobalColor(FxDiffuseId, diffuse);
            Shader.SetGlobalColor(FxAmbientId, ambient);
        }

        /// <summary>
        /// If one side is invalid the other is returned unchanged, and if both are invalid the
        /// invalid noon comes back. Otherwise direction is slerped and colours lerped from night
        /// (0) to noon (1); at 0.25, for example, colours are 75% night and 25% noon.
        /// </summary>
        private static RanSunTable.Sun BlendSun(RanSunTable.Sun noon, RanSunTable.Sun night, float baseFact)
        {
            if (!night.Valid) return noon;
            if (!noon.Valid) return night;
            return new RanSunTable.Sun
            {
                Direction = Vector3.Slerp(night.Direction.normalized, noon.Direction.normalized, baseFact),
                Diffuse   = Color.Lerp(night.Diffuse, noon.Diffuse, baseFact),
                Ambient   = Color.Lerp(night.Ambient, noon.Ambient, baseFact),
                Valid     = true,
            };
        }

        /// <summary>
        /// Because amb is 1 and dif is 0, the diffuse vector is always (0, 0, 0, 1). The ambient is
        /// the authored ambient blended toward white by dayBlend, so at the default of 1 it is
        /// always white.
        /// </summary>
        private static void PublishCharacterLight(RanSunTable.Sun authored, float dayBlend = 1f)
        {
            Color noonA = authored.Valid ? authored.Ambient : new Color(0.34f, 0.33f, 0.31f);
            Color noonD = authored.Valid ? authored.Diffuse : Color.white;
            const float amb = 1f;
            const float dif = 0f;
            Color amb01 = Color.Lerp(noonA, Color.white, dayBlend) * amb;
            amb01.a = 1f;
            Color dif01 = Color.Lerp(noonD, Color.white, dayBlend) * dif;
            dif01.a = 1f;
            Shader.SetGlobalVector("_RanCharAmbient", new Vector4(amb01.r, amb01.g, amb01.b, 1f));
            Shader.SetGlobalVector("_RanCharDiffuse", new Vector4(dif01.r, dif01.g, dif01.b, 1f));
        }

        /// <summary>
        /// Does nothing until WorldNet exists. It writes the same white ambient and black diffuse
        /// that PublishCharacterLight yields at dayBlend 1.
        /// </summary>
        public static void RepublishCharacterLight()
        {
            if (WorldNet.Instance == null) return;
            Shader.SetGlobalVector("_RanCharAmbient", new Vector4(1f, 1f, 1f, 1f));
            Shader.SetGlobalVector("_RanCharDiffuse", new Vector4(0f, 0f, 0f, 1f));
        }

        /// <summary>
        /// Zeroes both character vectors and resets scene ambient to the fallback grey × 1.7, about
        /// (0.578, 0.561, 0.527).
        /// </summary>
        public static void ClearCharacterLight()
        {
            Shader.SetGlobalVector("_RanCharAmbient", Vector4.zero);
            Shader.SetGlobalVector("_RanCharDiffuse", Vector4.zero);
            SetAmbient(new Color(0.34f, 0.33f, 0.31f) * AmbientScale);
        }

        /// <summary>
        /// Draws 41 lines along each axis, 100 units apart from −2000 to +2000 around the spawn.
        /// They sit 0.4 above spawn height, just above the fallback plane's top face. All 82 line
        /// objects share one material.
        /// </summary>
        private static void DrawReferenceGrid(Transform parent, Vector3 spawn)
        {
            const float half = 2000f;
            var mat = new Material(Shader.Find("Sprites/Default"));
            for (int i = 0; i <= 40; i++)
            {
                float p = -half + i * 100f;
                CreateLine(parent, mat, new Vector3(spawn.x + p, spawn.y + 0.4f, spawn.z - half),
                                        new Vector3(spawn.x + p, spawn.y + 0.4f, spawn.z + half));
                CreateLine(parent, mat, new Vector3(spawn.x - half, spawn.y + 0.4f, spawn.z + p),
                                        new Vector3(spawn.x + half, spawn.y + 0.4f, spawn.z + p));
            }
        }

        /// <summary>
        /// Each line is a two-point world-space LineRenderer, 1.2 wide, white at 10% alpha, with no
        /// shadows cast or received.
        /// </summary>
        private static void CreateLine(Transform parent, Material material, Vector3 a, Vector3 b)
        {
            var line = new GameObject("GridLine");
            line.transform.SetParent(parent, false);
            var lr = line.AddComponent<LineRenderer>();
            lr.sharedMaterial = material;
            lr.widthMultiplier = 1.2f;
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            var c = new Color(1f, 1f, 1f, 0.10f);
            lr.endColor = c;
            lr.startColor = c;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.useWorldSpace = true;
        }

        // ------------------------------------------------------------------ //
        // Player character (assembled piece by piece)
        // ------------------------------------------------------------------ //

        private static GameObject BuildPlayer(Transform parent, Vector3 spawn)
        {
            // Real character from the in-game creation screen; fall back to
            // the first slot in standalone play.
            int sex        = GameSession.HasCharacter ? GameSession.Sex : 0;
            // Without a session character, the first slot's look is used: sex, class, face and
            // hair all default to 0.
            int classIndex = GameSession.HasCharacter ? GameSession.ClassIndex : 0;
            int face       = GameSession.HasCharacter ? GameSession.Face : 0;
            int hair       = GameSession.HasCharacter ? GameSession.Hair : 0;
            GameObject model;
            List<RanLazyContent.MissKey> selfMisses = null;
            // Assembly runs inside the lazy-content "self" scope, so assets that are not loaded
            // yet are recorded as misses instead of loaded on the spot.
            using (var scope = RanLazyContent.BeginScope("self"))
            {
                model = CharacterAssembler.Assemble(sex, classIndex, face, hair,
                                                    GameSession.WeaponMid, GameSession.UpperMid, GameSession.LowerMid,
                                                    GameSession.FootMid, GameSession.HairColor,
                                                    GameSession.UpperSid, GameSession.LowerSid,
                                                    GameSession.FootSid,  GameSession.WeaponSid,
                                                    RanVehicleClient.VehMid, RanVehicleClient.VehSid,
                                                    RanVehicleClient.IsRiding,
                                                    GameSession.HeadMid, GameSession.HeadSid,
                                                    GameSession.LookAt(3).Item1, GameSession.LookAt(3).Item2,
                                                    GameSession.HeldAt(6).AppearanceId.Item1,
                                                    GameSession.HeldAt(6).AppearanceId.Item2,
                                                    GameSession.LookAt(14).Item1, GameSession.LookAt(14).Item2,
                                                    null,
                                                    GameSession.WeaponLookMid,
                                                    GameSession.WeaponLookSid,
                                                    GameSession.FashionAt(15).Item1,
                                                    GameSession.FashionAt(15).Item2);
                // The misses are copied while the scope is still open, before the using block
                // disposes it.
                if (RanLazyContent.Enabled && scope.Count > 0)
                    selfMisses = new List<RanLazyContent.MissKey>(scope.Misses);
            }
            // Nothing has been created yet at this point, so a failed assembly leaves no Player
            // object behind.
            if (model == null) return null;

            var player = new GameObject("Player");
            player.tag = "Player";
            player.transform.SetParent(parent, false);
            player.transform.position = spawn;

            model.transform.SetParent(player.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.name = "Model";
            RanAirborneLift.Attach(player, GameSession.ChaNum);
            RanGradeGlow.Attach(player, RanGradeGlow.GradePack.FromGameSession());
            RanEffSkin.AttachSelf(player);

            // Capsule sized from the assembled model's own bounds.
            float height = MeasureHeight(model);
            // A model with no measurable body renderers returns 0 from MeasureHeight, and falls
            // back here to a height of 170.
            if (height <= 0.01f)
            {
                height = 170f;
                Debug.LogWarning("[World] Could not measure the character; using a default capsule height.");
            }

            var cc = player.AddComponent<CharacterController>();
            cc.height     = height;
            // Capsule values scale with height. At 170: radius max(1, 27.2) = 27.2, centre 85,
            // step offset max(0.3, 37.4) = 37.4, skin width max(0.01, 1.7) = 1.7.
            cc.radius     = Mathf.Max(1f, height * 0.16f);
            cc.center     = new Vector3(0f, height * 0.5f, 0f);
            cc.slopeLimit = 50f;
            cc.stepOffset = Mathf.Max(0.3f, height * 0.22f);
            cc.skinWidth  = Mathf.Max(0.01f, height * 0.01f);

            // An Animator already on the assembled model is reused rather than duplicated.
            var animator = model.TryGetComponent(out Animator existingAnimator) ? existingAnimator : model.AddComponent<Animator>();
            // Slot 6's ids are passed as the left-hand item when choosing the locomotion rig.
            var lookItem = GameSession.HeldAt(6);
            var weaponController = LoadLocomotionController(sex, GameSession.WeaponMid, GameSession.WeaponSid,
                                                            lookItem.MainId, lookItem.SubId,
                                                            RanVehicleClient.IsRiding, classIndex,
                                                            RanVehicleClient.VehMid, RanVehicleClient.VehSid);
            if (weaponController != null)
                animator.runtimeAnimatorController = weaponController;
            else
                Debug.LogWarning("[World] No locomotion controller found; run RAN Mobile > Build Locomotion Clips.");
            // With root motion off, animation clips never move the player transform themselves.
            animator.applyRootMotion = false;

            var movement = player.AddComponent<PlayerMovement>();
            movement.SetAnimator(animator);
            movement.ScaleTo(height);
            movement.SetGroundMask(1 << GroundLayer);

            // The nav mesh is loaded here and again in UpgradeEnvironmentWhenReady when terrain
            // arrives later.
            var nav = RanNavMesh.Load(MapAsset);
            if (nav != null)
            {
                movement.SetNavMesh(nav, player.transform.position);
                Debug.Log($"[World] Navigation mesh for '{MapName}': {nav.CellCount} cells; "
                        + "walking is bounded by the level's own walkable surface.");
            }
            else
            {
                Debug.Log($"[World] No navigation mesh exported for '{MapName}'; standing on "
                        + "terrain colliders. Run navmesh_export.py to add one.");
            }

            player.AddComponent<PlayerStateReporter>();

            var nameplate = PlayerNameplate.Attach(player, height,
                                                   GameSession.Name,
                                                   GameSession.School,
                                                   isLocal: true,
                                                   isGm: RanOuterState.IsGm,
                                                   gmTagText: RanOuterState.StaffTagText,
                                                   gmTagColor: RanOuterState.StaffTagColor);
            nameplate.SetRidingBoard(RanVehicleClient.IsRiding && RanVehicleClient.IsBoard);
            nameplate.SetTitle(RanTitleClient.MyTitleText());

            // Set only after a successful build; Build's later stages read it.
            MeasuredHeight = height;
            // When assets were missing, the player is redressed once the "self" content becomes
            // ready.
            if (selfMisses != null)
                RanLazyContent.WhenReady("self", selfMisses, player,
                                          WorldNet.ForceRedressSelf);
            return player;
        }

        /// <summary>
        /// Render height of an assembled character, from its renderers' bounds,
        /// with attached gear filtered out so the capsule hugs the body.
        /// </summary>
        public static float MeasureHeight(GameObject model)
        {
            var renderers = model.GetComponentsInChildren<Renderer>(true)
                                 .Where(r => (r is SkinnedMeshRenderer || r is MeshRenderer)
                                             && !IsUnderNamed(r.transform, model.transform, "Weapon")
                                             && !IsUnderNamed(r.transform, model.transform, "Vehicle")
                                             && !IsUnderNamed(r.transform, model.transform, "Headgear")
                                             && !IsUnderNamed(r.transform, model.transform, "Belt")
                                             && !IsUnderNamed(r.transform, model.transform, "BeltMoving"))
                                 .ToArray();
            if (renderers.Length == 0) return 0f;

            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            return bounds.size.y;
        }

        /// <summary>
        /// Checks the node itself and each ancestor below root. The root's own name never counts,
        /// so a model named "Weapon" does not exclude everything.
        /// </summary>
        private static bool IsUnderNamed(Transform node, Transform root, string name)
        {
            for (Transform t = node; t != null && t != root; t = t.parent)
                if (t.name == name) return true;
            return false;
        }

        /// <summary>
        /// The locomotion controller for a sex/weapon rig, named
        /// m-sub{n}-Locomotion / w-sub{n}-Locomotion.
        /// A rider gets the rig matching its vehicle when one exists, else the
        /// hoverboard rig; without either it keeps the weapon rig.
        /// </summary>
        internal static RuntimeAnimatorController LoadLocomotionController(int sex, int weaponMid, int weaponSid,
                                                                          int leftMid = 0, int leftSid = 0,
                                                                          bool riding = false, int classIndex = -1,
                                                                          int vehMid = 0, int vehSid = 0)
        {
            if (riding)
            {
                var riderSub = RanRiderRig.ForVehicle(vehMid, vehSid);
                if (riderSub != RanAniSubType.HoverBoard)
                {
                    string riderRigName = $"{(sex == 0 ? "m" : "w")}-sub{(int)riderSub}";
                    var riderController = RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + riderRigName + "-Locomotion");
                    if (riderController != null)
                    {
                        if (CharacterAssembler.LogDress)
                            Debug.Log($"[World] Loaded locomotion controller {riderRigName}-Locomotion "
                                    + $"(riding vehicle {vehMid}/{vehSid}, anim set a_?_{RanWeaponSubtype.AnimCode(riderSub)}_*).");
                        return riderController;
                    }
                    // The key packs subtype and sex as (sub << 1) | sex, e.g. subtype 5 with sex 1
                    // gives 11. With sex 0 or 1, each pair warns only once per process.
                    if (riderRigWarned.Add((int)riderSub << 1 | sex))
                        Debug.LogWarning($"[World] ไม่มี rig {riderRigName}-Locomotion (ชุด a_?_{RanWeaponSubtype.AnimCode(riderSub)}_*) - "
                                       + $"คนขี่ใช้ท่าบอร์ดไปก่อน รัน RAN Mobile > Build Vehicle Rider Rigs");
                }

                if (RanWeaponSubtype.HasRig(sex, RanAniSubType.HoverBoard))
                {
                    string boardName = $"{(sex == 0 ? "m" : "w")}-sub{(int)RanAniSubType.HoverBoard}";
                    var boardController = RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + boardName + "-Locomotion");
                    if (boardController != null)
                    {
                        if (CharacterAssembler.LogDress)
                            Debug.Log($"[World] Loaded locomotion controller {boardName}-Locomotion (riding, anim set a_?_board_*).");
                        return boardController;
                    }
                }
                else if (boardRigWarned.Add(sex))
                {
                    Debug.LogWarning($"[World] No board locomotion rig {(sex == 0 ? "m" : "w")}-sub{(int)RanAniSubType.HoverBoard}-Locomotion "
                                   + "(a_?_board_stay/walk/run/die); the rider keeps the weapon rig. "
                                   + "Run RAN Mobile > Build Locomotion Clips after adding RanAniSubType.HoverBoard.");
                }
            }

            // Resolve derives a subtype from the main weapon, the left-hand item and the class;
            // ForRig turns it into the subtype whose rig this sex has.
            var sub = RanWeaponSubtype.Resolve(weaponMid, weaponSid, leftMid, leftSid, classIndex);
            var rigSub = RanWeaponSubtype.ForRig(sex, sub);
            string prefix = sex == 0 ? "m" : "w";
            string name = $"{prefix}-sub{(int)rigSub}";
            var controller = RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + name + "-Locomotion");
            if (controller != null)
            {
                if (CharacterAssembler.LogDress)
                    Debug.Log($"[World] Loaded locomotion controller {name}-Locomotion "
                            + $"(weapon {weaponMid}/{weaponSid} -> {sub}"
                            + (sub != rigSub ? $", rig {rigSub}" : "")
                            + $", anim set a_{prefix}_{RanWeaponSubtype.AnimCode(rigSub)}_*).");
                return controller;
            }

            // The sub0 fallback can itself be null, in which case BuildPlayer logs that no
            // controller was found.
            string fallback = $"{prefix}-sub0";
            Debug.LogWarning($"[World] No locomotion controller {name}-Locomotion for weapon "
                           + $"{weaponMid}/{weaponSid} ({rigSub}); falling back to {fallback}. "
                           + "Run RAN Mobile > Build Locomotion Clips.");
            return RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + fallback + "-Locomotion");
        }

        /// <summary>
        /// The bundle path of the locomotion controller for this look, without
        /// loading it; null while riding.
        /// </summary>
        internal static string LocomotionPreloadPath(
            int sex,
            int weaponMid,
            int weaponSid,
            bool riding,
            int classIndex)
        {
            // The subtype comes from Resolve alone, with no left-hand ids and no ForRig step.
            if (riding) return null;
            var sub = RanWeaponSubtype.Resolve(weaponMid, weaponSid, 0, 0, classIndex);
            return $"Animations/{(sex == 0 ? "m" : "w")}-sub{(int)sub}-Locomotion";
        }

        // ------------------------------------------------------------------ //
        // Camera
        // ------------------------------------------------------------------ //

        private static ThirdPersonCamera BuildCamera(Transform parent)
        {
            // The MainCamera tag makes Camera.main return this camera; the AudioListener makes it
            // the point audio is heard from.
            var camGO = new GameObject("MainCamera", typeof(Camera), typeof(AudioListener));
            camGO.transform.SetParent(parent, false);
            camGO.tag = "MainCamera";

            var cam = camGO.GetComponent<Camera>();
            cam.clearFlags = CameraClearFlags.Skybox;
            cam.backgroundColor = new Color(0.16f, 0.20f, 0.28f);
            // A near plane of 5 and a far plane of 6000 match the large world units used
            // throughout, such as the 170-unit default character.
            cam.nearClipPlane = 5f;
            cam.farClipPlane = GroundSize;
            cam.fieldOfView = 55f;

            return camGO.AddComponent<ThirdPersonCamera>();
        }

        // ------------------------------------------------------------------ //
        // Touch controls
        // ------------------------------------------------------------------ //

        private static Canvas BuildTouchControls(Transform parent, PlayerMovement movement, CombatController combat, RanSkillEffects skillEffects)
        {
            // The name must stay "WorldCanvas": ShowUi looks up the canvas by exactly this name to
            // re-show it.
            var canvasGo = new GameObject("WorldCanvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(parent, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Screen-space overlay at sorting order 100, drawn over the 3D world and over overlay
            // canvases with a lower order.
            canvas.sortingOrder = 100;

            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 845f);
            // A match of 1 scales by height only. A 1080-tall screen gives a scale of 1080 / 845 ≈
            // 1.278, whatever its width.
            scaler.matchWidthOrHeight = 1f;

            if (UseMobileHud)
            {
                var hudVariant = RanHudMobile.Create(canvasGo.transform);
                var relay = canvasGo.AddComponent<JoystickRelay>();
                relay.Joystick = hudVariant.Joystick;
                relay.Movement = movement;

                // combat is null when its step failed; the attack button is then left without a
                // handler.
                if (combat != null) hudVariant.AttackButton.Pressed += combat.OnAttackButton;
                hudVariant.PickupPressed += () => RanPickup.PickUpNearest();

                var windows = RanHudWindows.Attach(hudVariant, canvasGo.transform);
                RanInventoryBinder.Attach(windows);
                RanConsumables.Attach(hudVariant);
                RanCardSlots.Attach(hudVariant);
                canvasGo.AddComponent<RanChatManager>();
                canvasGo.AddComponent<RanNpcPrompt>();
                RanEscMenu.Attach(canvasGo.transform);

                var bar = RanSkillBar.Attach(hudVariant);
                RanPcSkillBar.Attach(hudVariant, bar);
                RanHotkeys.Attach(hudVariant, windows);
                // Casts start effects only when the skill-effects step succeeded, and only then is
                // the auto bot told of a player action.
                bar.SkillCast += (mainId, subId, level, target, targetIsPlayer) =>
                {
                    if (skillEffects != null)
                    {
                        RanAutoBot.NotePlayerAction();
                        skillEffects.BeginCast(RanSkillTable.Get(mainId, subId), level, target, targetIsPlayer);
                    }
                };

                RanHudBinder.Attach(hudVariant);
                return canvas;
            }

            // Plain layout: a virtual joystick, an attack button when combat exists, and the basic
            // HUD.
            var joystick = VirtualJoystick.Create(canvasGo.transform, new Vector2(260f, 260f), 110f);
            var joystickRelay = canvasGo.AddComponent<JoystickRelay>();
            joystickRelay.Joystick = joystick;
            joystickRelay.Movement = movement;

            if (combat != null) BuildAttackButton(canvasGo.transform, combat);

            RanHud.Create(canvasGo.transform);

            return canvas;
        }

        /// <summary>
        /// Each frame it copies the joystick value into the movement input, or zero while the
        /// player's own stall is open, so the stall owner cannot walk away.
        /// </summary>
        private sealed class JoystickRelay : MonoBehaviour
        {
            public VirtualJoystick Joystick;
            public PlayerMovement Movement;

            private void Update()
            {
                if (Joystick == null || Movement == null) return;
                Movement.JoystickInput = RanMarketClient.MyStallOpen ? UnityEngine.Vector2.zero : Joystick.Value;
            }
        }

        /// <summary>
        /// A translucent red disc, 190 units square, anchored to the bottom-right corner at 120 in
        /// and 150 up, with an "ATK" label stretched over it. Clicks go straight to the combat
        /// handler.
        /// </summary>
        private static void BuildAttackButton(Transform canvas, CombatController combat)
        {
            var go = new GameObject("AttackButton",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            go.transform.SetParent(canvas, false);

            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-120f, 150f);
            rect.sizeDelta = new Vector2(190f, 190f);

            var image = go.GetComponent<Image>();
            image.sprite = UiCircle.Disc();
            image.type = Image.Type.Simple;
            image.color = new Color(0.85f, 0.22f, 0.2f, 0.55f);

            var button = go.GetComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(combat.OnAttackButton);

            var label = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            label.transform.SetParent(go.transform, false);
            var labelRect = label.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;

            var lbl = label.GetComponent<Text>();
            lbl.text = "ATK";
            lbl.alignment = TextAnchor.MiddleCenter;
            lbl.fontSize = 48;
            lbl.color = Color.white;
            // Uses an OS Arial font when no main font is set.
            lbl.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
        }

        // ------------------------------------------------------------------ //

        private static void EnsureEventSystem()
        {
            // Creates one only when none exists, so repeated builds never stack EventSystems; UI
            // input goes through the Input System module.
            if (UnityEngine.Object.FindAnyObjectByType<EventSystem>() != null) return;

            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<InputSystemUIInputModule>();
        }

        /// <summary>
        /// Realtime at the start of the last Build; −100 until the first build.
        /// </summary>
        public static float LastBuiltRealtime = -100f;
        /// <summary>
        /// Process-wide sets that keep each missing-rig warning to one log: board warnings are
        /// keyed by sex, rider warnings by subtype and sex.
        /// </summary>
        private static readonly HashSet<int> boardRigWarned = new HashSet<int>();
        private static readonly HashSet<int> riderRigWarned = new HashSet<int>();

        // ------------------------------------------------------------------ //
        // Unloads every now-unused asset a couple of frames after a world
        // teardown, instead of letting them pile up across map changes.
        // ------------------------------------------------------------------ //
        private sealed class AssetUnloader : MonoBehaviour
        {
            private bool queued;

            public void Schedule()
            {
                // Further teardowns while a sweep is pending are ignored, so quick successive
                // warps share one unload pass.
                if (queued) return;
                queued = true;
                StartCoroutine(Sweep());
            }

            private IEnumerator Sweep()
            {
                // Waiting two frames lets the deferred Destroy of the old root finish first, so
                // its assets count as unused when the unload runs.
                yield return null;
                yield return null;
                float started = Time.realtimeSinceStartup;
                yield return Resources.UnloadUnusedAssets();
                // Garbage collection runs after the unload, so managed memory freed by the
                // teardown is also reclaimed.
                GC.Collect();
                Debug.Log($"[World] Unloaded unused assets in {(Time.realtimeSinceStartup - started) * 1000f:N0} ms.");
                // Cleared only once the sweep has finished, so a teardown that arrives during the
                // unload is dropped rather than queued.
                queued = false;
            }
        }

        /// <summary>
        /// Created lazily by UnloadNextFrame and kept for the rest of the process.
        /// </summary>
        private static AssetUnloader unloadHost;
    }
}
