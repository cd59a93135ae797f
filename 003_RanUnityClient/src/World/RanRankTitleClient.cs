using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Holds server-declared rank titles for other players and for the local player's overhead plate.
    ///
    /// Plate drawing lives in PlayerNameplate; this file only owns protocol state.
    ///   9979 — legacy title roster (type + text per character)
    ///   9855 — full title payload (holders and guild rows)
    ///
    /// Once the full payload has arrived it is the only source used by <see cref="HolderOf"/> and
    /// <see cref="GuildOf"/>.
    /// </summary>
    public static class RanRankTitleClient
    {
        // Legacy roster from 9979. Kept apart from the full payload and never read through HolderOf.
        private static readonly Dictionary<int, (byte type, string text)> _holders
            = new Dictionary<int, (byte, string)>();

        // Full payload from 9855; authoritative while FullMode is true.
        private static readonly Dictionary<int, Holder> _full = new Dictionary<int, Holder>();
        private static readonly Dictionary<int, GuildRow> _guilds = new Dictionary<int, GuildRow>();

        /// <summary>Holder record from the full payload. Text is resolved for the local language.</summary>
        public sealed class Holder
        {
            public int ChaNum;
            public byte Board, Sub, Tier, Rank;
            public byte Icon, IconArg;
            public Color Color1, Color2;
            public byte Aura;
            public string TextTh = string.Empty, TextEn = string.Empty;
            public string Text => RanRankTitleClient.PickLang(TextTh, TextEn);
        }
        public sealed class GuildRow
        {
            public int GuNum;
            public byte Board, Rank;
            public Color Color1;
            public string TextTh = string.Empty, TextEn = string.Empty;
            public string Text => RanRankTitleClient.PickLang(TextTh, TextEn);
        }

        /// <summary>Colour tag for a legacy rank title type.</summary>
        public static string ColorTagOf(byte type)
        {
            switch (type)
            {
                case 2: return "#7DFFB8";
                case 3: return "#FF9A3C";
                case 4: return "#FF5A4E";
                case 5: return "#FFC531";
                // Covers types 0 and 1 and any unknown type.
                default: return "#FFD84A";
            }
        }

        public static byte TypeOf(int chaNum) =>
            _holders.TryGetValue(chaNum, out var h) ? h.type : (byte)0;
        public static string TextOf(int chaNum) =>
            _holders.TryGetValue(chaNum, out var h) ? h.text : string.Empty;

        /// <summary>
        /// Non-Thai prefers English and falls back to Thai. Thai prefers Thai and falls back to
        /// English. The result is never null, e.g. th "" and en "A" gives "A" in either language.
        /// </summary>
        private static string PickLang(string th, string en) =>
            (!RanLanguage.IsThai && !string.IsNullOrEmpty(en)) ? en
            : (!string.IsNullOrEmpty(th) ? th : (en ?? string.Empty));

        /// <summary>True once the full payload has been received. While false the legacy roster
        /// drives the plates.</summary>
        public static bool FullMode { get; private set; }
        /// <summary>Enabled flag reported by the server in the full payload.</summary>
        public static bool SystemEnabled { get; private set; }
        /// <summary>Fires after the store changes. Plates rebuild on it.</summary>
        public static event Action Changed;

        public static Holder HolderOf(int chaNum) =>
            FullMode && chaNum != 0 && _full.TryGetValue(chaNum, out var holder) ? holder : null;
        public static GuildRow GuildOf(int clubId) =>
            FullMode && clubId != 0 && _guilds.TryGetValue(clubId, out var row) ? row : null;

        public static void Clear()
        {
            _holders.Clear();
            _full.Clear();
            _guilds.Clear();
            // With FullMode false, 9979 packets are accepted again.
            FullMode = false;
            SystemEnabled = false;
        }

        /// <summary>Applies the current store to one plate.</summary>
        public static void Apply(PlayerNameplate plate, int chaNum, int clubId)
        {
            if (plate == null) return;
            if (FullMode)
            {
                // Clear the legacy floating text first; the rank plate carries the full title.
                plate.SetRankTitle(0, string.Empty);
                var holder = HolderOf(chaNum);
                // The guild plate is only looked up when the player has no personal holder row, so
                // a holder title takes precedence.
                var guild = holder == null ? GuildOf(clubId) : null;
                plate.SetRankPlate(holder, guild);
                RanRankAura.Sync(plate.gameObject, chaNum, holder);
                return;
            }

            // Any rank plate is removed so only the legacy text shows.
            plate.SetRankPlate(null, null);
            plate.SetRankTitle(TypeOf(chaNum), TextOf(chaNum));
            RanRankAura.Sync(plate.gameObject, chaNum, null);
        }

        public static void ApplyLocal()
        {
            var plate = PlayerNameplate.Local;
            if (plate == null) // mid respawn: the object exists before the component registers
            {
                var go = GameObject.FindGameObjectWithTag("Player");
                plate = go != null ? go.GetComponent<PlayerNameplate>() : null;
            }
            if (plate == null) return;
            // Outside a club the id is 0, which GuildOf treats as no guild.
            Apply(plate, GameSession.ChaNum, RanClubClient.InClub ? RanClubClient.ClubId : 0);
        }

        // Idempotent subscribe to the current packet handler.
        public static void EnsureListening()
        {
            var ph = PacketHandler.Instance;
            // Calling again with the same handler is a no-op, so OnPacket is never subscribed
            // twice.
            if (ph == null || ReferenceEquals(ph, _hooked)) return;
            // When the handler instance is replaced, unhook from the old one first.
            if (_hooked != null) _hooked.OnPacketReceived -= OnPacket;
            _hooked = ph;
            ph.OnPacketReceived += OnPacket;
        }
        static PacketHandler _hooked;

        /// <summary>Rebuilds every plate that had or now has a title on each legacy notify, so a player
        /// whose entry first arrives is refreshed as well as one whose entry changed.</summary>
        private static void OnPacket(uint msgType, byte[] p)
        {
            if (msgType == 9855u)
            {
                // Any parse exception leaves the previous store and mode in place.
                try { OnFull(p); }
                catch (Exception e) { Debug.LogWarning($"[RankTitle] 9855 parse failed: {e.Message}"); }
                return;
            }

            if (msgType != 9979u) return;
            if (FullMode) return;      // full payload is newer and complete; never overwrite it with legacy text
            if (p == null || p.Length < 4) return;

            var before = new HashSet<int>(_holders.Keys);   // every currently-titled player gets rebuilt
            _holders.Clear();

            int off = 0;
            // count is signed, so a negative value runs no iterations and leaves the roster empty.
            int count = BitConverter.ToInt32(p, off); off += 4;
            // Each entry header is 4 + 1 + 2 = 7 bytes, so a packet that ends mid-header ends the
            // loop instead of throwing, even if count promised more entries.
            for (int i = 0; i < count && off + 7 <= p.Length; i++)
            {
                int   chaNum = BitConverter.ToInt32(p, off); off += 4;
                byte  type   = p[off];                       off += 1;
                int   len    = BitConverter.ToUInt16(p, off); off += 2;
                // Stop at the first text that would run past the buffer; entries read before it
                // are kept and the rest are dropped.
                if (len < 0 || off + len > p.Length) break;
                string text  = len > 0 ? System.Text.Encoding.UTF8.GetString(p, off, len) : string.Empty;
                off += len;

                // A zero or negative character or empty text is skipped, so that player ends up
                // with no legacy title.
                if (chaNum > 0 && text.Length > 0)
                {
                    _holders[chaNum] = (type, text);
                    before.Add(chaNum);
                }
            }

            foreach (int cha in before)
            {
                RemotePlayerManager.Instance?.GetPlayer(cha)?.RefreshRankTitle();
                // The local player is refreshed separately from the remote player lookup above.
                if (cha == GameSession.ChaNum) ApplyLocal();   // our own overhead too
            }
            Changed?.Invoke();
        }

        /// <summary>Packed RGBA (red in the high byte) → Unity Color; alpha 0 means opaque.</summary>
        public static Color ColorOf(uint rgba)
        {
            // Example: 0xFF9A3C00 gives r=255, g=154, b=60, a=0, which becomes 255.
            byte r = (byte)(rgba >> 24), g = (byte)(rgba >> 16), b = (byte)(rgba >> 8), a = (byte)rgba;
            // A packed value cannot express full transparency, because alpha 0 is read as opaque.
            if (a == 0) a = 255;
            return new Color32(r, g, b, a);
        }

        /// <summary>Full payload. Holder and guild rows are read only when the enabled flag is set;
        /// otherwise the store is emptied and full mode still takes over.</summary>
        private static void OnFull(byte[] p)
        {
            var r = new Reader(p);
            // Any other version leaves the store and FullMode unchanged.
            if (r.U8() != 1) return;                  // version
            // Only bit 0 is used; the other bits of this byte are ignored.
            bool enabled = (r.U8() & 0x01) != 0;

            var holders = new Dictionary<int, Holder>();
            var guilds = new Dictionary<int, GuildRow>();
            if (enabled)
            {
                int n = r.U16();
                for (int i = 0; i < n; i++)
                {
                    var h = new Holder
                    {
                        ChaNum = r.I32(), Board = r.U8(), Sub = r.U8(), Tier = r.U8(), Rank = r.U8(),
                        Icon = r.U8(), IconArg = r.U8(), Color1 = ColorOf(r.U32()), Color2 = ColorOf(r.U32()),
                        Aura = r.U8(), TextTh = r.Str(), TextEn = r.Str(),
                    };
                    // Every field is read before this filter so the cursor stays aligned for the
                    // next row. Rows with no text in either language are dropped.
                    if (h.ChaNum > 0 && (h.TextTh.Length > 0 || h.TextEn.Length > 0))
                        holders[h.ChaNum] = h;
                }
                int guildCount = r.U16();
                for (int i = 0; i < guildCount; i++)
                {
                    var g = new GuildRow
                    {
                        GuNum = r.I32(), Board = r.U8(), Rank = r.U8(), Color1 = ColorOf(r.U32()),
                        TextTh = r.Str(), TextEn = r.Str(),
                    };
                    // A skipped row has already been fully consumed, so continue does not desync
                    // the reader.
                    if (g.GuNum <= 0 || (g.TextTh.Length == 0 && g.TextEn.Length == 0)) continue;
                    // Duplicate rows for one guild: the better (lower) rank wins, then the lower board.
                    if (!guilds.TryGetValue(g.GuNum, out var old)
                        || old.Rank > g.Rank || (old.Rank == g.Rank && old.Board > g.Board))
                        guilds[g.GuNum] = g;
                }
            }

            // A failed decode must not erase the last full roster. Swap only after the entire packet
            // was parsed; an exception above leaves the old store untouched.
            _full.Clear();
            foreach (var kv in holders) _full[kv.Key] = kv.Value;
            _guilds.Clear();
            foreach (var kv in guilds) _guilds[kv.Key] = kv.Value;
            // The legacy roster is emptied, and while FullMode stays true later 9979 packets are
            // ignored until Clear.
            _holders.Clear();
            // Full mode is set even when the server reports disabled, so plates go blank rather
            // than falling back to legacy text.
            FullMode = true;
            SystemEnabled = enabled;

            var mgr = RemotePlayerManager.Instance;
            // Every remote plate is refreshed, not only titled ones, because the whole roster may
            // have changed.
            if (mgr != null) foreach (var kv in mgr.All) if (kv.Value != null) kv.Value.RefreshRankTitle();
            ApplyLocal();
            Debug.Log($"[RankTitle] 9855 enabled={enabled} holders={_full.Count} guilds={_guilds.Count}");
            Changed?.Invoke();
        }

        /// <summary>Tiny cursor reader for the full payload. Every read bounds-checks before touching p[],
        /// so a malformed packet costs a refresh, never the client.</summary>
        private sealed class Reader
        {
            private readonly byte[] p;
            private int at;
            public Reader(byte[] p) { this.p = p; }
            // IndexOutOfRange is caught as Exception in OnPacket, so a short packet degrades to a
            // logged warning rather than an unhandled fault.
            private void Need(int n) { if (p == null || at + n > p.Length) throw new IndexOutOfRangeException("short packet"); }
            public byte   U8()  { Need(1); return p[at++]; }
            public ushort U16() { Need(2); ushort v = BitConverter.ToUInt16(p, at); at += 2; return v; }
            public int    I32() { Need(4); int v = BitConverter.ToInt32(p, at);  at += 4; return v; }
            public uint   U32() { Need(4); uint v = BitConverter.ToUInt32(p, at); at += 4; return v; }
            public string Str()
            {
                // The length prefix is 16-bit, so one string is at most 65535 bytes. Zero returns
                // early without a bounds check.
                int len = U16();
                if (len == 0) return string.Empty;
                Need(len);
                string s = System.Text.Encoding.UTF8.GetString(p, at, len);
                at += len;
                return s;
            }
        }
    }
}
