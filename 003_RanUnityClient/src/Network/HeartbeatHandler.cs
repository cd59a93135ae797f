using UnityEngine;
using RanUnityClient.World;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Connection keepalive: answer the server's heartbeat ping so it never
    /// drops a healthy client.
    ///
    /// The answer carries a fixed all-zero 13-byte key.
    /// </summary>
    public class HeartbeatHandler : MonoBehaviour
    {
        private const int EncryptKeyBufferSize = 13;
        internal const uint MsgHeartbeat = 160u;
        internal const uint MsgHeartbeatAnswer = 161u;

        void Start()
        {
            // Subscribing in Start rather than Awake lets the PacketHandler singleton finish its
            // Awake first. If it is still missing, this component never subscribes and nothing in
            // it runs until it is re-enabled.
            if (PacketHandler.Instance == null)
            {
                Debug.LogError("[HeartbeatHandler] PacketHandler.Instance is missing.");
                return;
            }
            PacketHandler.Instance.OnPacketReceived += HandlePacket;
        }

        void OnDestroy()
        {
            if (PacketHandler.Instance != null)
                PacketHandler.Instance.OnPacketReceived -= HandlePacket;
        }

        private void HandlePacket(uint msgType, byte[] payload)
        {
            // Every other message type is ignored.
            if (msgType != MsgHeartbeat) return;
            AnswerNow();
        }

        /// <summary>
        /// Answer the server's ping unconditionally. If the reply waited on the
        /// main-thread drain, a stalled frame could delay it past the server's
        /// grace window and get a healthy player dropped. The reply carries an
        /// all-zero 13-byte key.
        /// </summary>
        public static void AnswerNow()
        {
            // With no live connection the ping goes unanswered, and nothing is queued for later.
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected) return;
            byte[] key = new byte[EncryptKeyBufferSize]; // zero
            // The reply is the 8-byte header plus the 13-byte payload, 21 bytes in all.
            byte[] resp = PacketHandler.CreatePacket(MsgHeartbeatAnswer, key);
            NetworkManager.Instance.SendData(resp);
            Debug.Log("[Heartbeat] Answer sent.");
        }
    }
}
