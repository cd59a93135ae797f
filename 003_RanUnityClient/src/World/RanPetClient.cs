/*
 * Keeps the client's copy of the player's pet in sync with the server and sends the player's pet
 * requests. Request methods check what they can locally, then write little-endian payloads with
 * RanStorageClient.Writer and send them through RanWire. Server answers come in through Handle:
 * PET_INFO rebuilds the whole state, while smaller messages patch single fields. Both paths raise
 * Changed after state moves, and raise the matching feedback event with the raw result code. All
 * state is static and shared, so OnWorldAttached must run on each new world to drop a previous
 * character's pet and rebuild the body.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client side of the player's pet: summoning it from its card, its state as the server keeps
    /// it (name, kind, fullness, skills, accessories, look), the player's requests about it and
    /// the server's answers, raised as events for the HUD's windows.
    ///
    /// Wire (little-endian, str = u16 length + UTF-8, item = the bag's item record):
    ///   PET_CARD_USE i64 card;  PET_CARD_USE_FB i32 fb;  PET_UNUSE (empty)
    ///   PET_INFO u8 has; when has: i64 card, str name, i32 kind, i32 crow mid, i32 crow sid, i32 full,
    ///            i32 max full, i32 style, i32 styles, u8 colour changeable, i32 max skill slots,
    ///            2 × (i32 mid, i32 sid) active skills, u8 n + n × (i32 mid, i32 sid, i16 level) learned,
    ///            2 × (u8 worn [+ item]) accessories, u8 skin [+ i32 mob mid, i32 mob sid, str name, i32 s left], u8 sad
    ///   PET_FULL i32 full;  PET_SAD u8 sad;  PET_FUNNY i32 funny
    ///   PET_GIVE_FOOD i64 card, i64 food;  _FB i32 fb, i32 full
    ///   PET_LEARN_SKILL i64 book;  _FB i32 fb, i32 mid, i32 sid
    ///   PET_CHANGE_ACTIVE_SKILL i32 slot, i32 mid, i32 sid;  PET_CHANGE_ACTIVE_SKILL_FB i32 fb, i32 slot, i32 mid, i32 sid
    ///   PET_SKILL_FACT u8 slot, i32 mid, i32 sid, i32 basic type, f32 value (mid &lt; 0: none)
    ///   PET_RENAME_FB i32 fb, str name
    ///   PET_CHANGE_COLOR_STYLE i64 card, u8 kind (0 colour, 1 style), i32 value;  PET_COLOR_STYLE_FB i32 fb, i32 kind
    ///   PET_SKILL_SLOT_EXPANSION i64 card;  _FB i32 fb, i32 max slots
    ///   PET_SKIN_PACK_OPEN i64 pack;  PET_SKIN_PACK_FB i32 fb, str mob name
    ///   PET_ACC_TO_SLOT i64 item, i32 suit;  PET_ACC_SLOT_TO_INVEN i32 suit;  PET_ACC_FB i32 fb, i32 suit
    /// </summary>
    public static class RanPetClient
    {
        /// <summary>Pet skill basic types that this client describes.</summary>
        public const int EffectHpRegen = 1;
        public const int EffectMpRegen = 2;
        public const int EffectSpRegen = 3;
        public const int EffectPickItem = 4;
        public const int EffectPickMoney = 5;
        public const int EffectSpeed = 6;
        public const int EffectAttack = 7;
        public const int EffectDefense = 8;

        /// <summary>
        /// Suit numbers for the two accessory slots; AccessoryInSuit subtracts SuitA, so 9 is
        /// Accessories[0] and 10 is Accessories[1].
        /// </summary>
        public const int SuitA = 9;
        public const int SuitB = 10;

        /// <summary>
        /// One equipped skill slot; Mid -1 with Sid -1 is how this class marks an empty slot.
        /// </summary>
        public struct ActiveSkill
        {
            public int Mid;
            public int Sid;
        }

        /// <summary>The effect a pet skill puts on its owner now.</summary>
        public struct SkillFact
        {
            public int Mid;
            public int Sid;
            public int Type;
            public float Var;
            /// <summary>
            /// Mid 0 with Sid 0 counts as unset, as does any negative Mid; so Mid 0 with Sid 3 is
            /// set, but Mid -1 with Sid 3 is not.
            /// </summary>
            public bool IsSet => Mid >= 0 && (Mid > 0 || Sid > 0);
        }

        /// <summary>
        /// ChangeActiveSkill sends ordinal + 1 as a feedback code, so Locked, NotLearned and
        /// Duplicate become 2, 3 and 4, the codes SkillChangeFbText has texts for.
        /// </summary>
        public enum SkillChangeError
        {
            None,
            Locked,
            NotLearned,
            Duplicate,
        }

        /// <summary>The pet's body beside the player.</summary>
        public sealed class PetView : MonoBehaviour
        {
            private Animator animator;

            /// <summary>
            /// Looks on this object and its children at the moment the component is added; if none
            /// is found, PlayFunny does nothing.
            /// </summary>
            private void Awake() => animator = GetComponentInChildren<Animator>();

            public void PlayFunny(int funny)
            {
                // The trigger name is built from the number, e.g. funny 3 sets the trigger
                // "Funny3".
                if (animator != null) animator.SetTrigger("Funny" + funny);
            }
        }

        /// <summary>
        /// Set only by a full PET_INFO and cleared only by Forget; partial messages never change
        /// it.
        /// </summary>
        public static bool HasPet { get; private set; }
        public static long CardGuid { get; private set; }
        /// <summary>The card of the last summon, kept after the pet is recalled.</summary>
        public static long LastCardGuid { get; private set; }
        public static string Name { get; private set; } = string.Empty;
        public static int PetType { get; private set; }
        public static int CrowMid { get; private set; }
        public static int CrowSid { get; private set; }
        public static int Full { get; private set; }
        public static int MaxFull { get; private set; } = 1000;
        /// <summary>
        /// True below 20% of the cap, using integers: with MaxFull 1000, Full 199 gives 1990 &lt;
        /// 2000 (hungry) and Full 200 gives 2000 (not hungry). Max(1, …) keeps a zero cap from
        /// making every pet count as fed.
        /// </summary>
        public static bool IsHungry => HasPet && Full * 10 < Mathf.Max(1, MaxFull) * 2;
        public static int Style { get; private set; }
        public static int StyleNum { get; private set; }
        public static bool ChangeableColor { get; private set; }
        /// <summary>
        /// Always kept within 1..Active.Length by the clamps in the handlers, so slot 1 is locked
        /// until an expansion or PET_INFO raises it to 2.
        /// </summary>
        public static int MaxSkillSlot { get; private set; } = 1;
        /// <summary>
        /// Fixed at two entries that are replaced in place, never reallocated, so HUD code can hold
        /// the array reference.
        /// </summary>
        public static readonly ActiveSkill[] Active = { new ActiveSkill { Mid = -1, Sid = -1 }, new ActiveSkill { Mid = -1, Sid = -1 } };
        /// <summary>
        /// Filled only by PET_SKILL_FACT and reset by Forget; PET_INFO leaves these effects as they
        /// were.
        /// </summary>
        public static readonly SkillFact[] Facts = { new SkillFact { Mid = -1 }, new SkillFact { Mid = -1 } };
        /// <summary>
        /// Rebuilt from scratch on every PET_INFO; CheckSkillChange uses it to refuse skills the
        /// pet does not know.
        /// </summary>
        private static readonly List<(int Mid, int Sid, short Level)> learned = new List<(int Mid, int Sid, short Level)>();
        public static IReadOnlyList<(int Mid, int Sid, short Level)> Learned => learned;
        /// <summary>
        /// Index = suit - SuitA; null means nothing is worn in that slot.
        /// </summary>
        public static readonly GameSession.OwnedItem?[] Accessories = new GameSession.OwnedItem?[2];
        public static bool HasSkin { get; private set; }
        public static int SkinMobMid { get; private set; }
        public static int SkinMobSid { get; private set; }
        public static string SkinName { get; private set; } = string.Empty;
        /// <summary>
        /// An absolute time on the realtimeSinceStartup clock, so the countdown runs locally
        /// without more messages.
        /// </summary>
        private static float skinEndsAt;
        /// <summary>
        /// Rounds up, so 0.2 s left still shows 1; it never goes negative and is 0 whenever there
        /// is no skin.
        /// </summary>
        public static int SkinSecondsLeft => HasSkin ? Mathf.Max(0, Mathf.CeilToInt(skinEndsAt - Time.realtimeSinceStartup)) : 0;
        public static bool Sad { get; private set; }
        public static PetView MyView { get; private set; }

        /// <summary>Share of the owner's max HP the pet restores each second.</summary>
        public static float RegenRateHp
        {
            // Adds up every set HP-regen effect, turning percent into a fraction: Var 1.5 in one
            // slot and 0.5 in the other gives 0.015 + 0.005 = 0.02 of max HP per second.
            get
            {
                // A recalled pet gives nothing, even if old effects remain in Facts.
                if (!HasPet) return 0f;
                float rate = 0f;
                foreach (SkillFact f in Facts)
                    if (f.IsSet && f.Type == EffectHpRegen) rate += f.Var / 100f;
                return rate;
            }
        }

        /// <summary>
        /// Changed fires after any state update. The other events pass on the server's result code,
        /// where the handlers treat 0 as success, along with the message's other fields.
        /// </summary>
        public static event Action Changed;
        public static event Action<int> CardFb;
        public static event Action<int, int> FoodFb;
        public static event Action<int, int, int> LearnFb;
        public static event Action<int, string> RenameFb;
        public static event Action<int, int> SlotFb;
        public static event Action<int, string> SkinFb;
        public static event Action<int, int> LookFb;
        public static event Action<int, int> AccFb;
        public static event Action<int, int, int, int> SkillChangeFb;

        /// <summary>
        /// Starts at 0, so the first attach with a non-zero character number always runs the reset.
        /// </summary>
        private static int ownerChaNum;

        /// <summary>A new world: a different character starts with no pet; the body is made again.</summary>
        public static void OnWorldAttached()
        {
            // Only a change of character clears the pet; going back into a world with the same
            // character keeps the state and only rebuilds the body.
            if (ownerChaNum != GameSession.ChaNum)
            {
                ownerChaNum = GameSession.ChaNum;
                Forget();
                // Forget keeps LastCardGuid, so it is cleared here, where the owner changes.
                LastCardGuid = 0;
                Changed?.Invoke();
            }
            // The reference is always dropped, so EnsureView builds a new body under the current
            // local player rather than reusing an old one.
            MyView = null;
            if (HasPet) EnsureView();
        }

        // ---- requests -----------------------------------------------------------------------

        public static void UseCard(long cardGuid)
        {
            // HasPet is not needed here, because summoning is how a pet first appears; the payload
            // is just the 8-byte card id.
            if (cardGuid == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_CARD_USE, new RanStorageClient.Writer().Long(cardGuid).ToArray());
        }

        /// <summary>
        /// The payload is empty; the answer comes back as a PET_INFO with its first byte 0.
        /// </summary>
        public static void Unuse()
        {
            if (!HasPet) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_UNUSE, Array.Empty<byte>());
        }

        /// <summary>
        /// Does not need a summoned pet, only both ids; the server's reply updates Full through
        /// GIVE_FOOD_FB.
        /// </summary>
        public static void GiveFood(long cardGuid, long foodGuid)
        {
            if (cardGuid == 0 || foodGuid == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_GIVE_FOOD, new RanStorageClient.Writer().Long(cardGuid).Long(foodGuid).ToArray());
        }

        /// <summary>
        /// The learned skill only reaches Learned through a later PET_INFO, since LEARN_SKILL_FB
        /// just raises LearnFb.
        /// </summary>
        public static void LearnSkill(long bookGuid)
        {
            if (!HasPet || bookGuid == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_LEARN_SKILL, new RanStorageClient.Writer().Long(bookGuid).ToArray());
        }

        /// <summary>
        /// Sends a slot-expansion request; the new cap arrives in SKILL_SLOT_EXPANSION_FB.
        /// </summary>
        public static void UseDualSkillCard(long cardGuid)
        {
            if (!HasPet || cardGuid == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_SKILL_SLOT_EXPANSION, new RanStorageClient.Writer().Long(cardGuid).ToArray());
        }

        public static void OpenSkinPack(long packGuid)
        {
            if (!HasPet || packGuid == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_SKIN_PACK_OPEN, new RanStorageClient.Writer().Long(packGuid).ToArray());
        }

        public static void PutOnAccessory(long itemGuid, int suit)
        {
            // Suit numbers other than SuitA and SuitB are dropped here, before anything is sent.
            if (!HasPet || itemGuid == 0 || (suit != SuitA && suit != SuitB)) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_ACC_TO_SLOT, new RanStorageClient.Writer().Long(itemGuid).Int(suit).ToArray());
        }

        public static void TakeOffAccessory(int suit)
        {
            // Sends nothing if the slot is already empty by the local copy, which also covers
            // suits outside the two slots.
            if (!HasPet || AccessoryInSuit(suit) == null) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_ACC_SLOT_TO_INVEN, new RanStorageClient.Writer().Int(suit).ToArray());
        }

        public static GameSession.OwnedItem? AccessoryInSuit(int suit)
        {
            // Any suit outside 9..10 gives an index outside 0..1 and returns null instead of
            // throwing.
            int i = suit - SuitA;
            return i >= 0 && i < Accessories.Length ? Accessories[i] : null;
        }

        /// <summary>
        /// The animation is not played here; it plays only when the server sends PET_FUNNY_BRD
        /// back.
        /// </summary>
        public static void SendFunny(int funny)
        {
            if (!HasPet) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_FUNNY, new RanStorageClient.Writer().Int(funny).ToArray());
        }

        /// <summary>Whether a learned skill may go into this slot (mid -1 empties it).</summary>
        public static SkillChangeError CheckSkillChange(int slot, int mid, int sid)
        {
            // Slots are checked first, so even emptying a slot past MaxSkillSlot is refused as
            // Locked.
            if (slot < 0 || slot >= Active.Length || slot >= MaxSkillSlot) return SkillChangeError.Locked;
            // Any negative mid empties the slot and skips the learned and duplicate checks.
            if (mid < 0) return SkillChangeError.None;
            bool known = false;
            foreach (var l in learned) if (l.Mid == mid && l.Sid == sid) { known = true; break; }
            if (!known) return SkillChangeError.NotLearned;
            // The target slot itself is skipped, so putting a skill back into the slot that
            // already holds it passes.
            for (int other = 0; other < Active.Length; other++)
                if (other != slot && Active[other].Mid == mid && Active[other].Sid == sid) return SkillChangeError.Duplicate;
            return SkillChangeError.None;
        }

        public static void ChangeActiveSkill(int slot, int mid, int sid)
        {
            SkillChangeError error = CheckSkillChange(slot, mid, sid);
            if (error != SkillChangeError.None)
            {
                // A local refusal reaches the UI through the same event as the server's answer,
                // with the error moved by one (Duplicate becomes 4), and nothing is sent.
                SkillChangeFb?.Invoke((int)error + 1, slot, mid, sid);
                return;
            }
            RanWire.Send(NetMsgType.NET_MSG_PET_CHANGE_ACTIVE_SKILL, new RanStorageClient.Writer().Int(slot).Int(mid).Int(sid).ToArray());
        }

        public static void ChangeColor(long cardGuid, int packedColor)
        {
            if (!HasPet || cardGuid == 0) return;
            // The byte after the card id picks the field: 0 here for colour (a Pack555 value), 1
            // in ChangeStyle for style.
            RanWire.Send(NetMsgType.NET_MSG_PET_CHANGE_COLOR_STYLE, new RanStorageClient.Writer().Long(cardGuid).Byte(0).Int(packedColor).ToArray());
        }

        public static void ChangeStyle(long cardGuid, int style)
        {
            if (!HasPet || cardGuid == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PET_CHANGE_COLOR_STYLE, new RanStorageClient.Writer().Long(cardGuid).Byte(1).Int(style).ToArray());
        }

        /// <summary>A colour as 5 bits each of red, green and blue (red highest).</summary>
        public static int Pack555(Color c)
        {
            // Each channel is scaled to 0..31 and clamped, so values outside 0..1 cannot spill
            // into the next field; RoundToInt rounds halves to even.
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 31f), 0, 31);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 31f), 0, 31);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 31f), 0, 31);
            // Example: Color(1, 0.5, 0) gives r 31, g 16 (15.5 rounds to 16), b 0, so (31 << 10) |
            // (16 << 5) = 31744 + 512 = 32256. Bits above 14 are always 0.
            return (r << 10) | (g << 5) | b;
        }

        // ---- texts --------------------------------------------------------------------------

        public static string CardFbText(int fb)
        {
            // Codes with no case, including 1 and negative ones, get the generic failure text.
            switch (fb)
            {
                case 0: return RanGameText.Get("EMPET_USECARD_FB_OK");
                case 2: return RanGameText.Get("EMPET_USECARD_FB_INVALIDCARD");
                case 3: return Tr.T("สัตว์เลี้ยงหิวเกินไป ให้อาหารก่อน");
                case 4: return Tr.T("เรียกสัตว์เลี้ยงในพื้นที่นี้ไม่ได้");
                default: return RanGameText.Get("EMPET_USECARD_FB_FAIL");
            }
        }

        /// <summary>
        /// Codes 2 to 4 have the same text for putting on and taking off; remove only picks the
        /// generic failure message.
        /// </summary>
        public static string AccFbText(int fb, bool remove)
        {
            switch (fb)
            {
                case 2: return Tr.T("ไม่พบไอเทมนี้ในกระเป๋า");
                case 3: return Tr.T("ไอเทมนี้ไม่ใช่ชุดสัตว์เลี้ยง");
                case 4: return Tr.T("กระเป๋าเต็ม");
                default: return remove ? Tr.T("ถอดชุดสัตว์เลี้ยงไม่สำเร็จ") : Tr.T("ใส่ชุดสัตว์เลี้ยงไม่สำเร็จ");
            }
        }

        /// <summary>
        /// Codes 2 to 4 line up with the local SkillChangeError values + 1; all other non-zero
        /// codes share the generic text.
        /// </summary>
        public static string SkillChangeFbText(int fb)
        {
            switch (fb)
            {
                case 2: return Tr.T("ช่องนี้ยังไม่เปิด");
                case 3: return Tr.T("ยังไม่ได้เรียนสกิลนี้");
                case 4: return Tr.T("สกิลนี้อยู่อีกช่องแล้ว");
                default: return Tr.T("เปลี่ยนสกิลไม่สำเร็จ");
            }
        }

        /// <summary>One word for a pet skill's kind.</summary>
        public static string ShortEffectText(int basicType)
        {
            // Unknown types give an empty string, so callers can test for it and hide the label.
            switch (basicType)
            {
                case EffectHpRegen:   return Tr.T("ฟื้น HP");
                case EffectMpRegen:   return Tr.T("ฟื้น MP");
                case EffectSpRegen:   return Tr.T("ฟื้น SP");
                case EffectPickItem:  return Tr.T("เก็บของ");
                case EffectPickMoney: return Tr.T("เก็บเงิน");
                case EffectSpeed:     return Tr.T("ความเร็ว");
                case EffectAttack:    return Tr.T("พลังโจมตี");
                case EffectDefense:   return Tr.T("พลังป้องกัน");
                default:              return string.Empty;
            }
        }

        /// <summary>A pet skill's effect with its value, e.g. "HP +1%/s".</summary>
        public static string FactEffectText(SkillFact fact)
        {
            // The two pick-up types ignore the value; all other known types show it, as a percent
            // per second or as a percent bonus.
            string v = RanTextFormat.CutZero(fact.Var, 2);
            switch (fact.Type)
            {
                case EffectHpRegen:   return Tr.F("ฟื้น HP {0}%/วินาที", v);
                case EffectMpRegen:   return Tr.F("ฟื้น MP {0}%/วินาที", v);
                case EffectSpRegen:   return Tr.F("ฟื้น SP {0}%/วินาที", v);
                case EffectPickItem:  return Tr.T("เก็บไอเทมรอบตัวให้");
                case EffectPickMoney: return Tr.T("เก็บเงินรอบตัวให้");
                case EffectSpeed:     return Tr.F("ความเร็ว +{0}%", v);
                case EffectAttack:    return Tr.F("พลังโจมตี +{0}%", v);
                case EffectDefense:   return Tr.F("พลังป้องกัน +{0}%", v);
                default:              return string.Empty;
            }
        }

        // ---- the server's answers -----------------------------------------------------------

        public static bool Handle(uint msgType, byte[] p)
        {
            // One read cursor is shared by the cases that read in order from the start; SKILL_FACT
            // sets it by hand after its leading byte.
            int at = 0;
            switch ((NetMsgType)msgType)
            {
                // Returns true for every pet message it knows, even when the payload is short, and
                // false for other types so the caller knows the message is not a pet message.
                case NetMsgType.NET_MSG_PET_INFO:
                    HandleInfo(p);
                    return true;
                case NetMsgType.NET_MSG_PET_CARD_USE_FB:
                    RanWire.ReadInt(p, ref at, out int cardFb);
                    CardFb?.Invoke(cardFb);
                    return true;
                case NetMsgType.NET_MSG_PET_FULL:
                    // Full changes only when the int could be read; a short payload changes
                    // nothing and raises nothing.
                    if (RanWire.ReadInt(p, ref at, out int full)) { Full = full; Changed?.Invoke(); }
                    return true;
                case NetMsgType.NET_MSG_PET_SAD:
                    // Null or empty payloads count as not sad, and Changed still fires.
                    Sad = p != null && p.Length > 0 && p[0] != 0;
                    Changed?.Invoke();
                    return true;
                case NetMsgType.NET_MSG_PET_FUNNY_BRD:
                    // Plays only on this client's own pet body; nothing happens if there is no
                    // body.
                    if (RanWire.ReadInt(p, ref at, out int funny)) MyView?.PlayFunny(funny);
                    return true;
                case NetMsgType.NET_MSG_PET_GIVE_FOOD_FB:
                {
                    RanWire.ReadInt(p, ref at, out int fb);
                    RanWire.ReadInt(p, ref at, out int nowFull);
                    // Only codes 0 and 4 carry a fullness that is adopted; other codes leave Full
                    // alone but still reach FoodFb with the value read.
                    if (fb == 0 || fb == 4) { Full = nowFull; Changed?.Invoke(); }
                    FoodFb?.Invoke(fb, nowFull);
                    return true;
                }
                case NetMsgType.NET_MSG_PET_LEARN_SKILL_FB:
                {
                    RanWire.ReadInt(p, ref at, out int fb);
                    RanWire.ReadInt(p, ref at, out int mid);
                    RanWire.ReadInt(p, ref at, out int sid);
                    LearnFb?.Invoke(fb, mid, sid);
                    return true;
                }
                case NetMsgType.NET_MSG_PET_CHANGE_ACTIVE_SKILL_FB:
                {
                    RanWire.ReadInt(p, ref at, out int fb);
                    RanWire.ReadInt(p, ref at, out int slot);
                    RanWire.ReadInt(p, ref at, out int mid);
                    RanWire.ReadInt(p, ref at, out int sid);
                    // The slot is checked against the array size, not MaxSkillSlot, because the
                    // server's answer is taken as the authority.
                    if (fb == 0 && slot >= 0 && slot < Active.Length)
                    {
                        Active[slot] = new ActiveSkill { Mid = mid, Sid = sid };
                        Changed?.Invoke();
                    }
                    SkillChangeFb?.Invoke(fb, slot, mid, sid);
                    return true;
                }
                case NetMsgType.NET_MSG_PET_SKILL_FACT:
                {
                    // The slot is a single leading byte, so the ints start at offset 1 instead of
                    // using the usual int reads.
                    if (p == null || p.Length < 1) return true;
                    int slot = p[0];
                    at = 1;
                    RanWire.ReadInt(p, ref at, out int mid);
                    RanWire.ReadInt(p, ref at, out int sid);
                    RanWire.ReadInt(p, ref at, out int type);
                    // The float is read in place right after the three ints; fewer than four
                    // remaining bytes give 0.
                    float value = at + 4 <= p.Length ? BitConverter.ToSingle(p, at) : 0f;
                    // A byte cannot be negative, so only the upper bound needs checking; slots
                    // 2..255 are ignored.
                    if (slot < Facts.Length)
                    {
                        Facts[slot] = new SkillFact { Mid = mid, Sid = sid, Type = type, Var = value };
                        Changed?.Invoke();
                    }
                    return true;
                }
                case NetMsgType.NET_MSG_PET_RENAME_FB:
                {
                    RanWire.ReadInt(p, ref at, out int fb);
                    RanWire.ReadStr(p, ref at, out string name);
                    // Name changes only on success with a non-empty name; RenameFb still gets
                    // whatever was read.
                    if (fb == 0 && name.Length > 0) { Name = name; Changed?.Invoke(); }
                    RenameFb?.Invoke(fb, name);
                    return true;
                }
                case NetMsgType.NET_MSG_PET_COLOR_STYLE_FB:
                {
                    RanWire.ReadInt(p, ref at, out int fb);
                    RanWire.ReadInt(p, ref at, out int kind);
                    LookFb?.Invoke(fb, kind);
                    return true;
                }
                case NetMsgType.NET_MSG_PET_SKILL_SLOT_EXPANSION_FB:
                {
                    RanWire.ReadInt(p, ref at, out int fb);
                    RanWire.ReadInt(p, ref at, out int maxSlot);
                    // The stored cap is clamped to 1..2, for example 5 becomes 2, while SlotFb
                    // gets the raw number.
                    if (fb == 0) { MaxSkillSlot = Mathf.Clamp(maxSlot, 1, Active.Length); Changed?.Invoke(); }
                    SlotFb?.Invoke(fb, maxSlot);
                    return true;
                }
                case NetMsgType.NET_MSG_PET_SKIN_PACK_FB:
                {
                    RanWire.ReadInt(p, ref at, out int fb);
                    RanWire.ReadStr(p, ref at, out string mobName);
                    SkinFb?.Invoke(fb, mobName);
                    return true;
                }
                case NetMsgType.NET_MSG_PET_ACC_FB:
                {
                    RanWire.ReadInt(p, ref at, out int fb);
                    RanWire.ReadInt(p, ref at, out int suit);
                    AccFb?.Invoke(fb, suit);
                    return true;
                }
                // Types not handled above fall here, so the caller can pass the message to other
                // handlers.
                default:
                    return false;
            }
        }

        private static void HandleInfo(byte[] p)
        {
            // An empty payload is ignored entirely and keeps the old state, unlike a payload whose
            // first byte is 0.
            if (p == null || p.Length < 1) return;
            int at = 1;
            // First byte 0 means no pet: everything is cleared and the body is destroyed.
            if (p[0] == 0)
            {
                Forget();
                Changed?.Invoke();
                return;
            }
            // Scalar fields are read into locals and stored together at the end, while Active,
            // learned, Accessories, the skin fields and Sad are written as they are parsed.
            RanWire.ReadLong(p, ref at, out long card);
            RanWire.ReadStr(p, ref at, out string name);
            RanWire.ReadInt(p, ref at, out int kind);
            RanWire.ReadInt(p, ref at, out int crowMid);
            RanWire.ReadInt(p, ref at, out int crowSid);
            RanWire.ReadInt(p, ref at, out int full);
            RanWire.ReadInt(p, ref at, out int maxFull);
            RanWire.ReadInt(p, ref at, out int style);
            RanWire.ReadInt(p, ref at, out int styles);
            bool colour = ReadByte(p, ref at) != 0;
            RanWire.ReadInt(p, ref at, out int maxSlot);
            for (int i = 0; i < Active.Length; i++)
            {
                RanWire.ReadInt(p, ref at, out int mid);
                RanWire.ReadInt(p, ref at, out int sid);
                Active[i] = new ActiveSkill { Mid = mid, Sid = sid };
            }
            // Emptied before reading, so a list cut short leaves only the entries that were read
            // in full.
            learned.Clear();
            int n = ReadByte(p, ref at);
            for (int i = 0; i < n; i++)
            {
                // Each entry needs 4 + 4 + 2 bytes; the first one that does not fit stops the loop
                // without changing the cursor further.
                if (!RanWire.ReadInt(p, ref at, out int mid) || !RanWire.ReadInt(p, ref at, out int sid) || at + 2 > p.Length) break;
                short level = BitConverter.ToInt16(p, at); at += 2;
                learned.Add((mid, sid, level));
            }
            for (int i = 0; i < Accessories.Length; i++)
            {
                // Each slot is cleared first, so a flag byte of 0 or a missing byte leaves it
                // empty.
                Accessories[i] = null;
                if (ReadByte(p, ref at) == 0) continue;
                // The item record is read with -1 as its third argument; a record that cannot be
                // read stops the loop.
                if (WorldNet.TryReadItemRecord(p, ref at, -1, out GameSession.OwnedItem acc)) Accessories[i] = acc;
                else break;
            }
            // Without a skin, the mob ids and name keep their old values, but SkinSecondsLeft
            // reports 0.
            HasSkin = ReadByte(p, ref at) != 0;
            if (HasSkin)
            {
                RanWire.ReadInt(p, ref at, out int mobMid);
                RanWire.ReadInt(p, ref at, out int mobSid);
                RanWire.ReadStr(p, ref at, out string skinName);
                RanWire.ReadInt(p, ref at, out int secondsLeft);
                SkinMobMid = mobMid;
                SkinMobSid = mobSid;
                SkinName = skinName;
                // Example: 90 seconds sent at time 1000 gives an end time of 1090; at 1030.2
                // SkinSecondsLeft shows ceil(59.8) = 60. Negative counts are treated as 0.
                skinEndsAt = Time.realtimeSinceStartup + Mathf.Max(0, secondsLeft);
            }
            Sad = ReadByte(p, ref at) != 0;

            // From here on, the message is taken as the current pet, and LastCardGuid follows it.
            HasPet = true;
            CardGuid = card;
            LastCardGuid = card;
            Name = name;
            PetType = kind;
            CrowMid = crowMid;
            CrowSid = crowSid;
            Full = full;
            // A zero or negative cap falls back to 1000, which keeps IsHungry's maths meaningful.
            MaxFull = maxFull > 0 ? maxFull : 1000;
            Style = style;
            StyleNum = styles;
            ChangeableColor = colour;
            MaxSkillSlot = Mathf.Clamp(maxSlot, 1, Active.Length);
            // The body is made before Changed fires, so listeners can already reach MyView.
            EnsureView();
            Changed?.Invoke();
        }

        /// <summary>
        /// Clears what a recalled pet owned. LastCardGuid, MaxFull and the skin mob ids are left
        /// alone; HasSkin false already hides the skin.
        /// </summary>
        private static void Forget()
        {
            HasPet = false;
            CardGuid = 0;
            Name = string.Empty;
            PetType = 0;
            CrowMid = CrowSid = 0;
            Full = 0;
            Style = StyleNum = 0;
            ChangeableColor = false;
            MaxSkillSlot = 1;
            for (int i = 0; i < Active.Length; i++) Active[i] = new ActiveSkill { Mid = -1, Sid = -1 };
            for (int i = 0; i < Facts.Length; i++) Facts[i] = new SkillFact { Mid = -1 };
            learned.Clear();
            for (int i = 0; i < Accessories.Length; i++) Accessories[i] = null;
            HasSkin = false;
            SkinName = string.Empty;
            Sad = false;
            // The body object is destroyed along with its children, so a later summon builds a new
            // one through EnsureView.
            if (MyView != null) UnityEngine.Object.Destroy(MyView.gameObject);
            MyView = null;
        }

        /// <summary>The pet's body follows the player's own character; art comes from the look tables.</summary>
        private static void EnsureView()
        {
            if (MyView != null) return;
            // Without a local player there is no body yet; the next PET_INFO or OnWorldAttached
            // tries again.
            Transform owner = PlayerNameplate.Local != null ? PlayerNameplate.Local.transform : null;
            if (owner == null) return;
            var go = new GameObject("Pet");
            // Parenting with worldPositionStays false puts the offset below in the owner's local
            // space, so the body moves and turns with the player.
            go.transform.SetParent(owner, false);
            go.transform.localPosition = new Vector3(-6f, 0f, -6f);
            MyView = go.AddComponent<PetView>();
        }

        private static int ReadByte(byte[] p, ref int at)
        {
            // Reading past the end gives 0, so a short PET_INFO reads as flags off and zero counts
            // instead of throwing.
            if (p == null || at + 1 > p.Length) return 0;
            return p[at++];
        }
    }
}
