/*
 * Loads quest definitions from a JSON text resource into a static dictionary keyed by quest id,
 * the first time any accessor is called, then overlays localized titles and descriptions from the
 * "questtext" locale table. The nested serializable classes mirror the JSON shape for JsonUtility.
 * The sentinels NoneId and NoneLevel mark targets and checks that are absent, and the Needs* and
 * Is* properties turn those sentinels and the flags bitmask into booleans. A language change
 * empties the dictionary and clears the loaded flag, so the next Get, Count, TitleOf or All call
 * rebuilds the table and reapplies the overlay. A missing or empty asset leaves the table empty
 * rather than throwing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanQuestTable
    {
        /// <summary>0xFFFFFFFF ที่ตารางใช้เป็น "ไม่มีเป้าหมาย"</summary>
        public const long NoneId = 4294967295L;
        public const int NoneLevel = 65535;   // ไม่เช็กเลเวล

        /// <summary>
        /// Bit values tested against Quest.flags by the Is* properties; any other bits in flags are
        /// ignored by this class.
        /// </summary>
        public const int FlagRepeat = 1;
        public const int FlagAgain = 2;
        public const int FlagOnlyOne = 4;
        public const int FlagGiveUp = 8;
        public const int FlagDaily = 16;
        public const int FlagParty = 4096;
        public const int FlagPartyQuest = 8192;

        /// <summary>
        /// Set before loading is attempted, so a missing or unparsable asset is not retried on
        /// every call; only a language change clears it again.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Keeps the language handler to a single subscription even though the overlay runs again
        /// on every reload.
        /// </summary>
        static bool localeHooked;
        /// <summary>
        /// Keyed by quest id; when the file holds duplicate ids, the last one read wins.
        /// </summary>
        static readonly Dictionary<int, Quest> ById = new();

        public static int Count { get { EnsureLoaded(); return ById.Count; } }

        public static Quest Get(int id)
        {
            EnsureLoaded();
            // Returns null both for unknown ids and when the asset failed to load.
            return ById.TryGetValue(id, out var q) ? q : null;
        }

        public static string TitleOf(int id)
        {
            var q = Get(id);
            // Falls back to the numeric id, so TitleOf(42) with no title gives "42".
            return q != null && !string.IsNullOrEmpty(q.title) ? q.title : id.ToString();
        }

        public static IEnumerable<Quest> All { get { EnsureLoaded(); return ById.Values; } }

        static void EnsureLoaded()
        {
            if (loaded) return;
            // Marked before the asset is read so the early returns below still count as loaded.
            loaded = true;

            var asset = Resources.Load<TextAsset>("Data/quests");
            if (asset == null)
            {
                Debug.LogWarning("[RanQuestTable] Resources/Data/quests.json is missing - run Tools/import_quests.py.");
                return;
            }

            var file = JsonUtility.FromJson<QuestFile>(RanTextEntities.DecodeJson(asset.text));
            if (file?.quests == null) return;

            // Null entries are skipped.
            foreach (var q in file.quests)
                if (q != null) ById[q.id] = q;

            // Runs after every quest is in ById, because the overlay walks ById.Values.
            ApplyLocaleOverlay();

            Debug.Log($"[RanQuestTable] {ById.Count} quests loaded.");
        }

        /// <summary>
        /// ทับชื่อเรื่อง/คำบรรยายภารกิจด้วยตารางภาษา "questtext" และโหลดใหม่เมื่อเปลี่ยนภาษา
        /// คีย์:
        ///   QN_{ID}_000   ชื่อเรื่อง        QD_{ID}_000   คำบรรยาย
        ///   QN_{ID}_P_{ขั้น} ชื่อขั้น       QD_{ID}_D_{ขั้น} คำบรรยายขั้น
        /// </summary>
        static void ApplyLocaleOverlay()
        {
            if (!localeHooked)
            {
                localeHooked = true;
                // The handler only empties the cache; the reload happens lazily on the next
                // accessor call.
                RanLanguage.Changed += () => { loaded = false; ById.Clear(); };
            }

            var dict = RanLocaleText.Table("questtext");
            // Without the locale table, the titles and descriptions from the JSON stay as they
            // are.
            if (dict == null) return;

            int applied = 0;
            foreach (var q in ById.Values)
            {
                // Formats the id with at least three digits: id 7 gives "007_000" and id 1234
                // gives "1234_000". Step keys build on this, so step 2 of quest 7 looks up
                // "QN_007_000_P_2".
                string id = $"{q.id:D3}_000";
                // Empty locale strings never overwrite JSON text; applied counts replaced quest
                // titles only, not descriptions or step texts.
                if (dict.TryGetValue("QN_" + id, out var t) && !string.IsNullOrEmpty(t)) { q.title = t; applied++; }
                if (dict.TryGetValue("QD_" + id, out t) && !string.IsNullOrEmpty(t)) q.desc = t;

                if (q.steps == null) continue;
                // s is the zero-based index into steps, and it is also the number used in the step
                // keys.
                for (int s = 0; s < q.steps.Length; s++)
                {
                    var st = q.steps[s];
                    if (st == null) continue;
                    if (dict.TryGetValue($"QN_{id}_P_{s}", out t) && !string.IsNullOrEmpty(t)) st.title = t;
                    if (dict.TryGetValue($"QD_{id}_D_{s}", out t) && !string.IsNullOrEmpty(t)) st.desc = t;
                }
            }
            Debug.Log($"[RanQuestTable] locale overlay applied to {applied} quest title(s).");
        }

        // ---------------------------------------------------------------- data

        [System.Serializable] public sealed class ItemRef
        {
            public int mid, sid, turnNum;
            public string name;
        }

        [System.Serializable] public sealed class GenItem
        {
            public long itemId;
            public string itemName;
            public int num;
            public long[] mobIds;
            public string[] mobNames;
        }

        /// <summary>หนึ่งขั้น - คุย NPC 1 + ฆ่า 1 + ถึงที่ 1 + ไอเทมได้หลายตัว</summary>
        [System.Serializable] public sealed class Step
        {
            public string title, desc;
            /// <summary>
            /// Starts at the sentinel, so a Step built without this value reports NeedsTalk as
            /// false; the same holds for mobKillId, reachMapId and level.
            /// </summary>
            public long npcTalkId = NoneId;
            public string npcName;
            public string objNpcTalk;
            public long mobKillId = NoneId;
            public int mobKillNum;
            public string mobName;
            public string objMobKill;
            public GenItem[] mobGen;
            public string objMobGen;
            public long reachMapId = NoneId;
            public int reachX, reachY, reachRadius;
            public string objReach;
            public int level = NoneLevel;
            public string objLevelUp, objConft, objGrind, objItemUse, objGuard, objDefense;
            public ItemRef[] giftQItems;

            public bool NeedsTalk { get { return npcTalkId != NoneId; } }
            public bool NeedsMobKill { get { return mobKillId != NoneId; } }
            /// <summary>
            /// Unlike the other Needs* properties, this one checks for a non-empty mobGen array
            /// rather than comparing against a sentinel.
            /// </summary>
            public bool NeedsQItem { get { return mobGen != null && mobGen.Length > 0; } }
            public bool NeedsReach { get { return reachMapId != NoneId; } }
            public bool NeedsLevel { get { return level != NoneLevel; } }
        }

        [System.Serializable] public sealed class Quest
        {
            public int id;
            public string title, desc;
            public int flags;
            public int questArea;
            public int beginMoney, beginPartyMemNum, limitPartyMemNum;
            public int limitTime;
            public bool timeLimitOrKeep;
            public int startClass;
            /// <summary>
            /// startLevel and startSchool default to the NoneLevel sentinel.
            /// </summary>
            public int startLevel = NoneLevel;
            public int startSchool = NoneLevel;
            public long giftQuest = NoneId;
            public int giftMoney;
            public long giftExp;
            public int giftSkillPoint, giftStatsPoint, giftLifePoint, giftDisPK, giftElement;
            public ItemRef[] giftItems;
            public long[] giftSkills;
            public Step[] steps;

            public bool IsRepeat { get { return (flags & FlagRepeat) != 0; } }
            public bool IsAgain { get { return (flags & FlagAgain) != 0; } }
            public bool IsOnlyOne { get { return (flags & FlagOnlyOne) != 0; } }
            public bool IsGiveUp { get { return (flags & FlagGiveUp) != 0; } }
            public bool IsDaily { get { return (flags & FlagDaily) != 0; } }
            public bool IsParty { get { return (flags & FlagParty) != 0; } }
            public bool IsPartyQuest { get { return (flags & FlagPartyQuest) != 0; } }
            /// <summary>
            /// Any nonzero limitTime, negative values included, counts as a time limit.
            /// </summary>
            public bool IsLimitTime { get { return limitTime != 0; } }

            /// <summary>
            /// หนึ่งขั้นทำได้หลายอย่างครบในขั้นเดียว (คุย NPC + ฆ่า + ถึงที่ + ไอเทม)
            /// </summary>
            public int StepCount { get { return steps?.Length ?? 0; } }

            public Step GetStep(int step)
            {
                // A step index that is out of range, or a null steps array, yields null instead of
                // throwing.
                return steps != null && step >= 0 && step < steps.Length ? steps[step] : null;
            }

            public bool HasReward
            {
                get
                {
                    // giftDisPK and giftQuest are not counted, so a quest whose only reward is one
                    // of those reports false.
                    return giftMoney != 0 || giftExp != 0 || giftSkillPoint != 0 || giftStatsPoint != 0
                        || giftLifePoint != 0 || giftElement != 0
                        || (giftItems != null && giftItems.Length > 0)
                        || (giftSkills != null && giftSkills.Length > 0);
                }
            }
        }

        /// <summary>
        /// JsonUtility cannot parse a top-level array, so the file's root object holds the quests
        /// under "quests".
        /// </summary>
        [System.Serializable] private sealed class QuestFile { public Quest[] quests; }
    }
}
