using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The four state-blow slots. A status sticks for its whole age, and each
    /// slot keeps its own: the types up to Frozen share slot 0, the later ones
    /// take a slot each, so applying one status does not cure the others.
    /// Cure clears every slot whose type is in the given disorder mask.
    /// </summary>
    public static class RanStateBlow
    {
        public const int None = 0;
        public const int Numb = 1;
        public const int Stun = 2;
        public const int Stone = 3;
        public const int Burn = 4;
        public const int Frozen = 5;
        public const int Mad = 6;
        public const int Poison = 7;
        public const int Curse = 8;
        /// <summary>
        /// Types 1..5 map to slot 0. Mad maps to slot 1, Poison to 2 and Curse to 3. Anything above
        /// 8 maps past the last slot and is dropped.
        /// </summary>
        const int Single = 5;         // types above this take a slot of their own
        const int Slots = 4;
        public const int SlotCount = Slots;

        static readonly Active[] slots = new Active[Slots];

        private struct Active { public int Type; public float Until, Age, Var1, Var2; }

        /// <summary>Disorder bits used by ClearDisorder.</summary>
        public const int DisNumb      = 1;
        public const int DisStun      = 2;
        public const int DisStone     = 4;
        public const int DisBurn      = 8;
        public const int DisFrozen    = 16;
        public const int DisMad       = 32;
        public const int DisPoison    = 64;
        public const int DisCurse     = 128;

        /// <summary>Starts a status for <paramref name="age"/> seconds in the slot its type belongs to.</summary>
        public static void Apply(int type, float age, float var1, float var2)
        {
            if (type <= None || age <= 0f) return;
            // Inside slot 0 the newest status replaces the older one, so a Numb ends a running
            // Stun.
            int slot = type <= Single ? 0 : type - Single;
            if (slot < 0 || slot >= Slots) return;
            // Reapplying a status restarts its own slot - the others keep running.
            slots[slot] = new Active { Type = type, Until = Time.time + age, Age = age,
                                      Var1 = var1, Var2 = var2 };
            Changed?.Invoke();
        }

        public static int SlotType(int i)
        {
            if (i < 0 || i >= Slots) return None;
            var state = slots[i];
            // An expired slot keeps its data until it is overwritten. Every reader compares
            // against Time.time, and the status counts as ended exactly at Until.
            return state.Type == None || !(Time.time < state.Until) ? None : state.Type;
        }
        public static float SlotSecondsLeft(int i) { return SlotType(i) == None ? 0f : Mathf.Max(0f, slots[i].Until - Time.time); }

        public static float SlotPercent(int i)
        {
            var t = SlotType(i);
            if (t == None) return 0f;
            var age = slots[i].Age;
            // Example: for an age of 10 s with 4 s left, the result is 0.4. Apply never stores an
            // age of 0 or less, so the fallback of 1 only covers a slot filled some other way.
            return age > 0f ? Mathf.Clamp01((slots[i].Until - Time.time) / age) : 1f;
        }

        public static string ShortName(int type)
        {
            switch (type)
            {
                case Numb: return Tr.T("\u0e0a\u0e32");            // ชา
                case Stun: return Tr.T("\u0e21\u0e36\u0e19");      // มึน
                case Stone: return Tr.T("\u0e2b\u0e34\u0e19");     // หิน
                case Burn: return Tr.T("\u0e44\u0e1f");            // ไฟ
                case Frozen: return Tr.T("\u0e19\u0e49\u0e33\u0e41\u0e02\u0e47\u0e07"); // น้ำแข็ง
                case Mad: return Tr.T("\u0e04\u0e25\u0e31\u0e48\u0e19");   // คลั่ง
                case Poison: return Tr.T("\u0e1e\u0e34\u0e29");     // พิษ
                case Curse: return Tr.T("\u0e04\u0e33\u0e2a\u0e32\u0e1b"); // คำสาป
                default: return string.Empty;
            }
        }

        /// <summary>The tint over a caught figure; Stun and unknown types have none.</summary>
        public static Color? TintOf(int type)
        {
            switch (type)
            {
                case Numb: return new Color(1.0f, 0.95f, 0.45f);
                case Stone: return new Color(0.62f, 0.62f, 0.62f);
                case Burn: return new Color(1.0f, 0.55f, 0.38f);
                case Frozen: return new Color(0.55f, 0.8f, 1.0f);
                case Mad: return new Color(1.0f, 0.5f, 0.72f);
                case Poison: return new Color(0.55f, 1.0f, 0.45f);
                case Curse: return new Color(0.72f, 0.5f, 0.95f);
                default: return null;
            }
        }

        public static void Reset()
        {
            // Changed fires even when every slot was already empty.
            for (int i = 0; i < Slots; i++) slots[i] = default(Active);
            Changed?.Invoke();
        }

        /// <summary>Type-to-disorder-bit mapping used by ClearDisorder.</summary>
        public static int DisorderOf(int type)
        {
            switch (type)
            {
                case Numb: return DisNumb;
                case Stun: return DisStun;
                case Stone: return DisStone;
                case Burn: return DisBurn;
                case Frozen: return DisFrozen;
                case Mad: return DisMad;
                case Poison: return DisPoison;
                case Curse: return DisCurse;
                default: return 0;
            }
        }

        /// <summary>ClearDisorder: every slot whose type is in the mask is cleared.</summary>
        public static void Cure(int cureFlag)
        {
            // A zero mask does nothing and raises no event.
            if (cureFlag == 0) return;
            bool removed = false;
            for (int i = 0; i < Slots; i++)
            {
                // A slot that has expired but still holds a matching type is cleared too, and it
                // still counts toward raising Changed.
                if (slots[i].Type == None) continue;
                if ((DisorderOf(slots[i].Type) & cureFlag) != 0)
                {
                    slots[i] = default(Active);
                    removed = true;
                }
            }
            if (removed) Changed?.Invoke();
        }
        public static bool AnyActive
        {
            get
            {
                float now = Time.time;
                for (int i = 0; i < Slots; i++)
                    if (slots[i].Type != None && now < slots[i].Until) return true;
                return false;
            }
        }

        // Stun lives in slot 0, so one predicate covers it.
        public static bool Stunned => slots[0].Type == Stun && Time.time < slots[0].Until;
        /// <summary>
        /// Until is not checked here, but Max clamps an expired stun to 0.
        /// </summary>
        public static float StunSecondsLeft => slots[0].Type == Stun ? Mathf.Max(0f, slots[0].Until - Time.time) : 0f;
        /// <summary>
        /// Mad always lands in slot 1 (type 6 minus 5).
        /// </summary>
        public static bool Panting => Stunned || (slots[1].Type == Mad && Time.time < slots[1].Until);

        /// <summary>Extra attack delay while a Numb in slot 0 is live.</summary>
        public static float DelayRateAdd
        {
            get
            {
                var state = slots[0];
                // For Numb, Var2 is the attack-delay change and Var1 is the move-rate change.
                return state.Type == Numb && Time.time < state.Until ? state.Var2 : 0f;
            }
        }

        /// <summary>Move-rate change while a Numb, Stone or Frozen in slot 0 is live.</summary>
        public static float MoveRateAdd
        {
            get
            {
                var state = slots[0];
                switch (state.Type)
                {
                    case Numb:
                    case Stone:
                    case Frozen:
                        // A live Burn or Stun in slot 0 gives no move-rate change.
                        if (Time.time < state.Until) return state.Var1;
                        break;
                }
                return 0f;
            }
        }
        public static event Action Changed;
    }
}
