/*
 * Builds the fixed 60-byte little-endian create-character request, decodes the server's
 * variable-length reply into CreateCharacterResult with a localized message, and provides an
 * on-screen test panel. BuildCreateCharacter fills a zeroed buffer at fixed offsets and then
 * appends a CRC over everything before it, so the order of writes matters.
 * TryParseCreateCharacterResult reads only the fields that fit in the payload it is given. The
 * test harness can validate a name locally, dump built bytes, or hand the request to
 * CreateCharacterClient, whose events it subscribes to in Start.
 */
using System;
using System.Text;
using UnityEngine;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Decoded SERVER-&gt;CLIENT CHA_NEW_FB reply.
    /// Payload layout: result(4) | chaNum(4) | remainingSlots(2) |
    /// canCreateExtreme(1) | isActor(1) | isJumping(1) | reason(1) | reasonLevel(2).
    /// Shorter replies leave the trailing fields at their defaults.
    /// </summary>
    public struct CreateCharacterResult
    {
        /// <summary>
        /// Raw result code from payload offset 0; Code and IsSuccess both derive from it.
        /// </summary>
        public int Result;
        public int CharacterDbNumber;
        public ushort RemainingSlots;
        public bool CanCreateExtreme;
        /// <summary>
        /// Stays 0 unless the payload is at least 16 bytes, and 0 selects the generic slots-full
        /// message below.
        /// </summary>
        public int Reason;
        public int ReasonLevel;

        public bool IsActor;

        public bool IsJumping;

        /// <summary>
        /// Plain cast with no range check, so a number that matches no named member still converts
        /// and lands in the default branch of DescribeResult.
        /// </summary>
        public CreateCharacterCode Code
        {
            get { return (CreateCharacterCode)Result; }
        }

        public bool IsSuccess
        {
            get { return Result == (int)CreateCharacterCode.Ok; }
        }

        public string DescribeResult()
        {
            switch (Code)
            {
                case CreateCharacterCode.Ok:              return Tr.T("สร้างตัวละครสำเร็จ");
                case CreateCharacterCode.DuplicateName:   return Tr.T("มีชื่อนี้อยู่แล้ว");
                case CreateCharacterCode.BadLength:       return Tr.T("ชื่อต้องยาว 4-16 ตัวอักษร");
                // Only SlotsFull consults Reason: 1 and 2 name the level requirement from
                // ReasonLevel, and any other value, including 0 from a short reply, gives the
                // generic cap message.
                case CreateCharacterCode.SlotsFull:
                    // reason disambiguates the two caps.
                    switch (Reason)
                    {
                        case 1:  return Tr.F("สาย Extreme สร้างได้เมื่อบัญชีนี้มีตัวละครเลเวล {0} ขึ้นไปแล้ว", ReasonLevel);
                        case 2:  return Tr.F("สาย Actor สร้างได้เมื่อบัญชีนี้มีตัวละครเลเวล {0} ขึ้นไปแล้ว", ReasonLevel);
                        default: return Tr.T("สร้างตัวละครได้ครบจำนวนสูงสุดแล้ว");
                    }
                case CreateCharacterCode.SystemError:     return Tr.T("เกิดข้อผิดพลาดของระบบ หรือชื่อไม่ได้รับอนุญาต");
                case CreateCharacterCode.ThaiCharError:   return Tr.T("รูปแบบตัวอักษรภาษาไทยไม่ถูกต้อง");
                case CreateCharacterCode.VietnamCharError:return Tr.T("รูปแบบตัวอักษรภาษาเวียดนามไม่ถูกต้อง");
                case CreateCharacterCode.BadName:         return Tr.T("ชื่อนี้ใช้ไม่ได้ - ใช้ได้เฉพาะตัวอักษรไทย อังกฤษ และตัวเลขเท่านั้น");
                case CreateCharacterCode.BadNameKorea:    return Tr.T("ชื่อนี้ไม่สามารถใช้ได้");
                case CreateCharacterCode.BadNameWb:       return Tr.T("ชื่อนี้ใช้ไม่ได้ - ห้ามมีคำว่า GM ในชื่อ");
                case CreateCharacterCode.GmRestricted:    return Tr.T("บัญชี GM ไม่สามารถสร้างตัวละครได้");
                // Unknown codes keep their raw number in the message so they can be matched
                // against server logs.
                default:                                  return Tr.F("ไม่ทราบสาเหตุ (code {0})", Result);
            }
        }
    }

    /// <summary>
    /// Builder/decoder for RAN's create-character packets. Kept free of
    /// session state so it can be reused by the UI.
    /// </summary>
    public static class CreateCharacterPackets
    {
        public const int ChrIdLength = 33;
        public const int NameBufferSize = 34;
        /// <summary>
        /// Field offsets: size at 0, message type at 4, class at 8, the five ushorts at 12 to 21,
        /// name at 22 to 55, CRC at 56. The offsets in BuildCreateCharacter are hard-coded and must
        /// change with this sum.
        /// </summary>
        public const int NewChaSize = 4 + 4 + 4 + 2 * 5 + NameBufferSize + 4; // 60
        public const int NewChaCrcSize = NewChaSize - 4; // 56

        public const int NameInputLimit = 16;

        public static byte[] BuildCreateCharacter(
            int classIndex,
            ushort school,
            ushort face,
            ushort hair,
            ushort hairColor,
            ushort sex,
            string characterName)
        {
            // A new array is zero-filled, which supplies the name padding and terminator without
            // explicit writes.
            byte[] packet = new byte[NewChaSize];

            // The first field is the total packet length in bytes, here 60.
            WriteUInt32(packet, 0, NewChaSize);
            WriteUInt32(packet, 4, (uint)NetMsgType.NET_MSG_CHA_NEW);
            WriteInt32(packet, 8, classIndex);
            WriteUInt16(packet, 12, school);
            WriteUInt16(packet, 14, face);
            WriteUInt16(packet, 16, hair);
            WriteUInt16(packet, 18, hairColor);
            WriteUInt16(packet, 20, sex);
            WriteFixedString(packet, 22, characterName, NameBufferSize);

            // The CRC covers bytes 0 to 55, so it must be computed after every field is written;
            // any write after this line would make the checksum stale.
            uint crc = RanCrc32.Compute(packet, 0, NewChaCrcSize);
            WriteUInt32(packet, NewChaCrcSize, crc);
            return packet;
        }

        public static bool TryParseCreateCharacterResult(byte[] payload, out CreateCharacterResult result)
        {
            // Assigned first so a false return still leaves the out value all zeros and false.
            result = default(CreateCharacterResult);
            // Fewer than 4 bytes cannot hold even the result code, so the reply is rejected rather
            // than partly decoded.
            if (payload == null || payload.Length < 4)
            {
                Debug.LogError("[RAN Net] CHA_NEW_FB payload too short: " + (payload != null ? payload.Length : 0));
                return false;
            }

            result.Result = BitConverter.ToInt32(payload, 0);
            // Each trailing field is read only when all of its bytes are present. For example, a
            // 10-byte payload fills Result, CharacterDbNumber and RemainingSlots, and leaves the
            // three flags false and Reason 0.
            if (payload.Length >= 8) result.CharacterDbNumber = BitConverter.ToInt32(payload, 4);
            if (payload.Length >= 10) result.RemainingSlots = BitConverter.ToUInt16(payload, 8);
            if (payload.Length >= 11) result.CanCreateExtreme = payload[10] != 0;
            if (payload.Length >= 12) result.IsActor = payload[11] != 0;
            if (payload.Length >= 13) result.IsJumping = payload[12] != 0;
            // Reason and ReasonLevel are gated together at 16 bytes, so a 14- or 15-byte payload
            // leaves both at 0.
            if (payload.Length >= 16)
            {
                result.Reason = payload[13];
                result.ReasonLevel = BitConverter.ToUInt16(payload, 14);
            }
            return true;
        }

        /// <summary>
        /// Writes the least significant byte first, for example 60 becomes 3C 00 00 00.
        /// </summary>
        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset++] = (byte)(value & 0xff);
            buffer[offset++] = (byte)((value >> 8) & 0xff);
            buffer[offset++] = (byte)((value >> 16) & 0xff);
            buffer[offset] = (byte)((value >> 24) & 0xff);
        }

        private static void WriteInt32(byte[] buffer, int offset, int value)
        {
            // The unchecked cast keeps the two's-complement bits, so -1 is written as FF FF FF FF.
            WriteUInt32(buffer, offset, unchecked((uint)value));
        }

        /// <summary>
        /// Writes the low byte first, matching the little-endian order of WriteUInt32.
        /// </summary>
        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset++] = (byte)(value & 0xff);
            buffer[offset] = (byte)((value >> 8) & 0xff);
        }

        private static void WriteFixedString(byte[] buffer, int offset, string value, int fieldSize)
        {
            // A null or empty name leaves the whole field as zeros from the fresh buffer.
            if (string.IsNullOrEmpty(value)) return;

            byte[] bytes = RanThaiText.GetBytes(value);
            // At most 33 encoded bytes are copied, so byte 34 of the field stays zero as the
            // terminator. A longer encoded name is truncated without any error.
            int count = Math.Min(bytes.Length, fieldSize - 1); // reserve terminator
            Array.Copy(bytes, 0, buffer, offset, count);
        }
    }

    /// <summary>
    /// Scene-local status UI for testing create-character against a server.
    /// Add this to any test scene alongside NetworkManager.
    /// </summary>
    public class CreateCharacterTestHarness : MonoBehaviour
    {
        /// <summary>
        /// Connection target used only by the Connect button.
        /// </summary>
        [Header("Server")]
        public string serverIp = "127.0.0.1";
        public int serverPort = 6001;

        [Header("Character")]
        public string characterName = "TestHero";
        public int classIndex;
        public ushort school;
        public ushort face;
        public ushort hair;
        public ushort hairColor;
        public ushort sex;

        /// <summary>
        /// Redrawn by OnGUI every frame, so event handlers only need to update this value.
        /// </summary>
        private string lastStatus = "idle";

        private void Start()
        {
            // The handlers are attached only if the client already exists when Start runs. A
            // client created later is not hooked, and results would not reach the status line.
            if (CreateCharacterClient.Instance != null)
            {
                CreateCharacterClient.Instance.OnCreateSucceeded += r =>
                    SetStatus(string.Format("SUCCESS chaNum={0} remain={1}", r.CharacterDbNumber, r.RemainingSlots));
                CreateCharacterClient.Instance.OnCreateFailed += msg =>
                    SetStatus("FAILED: " + msg);
                CreateCharacterClient.Instance.OnCharacterListComplete += () =>
                    SetStatus("character list complete");
            }
        }

        private void SetStatus(string s)
        {
            lastStatus = s;
            Debug.Log("[RAN Test] " + s);
        }

        private void OnGUI()
        {
            // Fixed 420x320 box at the top-left of the screen; all controls below must stay
            // between Begin and EndArea.
            GUILayout.BeginArea(new Rect(10, 10, 420, 320), GUI.skin.box);
            GUILayout.Label("RAN create-character test");

            // NetworkManager may be absent in the scene, so this shows false instead of throwing.
            bool connected = NetworkManager.Instance != null && NetworkManager.Instance.IsConnected;
            GUILayout.Label(string.Format("connected: {0}", connected));
            GUILayout.Label("status: " + lastStatus);
            GUILayout.Space(6);

            GUILayout.Label("name:");
            characterName = GUILayout.TextField(characterName);
            GUILayout.Space(6);

            if (GUILayout.Button("1. Connect"))
            {
                if (NetworkManager.Instance != null)
                {
                    // The status is only set to connecting here; the label above reflects
                    // IsConnected on later frames.
                    NetworkManager.Instance.ConnectToServer(serverIp, serverPort);
                    SetStatus("connecting...");
                }
            }

            // Local name check needs no network, so a local rejection can be
            // told apart from a server-side one.
            if (GUILayout.Button("2. Validate name only (no send)"))
            {
                var err = CharacterNameValidator.Validate(characterName, true);
                SetStatus(err == CharacterNameValidator.NameError.None
                    ? "name OK"
                    : string.Format("name rejected: {0} - {1}", err, CharacterNameValidator.DescribeError(err)));
            }

            // Builds the packet and logs it without a connection.
            if (GUILayout.Button("3. Dump packet bytes (no send)"))
            {
                // The dumped bytes use the normalized name, so they show what the builder receives
                // after normalization rather than the raw text field.
                byte[] packet = CreateCharacterPackets.BuildCreateCharacter(
                    classIndex, school, face, hair, hairColor, sex,
                    CharacterNameValidator.Normalize(characterName));
                Debug.Log(string.Format("[RAN Test] {0} bytes: {1}",
                    packet.Length, BitConverter.ToString(packet).Replace("-", "")));
                SetStatus(string.Format("dumped {0} bytes to console", packet.Length));
            }

            // The request returns immediately; success or failure arrives later through the events
            // subscribed in Start.
            if (GUILayout.Button("4. Send CHA_NEW"))
            {
                if (CreateCharacterClient.Instance == null)
                {
                    SetStatus("CreateCharacterClient missing");
                }
                else
                {
                    SetStatus("sending...");
                    CreateCharacterClient.Instance.RequestCreateCharacter(
                        classIndex, school, face, hair, hairColor, sex, characterName);
                }
            }

            GUILayout.EndArea();
        }
    }
}
