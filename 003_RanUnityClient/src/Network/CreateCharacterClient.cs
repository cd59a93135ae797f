using System;
using UnityEngine;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Sends CHA_NEW and reports its answer (CHA_NEW_FB), and tells when the server has
    /// finished sending the character list (LOBBY_CHARINFO_AC_END).
    /// </summary>
    public class CreateCharacterClient : MonoBehaviour
    {
        private const uint MsgCreateAnswer = (uint)NetMsgType.NET_MSG_CHA_NEW_FB;
        private const uint MsgListEnd = (uint)NetMsgType.NET_MSG_LOBBY_CHARINFO_AC_END;

        public static CreateCharacterClient Instance { get; private set; }

        public event Action<CreateCharacterResult> OnCreateSucceeded;
        /// <summary>Carries the message to show: the local rule that failed or the server's reason.</summary>
        public event Action<string> OnCreateFailed;
        public event Action OnCharacterListComplete;

        private bool subscribed;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            if (PacketHandler.Instance != null)
            {
                PacketHandler.Instance.OnPacketReceived += HandlePacket;
                subscribed = true;
            }
            else
            {
                Debug.LogError("[CreateCharacterClient] PacketHandler.Instance is missing.");
            }
        }

        private void OnDestroy()
        {
            if (subscribed && PacketHandler.Instance != null)
                PacketHandler.Instance.OnPacketReceived -= HandlePacket;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Checks the name locally first; a name the rules refuse is reported through
        /// OnCreateFailed and nothing is sent.
        /// </summary>
        public void RequestCreateCharacter(int classIndex, ushort school, ushort face, ushort hair, ushort hairColor, ushort sex, string characterName)
        {
            CharacterNameValidator.NameError error = CharacterNameValidator.Validate(characterName, true);
            if (error != CharacterNameValidator.NameError.None)
            {
                OnCreateFailed?.Invoke(CharacterNameValidator.DescribeError(error));
                return;
            }
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected)
            {
                OnCreateFailed?.Invoke(Tr.T("ไม่ได้เชื่อมต่อกับเซิร์ฟเวอร์"));
                return;
            }
            // BuildCreateCharacter returns the whole framed packet, header and CRC included.
            byte[] packet = CreateCharacterPackets.BuildCreateCharacter(classIndex, school, face, hair, hairColor, sex,
                CharacterNameValidator.Normalize(characterName));
            NetworkManager.Instance.SendData(packet);
        }

        private void HandlePacket(uint msgType, byte[] payload)
        {
            if (msgType == MsgListEnd)
            {
                OnCharacterListComplete?.Invoke();
                return;
            }
            if (msgType != MsgCreateAnswer) return;

            if (!CreateCharacterPackets.TryParseCreateCharacterResult(payload, out CreateCharacterResult result))
            {
                OnCreateFailed?.Invoke(Tr.F("ไม่ทราบสาเหตุ (code {0})", -1));
                return;
            }
            if (result.IsSuccess) OnCreateSucceeded?.Invoke(result);
            else OnCreateFailed?.Invoke(result.DescribeResult());
        }
    }
}
