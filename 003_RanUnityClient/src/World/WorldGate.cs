using System;
using RanUnityClient.Network;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// The map's gates in play. While the character stands in an exit gate's trigger (from
    /// <see cref="RanGateTable"/>), or the server prompts one, an "enter" button shows on the world
    /// canvas; pressing it sends NET_MSG_GATE_ENTER { int gateId }. The server answers
    /// NET_MSG_MAP_CHANGE { int mapId, int gateId, float x, y, z }: the session takes the new map and
    /// spawn point and <see cref="MapChanged"/> rebuilds the world.
    /// NET_MSG_GATE_PROMPT { int gateId } shows the button for a gate the server says is in reach.
    /// </summary>
    public sealed class WorldGate : MonoBehaviour
    {
        /// <summary>Raised with the new map id once the session holds it.</summary>
        public static event Action<int> MapChanged;

        /// <summary>When 0 or more, the first exit gate leading to this map is entered without a press.</summary>
        public static int AutoEnterToMap = -1;

        private const float EnterCooldown = 2f;

        private GameObject button;
        private Text label;
        private int shownGate = -1;
        private int promptedGate = -1;
        private float promptedUntil;
        private float lastEnterAt = -99f;

        public static WorldGate Attach(Transform worldRoot, Canvas canvas)
        {
            var go = new GameObject("WorldGate");
            go.transform.SetParent(worldRoot, false);
            var gate = go.AddComponent<WorldGate>();
            if (canvas != null) gate.BuildButton(canvas.transform);
            return gate;
        }

        private void OnEnable()
        {
            if (PacketHandler.Instance != null) PacketHandler.Instance.OnPacketReceived += HandlePacket;
        }

        private void OnDisable()
        {
            if (PacketHandler.Instance != null) PacketHandler.Instance.OnPacketReceived -= HandlePacket;
        }

        private void OnDestroy()
        {
            if (button != null) Destroy(button);
        }

        private void HandlePacket(uint msgType, byte[] payload)
        {
            if (msgType == (uint)NetMsgType.NET_MSG_GATE_PROMPT)
            {
                if (payload == null || payload.Length < 4) return;
                promptedGate = BitConverter.ToInt32(payload, 0);
                promptedUntil = Time.time + 3f;
            }
            else if (msgType == (uint)NetMsgType.NET_MSG_MAP_CHANGE)
            {
                if (payload == null || payload.Length < 20) return;
                int mapId = BitConverter.ToInt32(payload, 0);
                int gateId = BitConverter.ToInt32(payload, 4);
                var pos = new Vector3(BitConverter.ToSingle(payload, 8), BitConverter.ToSingle(payload, 12),
                                      BitConverter.ToSingle(payload, 16));
                Debug.Log($"[Gate] moving to map {mapId} gate {gateId} at {pos}.");
                GameSession.SetDestination(mapId, gateId);
                GameSession.SetSpawnPosition(pos);
                MapChanged?.Invoke(mapId);
            }
        }

        private void Update()
        {
            int gate = GateUnderPlayer(out RanGateTable.Gate g);
            if (gate < 0 && promptedGate >= 0 && Time.time < promptedUntil) gate = promptedGate;

            if (gate >= 0 && g != null && AutoEnterToMap >= 0 && g.Destinations.ContainsKey(AutoEnterToMap))
            {
                Enter(gate);
                return;
            }
            if (gate != shownGate)
            {
                shownGate = gate;
                if (button != null) button.SetActive(gate >= 0);
                if (label != null && gate >= 0) label.text = Tr.T("เข้าประตู");
            }
        }

        private static int GateUnderPlayer(out RanGateTable.Gate found)
        {
            found = null;
            var me = PlayerMovement.LocalPlayer;
            if (me == null) return -1;
            Vector3 p = me.transform.position;
            foreach (RanGateTable.Gate g in RanGateTable.ForMap(GameSession.MapId))
            {
                if (!g.IsExit) continue;
                Bounds b = g.Trigger;
                // The box is tested on the ground plane; its height only centres the marker.
                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) continue;
                found = g;
                return g.GateId;
            }
            return -1;
        }

        private void Enter(int gateId)
        {
            if (Time.time - lastEnterAt < EnterCooldown) return;
            lastEnterAt = Time.time;
            var net = NetworkManager.Instance;
            if (net == null || !net.IsConnected) return;
            net.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_GATE_ENTER, BitConverter.GetBytes(gateId)));
            Debug.Log($"[Gate] entering gate {gateId} of map {GameSession.MapId}.");
        }

        private void BuildButton(Transform canvas)
        {
            button = new GameObject("GateButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            button.transform.SetParent(canvas, false);
            var rt = (RectTransform)button.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.3f);
            rt.sizeDelta = new Vector2(220f, 64f);
            var image = button.GetComponent<Image>();
            image.color = new Color(0.15f, 0.45f, 0.85f, 0.85f);
            button.GetComponent<Button>().onClick.AddListener(() => { if (shownGate >= 0) Enter(shownGate); });

            var textGo = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            textGo.transform.SetParent(button.transform, false);
            var trt = (RectTransform)textGo.transform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = trt.offsetMax = Vector2.zero;
            label = textGo.GetComponent<Text>();
            label.font = RanFont.Main;
            label.fontSize = 26;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            label.text = Tr.T("เข้าประตู");
            button.SetActive(false);
        }
    }
}
