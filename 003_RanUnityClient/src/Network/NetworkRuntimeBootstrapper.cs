using RanUnityClient.Assets;
using RanUnityClient.Data;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Network
{
    public static class NetworkRuntimeBootstrapper
    {
        /// <summary>
        /// Forces the client into landscape before any scene loads: the play
        /// surface is landscape and a portrait window would crop it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void EnforceLandscapeEarly()
        {
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            Screen.orientation = ScreenOrientation.LandscapeLeft;
            // At 60 fps a frame lasts about 16.7 ms, so the 4 ms packet budget is roughly a
            // quarter of it.
            Application.targetFrameRate = 60;
            // Keep the screen awake while the client runs.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureRuntimeObjects()
        {
            // NetworkManager comes before PacketHandler, because PacketHandler.Start subscribes
            // only if NetworkManager.Instance exists by then.
            var net = EnsureComponent<NetworkManager>("NetworkManager");
            RanConnectionWatch.Ensure();
            RanBatterySaver.Ensure();
            RanUnfocusedThrottle.Ensure();

            // Forced, not only when the default still holds, so a stored address
            // never wins over the direct endpoint.
            net.serverIp = "127.0.0.1";
            net.serverPort = 6001;

            EnsureComponent<RccReader>("RccReader");
            EnsureComponent<DataManager>("DataManager");
            var packetHandler = EnsureComponent<PacketHandler>("PacketHandler");
            // Must be co-located with PacketHandler, otherwise nothing ever answers
            // the server heartbeat and the connection is reaped.
            if (packetHandler.GetComponent<HeartbeatHandler>() == null)
                packetHandler.gameObject.AddComponent<HeartbeatHandler>();
            EnsureComponent<CreateCharacterClient>("CreateCharacterClient");
        }

        private static T EnsureComponent<T>(string objectName) where T : Component
        {
            // An existing active instance anywhere wins, whatever its object name. Otherwise an
            // object with the given name is reused before a new one is created.
            var existing = Object.FindAnyObjectByType<T>();
            if (existing != null) return existing;

            var runtimeObject = GameObject.Find(objectName) ?? new GameObject(objectName);
            var component = runtimeObject.GetComponent<T>();
            if (component == null)
                component = runtimeObject.AddComponent<T>();
            return component;
        }
    }
}
