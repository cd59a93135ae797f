using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The chat: sends what the player types on the channel of the chat tab (or of a slash
    /// command), shows the server's chat lines in the HUD's chat log and over the speaker's head,
    /// and prints the client's own notices as system lines. It lives on the world canvas beside
    /// the HUD.
    ///
    /// Wire (little-endian, str = u16 byte length + UTF-8):
    ///   NET_MSG_CHAT_LINK (client)    i32 chat type, str whisper target, str text
    ///   NET_MSG_CHAT_LINK_FB (server) i32 chat type, i32 speaker ChaNum, str speaker name,
    ///                                 str text, str whisper target; then u8 link count and per link
    ///                                 i32 mid, i32 sid, u16 start, u16 length (in the text)
    ///   NET_MSG_CHAT_PRIVATE_FAIL     str target: the whisper found no such player online
    /// The chat type numbers are RanPlayerReportClient.NetTypeOf's.
    /// </summary>
    public sealed class RanChatManager : MonoBehaviour
    {
        public const int MaxLength = 200;

        public static RanChatManager Instance { get; private set; }

        /// <summary>The channel that a plain line goes to.</summary>
        public RanChatType SendType { get; private set; } = RanChatType.Normal;
        /// <summary>Whom a whisper goes to while SendType is Private.</summary>
        public string WhisperTarget { get; private set; } = string.Empty;
        /// <summary>The last player who whispered to us (for /r).</summary>
        public string LastWhisperFrom { get; private set; } = string.Empty;

        private RanHudMobile hookedHud;
        private PacketHandler hookedHandler;

        private void Awake()
        {
            Instance = this;
        }

        private void OnEnable()
        {
            Hook();
        }

        private void Start()
        {
            Hook();
            RefreshLabel();
        }

        private void Update()
        {
            // The HUD or the packet handler may be rebuilt after this component; follow them.
            if (hookedHud != RanHudMobile.Instance || hookedHandler != PacketHandler.Instance) Hook();
        }

        private void OnDisable()
        {
            Unhook();
        }

        private void OnDestroy()
        {
            Unhook();
            if (Instance == this) Instance = null;
        }

        private void Hook()
        {
            Unhook();
            hookedHud = RanHudMobile.Instance;
            hookedHandler = PacketHandler.Instance;
            if (hookedHud != null)
            {
                hookedHud.ChatSubmitted += Submit;
                hookedHud.ChatTabPicked += OnTabPicked;
            }
            if (hookedHandler != null) hookedHandler.OnPacketReceived += OnPacket;
        }

        private void Unhook()
        {
            if (hookedHud != null)
            {
                hookedHud.ChatSubmitted -= Submit;
                hookedHud.ChatTabPicked -= OnTabPicked;
            }
            if (hookedHandler != null) hookedHandler.OnPacketReceived -= OnPacket;
            hookedHud = null;
            hookedHandler = null;
        }

        private void OnTabPicked(RanChatType type)
        {
            SendType = type;
            RefreshLabel();
        }

        private void RefreshLabel()
        {
            RanHudMobile.Instance?.SetChatTypeLabel(SendType, WhisperTarget);
        }

        // ---- typing -------------------------------------------------------------------------

        /// <summary>
        /// One typed line. Slash commands pick the channel: /w name [text] whispers (without text
        /// it only makes whispers to that name the channel), /r answers the last whisper, /p party,
        /// /c club, /a alliance, /s area, /n normal, /room the group chat room. Anything else goes to the current channel.
        /// </summary>
        public void Submit(string typed)
        {
            string line = (typed ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (line.Length == 0) return;

            RanChatType type = SendType;
            string target = WhisperTarget;
            string text = line;

            if (line[0] == '/')
            {
                int space = line.IndexOf(' ');
                string command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
                string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                switch (command)
                {
                    case "/w":
                    case "/whisper":
                    case "/r":
                    {
                        string name;
                        if (command == "/r")
                        {
                            name = LastWhisperFrom;
                            text = rest;
                            if (string.IsNullOrEmpty(name))
                            {
                                LocalSystem(Tr.T("ยังไม่มีใครกระซิบถึงคุณ"));
                                return;
                            }
                        }
                        else
                        {
                            int gap = rest.IndexOf(' ');
                            name = gap < 0 ? rest : rest.Substring(0, gap);
                            text = gap < 0 ? string.Empty : rest.Substring(gap + 1).Trim();
                        }
                        if (string.IsNullOrEmpty(name))
                        {
                            LocalSystem(Tr.T("พิมพ์ /w ชื่อตัวละคร ข้อความ"));
                            return;
                        }
                        SendType = RanChatType.Private;
                        WhisperTarget = name;
                        RefreshLabel();
                        if (text.Length == 0)
                        {
                            RanHudMobile.Instance?.ShowChat(true);
                            return;
                        }
                        type = RanChatType.Private;
                        target = name;
                        break;
                    }
                    case "/p": type = RanChatType.Party; text = rest; break;
                    case "/c": type = RanChatType.Guild; text = rest; break;
                    case "/a": type = RanChatType.Alliance; text = rest; break;
                    case "/s": type = RanChatType.Area; text = rest; break;
                    case "/n": type = RanChatType.Normal; text = rest; break;
                    case "/y": type = RanChatType.ToAll; text = rest; break;
                    case "/room":
                        RanGroupChatClient.Say(rest);
                        return;
                    default:
                        LocalSystem(Tr.F("ไม่รู้จักคำสั่ง {0}", command));
                        return;
                }
                if (text.Length == 0) return;
            }

            Send(type, target, text);
        }

        private void Send(RanChatType type, string target, string text)
        {
            if (type == RanChatType.No || type == RanChatType.System) type = RanChatType.Normal;
            if (type == RanChatType.Private && string.IsNullOrEmpty(target))
            {
                LocalSystem(Tr.T("พิมพ์ /w ชื่อตัวละคร ข้อความ"));
                return;
            }
            if ((type == RanChatType.Party || type == RanChatType.Master) && !RanPartyClient.InParty)
            {
                Refuse(Tr.T("คุณยังไม่ได้อยู่ในปาร์ตี้"));
                return;
            }
            if (type == RanChatType.Guild && !RanClubClient.InClub)
            {
                Refuse(Tr.T("คุณยังไม่ได้อยู่ในคลับ"));
                return;
            }
            if (type == RanChatType.Alliance && (!RanClubClient.InClub || RanClubClient.AllianceChiefId == 0))
            {
                Refuse(Tr.T("คลับของคุณยังไม่มีพันธมิตร"));
                return;
            }
            if (type == RanChatType.Private && string.Equals(target, GameSession.Name, StringComparison.OrdinalIgnoreCase))
            {
                Refuse(Tr.T("กระซิบถึงตัวเองไม่ได้"));
                return;
            }
            if (text.Length > MaxLength) text = text.Substring(0, MaxLength);
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected)
            {
                Refuse(Tr.T("ไม่ได้เชื่อมต่อเซิร์ฟเวอร์"));
                return;
            }
            RanWire.Send(NetMsgType.NET_MSG_CHAT_LINK, new RanStorageClient.Writer().Int(RanPlayerReportClient.NetTypeOf(type))
                .Str(type == RanChatType.Private ? target : string.Empty).Str(text).ToArray());
        }

        // ---- the server's lines -------------------------------------------------------------

        private void OnPacket(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CHAT_LINK_FB:      HandleLine(payload); break;
                case NetMsgType.NET_MSG_CHAT_PRIVATE_FAIL: HandlePrivateFail(payload); break;
            }
        }

        /// <summary>Wire chat number to channel; the inverse of RanPlayerReportClient.NetTypeOf.</summary>
        public static RanChatType TypeOfNet(int net)
        {
            switch (net)
            {
                case 2:  return RanChatType.Normal;
                case 3:  return RanChatType.Private;
                case 4:  return RanChatType.Party;
                case 5:  return RanChatType.Master;
                case 6:  return RanChatType.Guild;
                case 7:  return RanChatType.Alliance;
                case 8:  return RanChatType.Area;
                case 9:  return RanChatType.PartyRecruit;
                case 10: return RanChatType.ToAll;
                case 13: return RanChatType.Faction;
                default: return RanChatType.System;
            }
        }

        private void HandleLine(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int net)) return;
            if (!RanWire.ReadInt(p, ref at, out int chaNum)) return;
            if (!RanWire.ReadStr(p, ref at, out string speaker)) return;
            if (!RanWire.ReadStr(p, ref at, out string text)) return;
            RanWire.ReadStr(p, ref at, out string target);
            var links = new List<(int Mid, int Sid, int Start, int Len)>();
            if (at < p.Length)
            {
                int count = p[at++];
                for (int i = 0; i < count; i++)
                {
                    if (!RanWire.ReadInt(p, ref at, out int mid) || !RanWire.ReadInt(p, ref at, out int sid)) break;
                    if (at + 4 > p.Length) break;
                    int start = BitConverter.ToUInt16(p, at); int len = BitConverter.ToUInt16(p, at + 2); at += 4;
                    links.Add((mid, sid, start, len));
                }
            }

            RanChatType type = TypeOfNet(net);
            RanHudMobile hud = RanHudMobile.Instance;

            // A line from nobody is the server's own: a shout-to-all is an announcement, the rest
            // system lines.
            if (chaNum == 0 && string.IsNullOrEmpty(speaker))
            {
                if (type == RanChatType.ToAll) hud?.AddChatAnnouncement(NeutraliseRich(text));
                else PrintSystem(NeutraliseRich(text));
                return;
            }

            bool mine = chaNum == GameSession.ChaNum
                        || string.Equals(speaker, GameSession.Name, StringComparison.Ordinal);
            if (!mine && RanFriendClient.IsBlockedName(speaker)) return;

            string body = NeutraliseRich(StripRichTags(text));
            string shownName = NeutraliseRich(StripRichTags(speaker));
            string prefix = "[" + RanChatText.Caption(type) + "] ";
            string name = shownName;
            if (type == RanChatType.Private && mine)
            {
                // Our own whisper comes back naming whom it went to.
                prefix += Tr.T("ถึง") + " ";
                name = NeutraliseRich(StripRichTags(target));
            }
            string plain = prefix + name + " : " + body;
            int bodyStart = prefix.Length + name.Length + 3;

            var meta = new RanChatLineMeta
            {
                Type = type,
                Speaker = mine && type == RanChatType.Private ? (target ?? string.Empty) : (speaker ?? string.Empty),
                SpeakerChaNum = mine ? 0 : chaNum,
                Mine = mine,
                Plain = plain,
                Body = text ?? string.Empty,
                NameStart = name.Length > 0 ? prefix.Length : -1,
                NameLen = name.Length,
                BodyStart = bodyStart,
            };
            if (mine && type != RanChatType.Private) meta.Speaker = speaker ?? string.Empty;
            AddChips(meta, links, text, body, bodyStart);
            AddEmoji(meta);

            // Whispers to us and our own lines are never hidden by the language option.
            RanChatLang lang = mine || type == RanChatType.Private ? RanChatLang.Any : RanChatLangFilter.Classify(text);
            hud?.AddChatLine(plain, type, lang, meta);

            if (type == RanChatType.Private && !mine)
            {
                LastWhisperFrom = speaker;
                hud?.NoteWhisperReceived();
            }
            else if (type != RanChatType.Private)
            {
                ShowOverHead(mine, chaNum, speaker, type, text);
            }
        }

        /// <summary>Link offsets count characters of the typed text; they move with the prefix.</summary>
        private static void AddChips(RanChatLineMeta meta, List<(int Mid, int Sid, int Start, int Len)> links,
                                     string raw, string shown, int bodyStart)
        {
            if (links.Count == 0 || raw == null || raw != shown) return;
            meta.Chips = new List<RanChatLineMeta.Chip>(links.Count);
            foreach (var l in links)
            {
                if (l.Start < 0 || l.Len <= 0 || l.Start + l.Len > raw.Length) continue;
                meta.Chips.Add(new RanChatLineMeta.Chip { Start = bodyStart + l.Start, Len = l.Len, MainId = l.Mid, SubId = l.Sid });
            }
        }

        /// <summary>Characters outside the basic plane (emoji) that the chat font cannot draw.</summary>
        private static void AddEmoji(RanChatLineMeta meta)
        {
            string s = meta.Plain;
            for (int i = 0; i + 1 < s.Length; i++)
            {
                if (!char.IsSurrogatePair(s[i], s[i + 1])) continue;
                meta.Emoji ??= new List<RanChatLineMeta.EmojiAt>();
                meta.Emoji.Add(new RanChatLineMeta.EmojiAt { Index = i, Cp = char.ConvertToUtf32(s[i], s[i + 1]) });
                i++;
            }
        }

        private static void ShowOverHead(bool mine, int chaNum, string speaker, RanChatType type, string text)
        {
            Transform who = null;
            if (mine) who = PlayerNameplate.Local != null ? PlayerNameplate.Local.transform : null;
            else if (RemotePlayerManager.Instance != null)
            {
                RemotePlayer p = RemotePlayerManager.Instance.GetPlayer(chaNum);
                who = p != null ? p.transform : RemotePlayerManager.Instance.FindByName(speaker);
            }
            if (who == null) return;
            Color textColor = type == RanChatType.Normal ? Color.white : RanChatColor.Of(type);
            RanHeadChat.ShowBubble(who, speaker, RanChatColor.Of(type), text, textColor);
        }

        private void HandlePrivateFail(byte[] p)
        {
            int at = 0;
            RanWire.ReadStr(p, ref at, out string name);
            Refuse(Tr.F("ไม่พบผู้เล่น {0} ที่ออนไลน์อยู่ ข้อความกระซิบส่งไม่ถึง", NeutraliseRich(StripRichTags(name))));
        }

        // ---- notices ------------------------------------------------------------------------

        /// <summary>A client notice as a system line in the chat log.</summary>
        public void LocalSystem(string text)
        {
            PrintSystem(text);
        }

        /// <summary>A client notice as a system line; works before the chat exists (it then goes
        /// straight to the HUD, or nowhere without one).</summary>
        public static void PrintSystem(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            RanHudMobile.Instance?.AddChatLine(text, RanChatType.System);
        }

        private static void Refuse(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.System);
            RanHudMobile.Instance?.ShowNotice(text);
        }

        /// <summary>Removes rich-text tags that a player typed.</summary>
        public static string StripRichTags(string text) => RanChatRichLayer.Strip(text);

        /// <summary>Breaks every '&lt;' with a zero-width space so no tag is applied.</summary>
        public static string NeutraliseRich(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Replace("<", "<\u200B");
        }
    }
}
