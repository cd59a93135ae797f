using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Tells the server where the own character is. While the body moves, at most every
    /// <see cref="SendInterval"/> seconds, and once when it stops, it sends
    /// NET_MSG_GCTRL_MOVESTATE { float x, y, z, float speed, byte run } (17 bytes). The server
    /// broadcasts NET_MSG_PLAYER_MOVE_BRD { int chaNum, x, y, z, speed, byte run } to the players
    /// around and back to this one; the echo of the own ChaNum is kept as
    /// <see cref="ServerPosition"/>.
    /// </summary>
    public sealed class PlayerStateReporter : MonoBehaviour
    {
        public const float SendInterval = 0.1f;
        /// <summary>Smaller moves are not worth a packet.</summary>
        public const float MinTravel = 0.5f;

        public static PlayerStateReporter Instance { get; private set; }

        /// <summary>The position the server last echoed for this character.</summary>
        public static Vector3 ServerPosition { get; private set; }
        public static bool HasServerPosition { get; private set; }
        public static int SentCount { get; private set; }

        private PlayerMovement movement;
        private Vector3 lastSent;
        private bool sentOnce;
        private bool wasMoving;
        private float nextSendAt;

        private void Awake()
        {
            Instance = this;
            movement = GetComponent<PlayerMovement>();
            HasServerPosition = false;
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
            if (Instance == this) Instance = null;
        }

        private void HandlePacket(uint msgType, byte[] payload)
        {
            if (msgType != (uint)NetMsgType.NET_MSG_PLAYER_MOVE_BRD || payload == null || payload.Length < 16) return;
            if (BitConverter.ToInt32(payload, 0) != GameSession.ChaNum) return;
            ServerPosition = new Vector3(BitConverter.ToSingle(payload, 4), BitConverter.ToSingle(payload, 8),
                                         BitConverter.ToSingle(payload, 12));
            HasServerPosition = true;
        }

        private void LateUpdate()
        {
            float now = Time.time;
            Vector3 pos = transform.position;
            float speed = movement != null ? movement.CurrentSpeed : 0f;
            bool moving = speed > 0.01f;

            // The first report places the character; a stop is reported at once so others see it halt.
            bool stopped = wasMoving && !moving;
            wasMoving = moving;
            if (sentOnce && !stopped)
            {
                if (now < nextSendAt) return;
                if ((pos - lastSent).sqrMagnitude < MinTravel * MinTravel) return;
            }
            Send(pos, moving ? speed : 0f, movement != null && movement.IsRunning);
            lastSent = pos;
            sentOnce = true;
            nextSendAt = now + SendInterval;
        }

        private static void Send(Vector3 pos, float speed, bool run)
        {
            var net = NetworkManager.Instance;
            if (net == null || !net.IsConnected) return;
            var body = new byte[17];
            BitConverter.GetBytes(pos.x).CopyTo(body, 0);
            BitConverter.GetBytes(pos.y).CopyTo(body, 4);
            BitConverter.GetBytes(pos.z).CopyTo(body, 8);
            BitConverter.GetBytes(speed).CopyTo(body, 12);
            body[16] = (byte)(run ? 1 : 0);
            net.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_GCTRL_MOVESTATE, body));
            SentCount++;
        }
    }
}
