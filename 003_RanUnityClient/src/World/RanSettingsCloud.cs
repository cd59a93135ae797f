using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// Pulls the account's cross-device settings blob (bot + war-potion) from
    /// the server once the char signs in and writes it into the per-char
    /// PlayerPrefs that both settings UIs read.
    ///
    /// Save side: a recorder (Writer.Int/Str/Float) writes PlayerPrefs and
    /// also holds every persisted key as a value string. Uploads are
    /// debounced (1.5s unscaled, resets on each new value) and flushed on
    /// quit/pause.
    public static class RanSettingsCloud
    {
        private const uint MsgSave = 9742u;
        private const uint MsgLoad = 9743u;
        public const byte KindBot = 1;
        public const byte KindWarPotion = 2;

        private const int MaxBytes = 16 * 1024;
        private const float Debounce = 1.5f;

        /// <summary>
        /// Indexed directly by the kind byte (1 or 2), so slot 0 is never used. syncedCha holds the
        /// ChaNum whose row was last applied for that kind.
        /// </summary>
        private static readonly int[] syncedCha = new int[3];
        private static readonly Dictionary<string, string>[] pending
            = new Dictionary<string, string>[3];
        private static readonly Dictionary<string, string>[] queued
            = new Dictionary<string, string>[3];
        private static readonly float[] dueAt = new float[3];
        private static Runner runner;

        /// True once this kind's row has been applied for the active char.
        public static bool Synced(byte kind) =>
            GameSession.ChaNum > 0 && syncedCha[kind] == GameSession.ChaNum;

        // ---------------------------------------------------- save recorder

        /// PlayerPrefs writer that also records every value written, so the
        /// upload blob mirrors what is stored for this char.
        public sealed class Writer
        {
            private readonly string prefix;

            /// All persisted keys as typed strings, `i:`/`s:`/`f:` + value.
            public readonly Dictionary<string, string> Values =
                new Dictionary<string, string>();

            public Writer(string prefix)
            {
                this.prefix = prefix;
            }

            public void Int(string key, int v)
            {
                PlayerPrefs.SetInt(prefix + key, v);
                Values[key] = "i:" + v;
            }

            public void Str(string key, string v)
            {
                PlayerPrefs.SetString(prefix + key, v ?? string.Empty);
                Values[key] = "s:" + (v ?? string.Empty);
            }

            public void Float(string key, float v)
            {
                PlayerPrefs.SetFloat(prefix + key, v);
                // "R" with the invariant culture round-trips, so Apply parses back the same float.
                // For example 0.1f becomes "0.1", never "0,1".
                Values[key] = "f:" + v.ToString("R", CultureInfo.InvariantCulture);
            }
        }

        // ------------------------------------------------------- uploading

        /// Queue the full current table for `kind` (1 = bot, 2 = war potion).
        /// Debounced; only once the account values have been applied, so the
        /// first login save can never clobber the cloud row with values that
        /// never reached this client.
        public static void Upload(byte kind, Dictionary<string, string> values)
        {
            // Dropped, not queued, before the sync, so nothing uploaded can predate the account
            // values.
            if (!Synced(kind) || values == null) return;

            if (runner == null)
            {
                // HideAndDontSave keeps the host object out of the hierarchy and out of saved
                // scenes.
                var go = new GameObject("RanSettingsCloud");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }

            // A copy, so later edits to the caller's table do not change the blob. Each call
            // replaces the earlier queued table and pushes the deadline 1.5s later again.
            queued[kind] = new Dictionary<string, string>(values);
            dueAt[kind] = Time.unscaledTime + Debounce;
        }

        private static void SendNow(byte kind, Dictionary<string, string> values)
        {
            if (NetworkManager.Instance == null || values == null) return;

            byte[] body = Encoding.UTF8.GetBytes(ToJson(values));
            // A body over 16 KiB is dropped here without being sent.
            if (body.Length == 0 || body.Length > MaxBytes) return;

            // Layout: kind byte, int32 body length in BitConverter byte order, then UTF-8 JSON. A
            // 100-byte body gives 105 bytes.
            var payload = new byte[5 + body.Length];
            payload[0] = kind;
            BitConverter.GetBytes(body.Length).CopyTo(payload, 1);
            body.CopyTo(payload, 5);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgSave, payload));
        }

        /// MSG_SETTINGS_LOAD. Always sets the synced flag (so Upload may
        /// flow) even when the server had no row yet - then the local file
        /// IS the cloud copy and the first save uploads it.
        public static bool Handle(uint msgType, byte[] payload)
        {
            if (msgType != MsgLoad) return false;

            try
            {
                // Six bytes is the smallest header: kind, row flag and int32 length. Malformed
                // packets still return true so the message counts as handled.
                if (payload == null || payload.Length < 6) return true;

                byte kind = payload[0];
                if (kind != KindBot && kind != KindWarPotion) return true;

                bool hasRow = payload[1] != 0;
                int bodyLen = BitConverter.ToInt32(payload, 2);

                Dictionary<string, string> values = null;
                // A flagged row whose body is shorter than the stated length is treated as no row.
                if (hasRow && bodyLen > 0 && payload.Length >= 6 + bodyLen)
                {
                    string json = Encoding.UTF8.GetString(payload, 6, bodyLen);
                    values = FromJson(json);
                }

                int cha = GameSession.ChaNum;
                if (cha <= 0)
                {
                    // No char bound yet. Hold it for ApplyPending.
                    pending[kind] = values ?? new Dictionary<string, string>();
                    return true;
                }

                Apply(kind, cha, values);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[settings-cloud] " + ex.Message);
            }
            return true;
        }

        /// Flushed right after a char bind - the packet may have beaten
        /// ChaNum becoming non-zero.
        public static void ApplyPending(byte kind)
        {
            Dictionary<string, string> p = pending[kind];
            if (p == null || GameSession.ChaNum <= 0) return;

            pending[kind] = null;
            // The empty "no row" marker goes back to null so Apply takes the local-upload path.
            Apply(kind, GameSession.ChaNum, p.Count > 0 ? p : null);
        }

        private static void Apply(byte kind, int cha,
                                  Dictionary<string, string> values)
        {
            // Set before Save so the Synced check in Upload passes for any upload that follows,
            // including one from the save below.
            syncedCha[kind] = cha;
            if (values == null || values.Count == 0)
            {
                // No cloud row: local file is authoritative, push it up once.
                if (kind == KindBot) RanBotSettings.Save();
                else RanWarPotionSettings.Save();
                return;
            }

            string prefix = kind == KindBot
                ? RanBotSettings.PrefixOf(cha)
                : RanWarPotionSettings.PrefixOf(cha);

            foreach (KeyValuePair<string, string> kv in values)
            {
                string raw = kv.Value ?? string.Empty;
                // Each value must be a type letter plus ':'. Anything else, and unknown letters,
                // leave the local pref untouched.
                if (raw.Length < 2 || raw[1] != ':') continue;
                string v = raw.Substring(2);

                switch (raw[0])
                {
                    case 'i':
                        // Values that fail to parse are skipped, keeping the current local value.
                        if (int.TryParse(v, out int i))
                            PlayerPrefs.SetInt(prefix + kv.Key, i);
                        break;
                    case 'f':
                        if (float.TryParse(v, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out float f))
                            PlayerPrefs.SetFloat(prefix + kv.Key, f);
                        break;
                    case 's':
                        PlayerPrefs.SetString(prefix + kv.Key, v);
                        break;
                }
            }

            // Written to disk first, then the settings reload from prefs so both UIs show the
            // downloaded values.
            PlayerPrefs.Save();
            if (kind == KindBot) RanBotSettings.ReloadFromPrefs();
            else RanWarPotionSettings.ReloadFromPrefs();
        }

        // --------------------------------------------------- json codec

        /// Flat, keys are safe identifiers, values arbitrary (path, text) -
        /// so escape properly rather than trusting the input.
        private static string ToJson(Dictionary<string, string> values)
        {
            var sb = new StringBuilder(512);
            sb.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, string> kv in values)
            {
                if (!first) sb.Append(',');
                first = false;
                Quote(sb, kv.Key);
                sb.Append(':');
                Quote(sb, kv.Value);
            }
            sb.Append('}');
            return sb.ToString();
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            string v = s ?? string.Empty;
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// Minimal {"k":"v",...} parser - no Unity JSON dependency and this
        /// is the only producer we ever read.
        public static Dictionary<string, string> FromJson(string json)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(json)) return d;

            int i = 0;
            SkipWs(json, ref i);
            if (i >= json.Length || json[i] != '{') return d;
            i++;

            // Parsing stops at the first malformed pair and keeps the pairs read so far. Only
            // string values are accepted. A repeated key keeps its last value.
            while (i < json.Length)
            {
                SkipWs(json, ref i);
                if (i < json.Length && json[i] == '}') break;

                string key = ReadString(json, ref i);
                if (key == null) break;

                SkipWs(json, ref i);
                if (i >= json.Length || json[i] != ':') break;
                i++;
                SkipWs(json, ref i);

                string val = ReadString(json, ref i);
                if (val == null) break;

                d[key] = val;

                SkipWs(json, ref i);
                if (i < json.Length && json[i] == ',') i++;
                else if (i < json.Length && json[i] == '}') break;
            }
            return d;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') return null;
            i++;

            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();

                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }

                // A backslash at the end of input counts as an unterminated string.
                if (i >= s.Length) return null;
                char e = s[i++];

                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) return null;
                        // Exactly four hex digits. Bad hex makes Convert throw, and Handle catches
                        // and logs that.
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    // Escaped quote, backslash and slash map to the character itself.
                    default: sb.Append(e); break;
                }
            }
            return null;
        }

        // ----------------------------------------------------- runner

        /// DontDestroyOnLoad - uploads queued in the character-select scene
        /// still need to go out. OnApplicationPause is the one point a mobile
        /// app reliably gets before it is killed.
        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                // Kinds 1 and 2 only, matching KindBot and KindWarPotion.
                for (byte k = KindBot; k <= KindWarPotion; k++)
                {
                    if (queued[k] != null && Time.unscaledTime >= dueAt[k])
                    {
                        Dictionary<string, string> v = queued[k];
                        // Cleared before sending, so a send that does nothing or throws is not
                        // retried every frame.
                        queued[k] = null;
                        SendNow(k, v);
                    }
                }
            }

            private void OnApplicationPause(bool paused)
            {
                if (paused) Flush();
            }

            private void OnApplicationQuit()
            {
                Flush();
            }

            /// <summary>
            /// Sends whatever is queued at once, ignoring the debounce deadline.
            /// </summary>
            private static void Flush()
            {
                for (byte k = KindBot; k <= KindWarPotion; k++)
                {
                    if (queued[k] != null)
                    {
                        Dictionary<string, string> v = queued[k];
                        queued[k] = null;
                        SendNow(k, v);
                    }
                }
            }
        }
    }
}
