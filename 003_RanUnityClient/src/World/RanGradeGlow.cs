/*
 * Holds enchant grades per character and pushes them onto a character's effect state. Packs are
 * kept in a static dictionary keyed by chaNum. A pack with no nonzero grade is removed instead of
 * stored, so an unknown character reads as all zeros. A GradePack is built in one of two ways:
 * from the local GameSession's worn items and fashions, or from payload bytes through Read
 * followed by ReadReal. Attach copies all ten fields onto the root's RanCharEffectState and then
 * refreshes the effect chain for that root.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanGradeGlow
    {
        /// <summary>
        /// Only packs with at least one nonzero grade live here. GradesOf turns a missing entry
        /// into default(GradePack).
        /// </summary>
        private static readonly Dictionary<int, GradePack> remembered = new Dictionary<int, GradePack>();

        public static void Remember(int chaNum, GradePack g)
        {
            if (g.Any) remembered[chaNum] = g;
            else remembered.Remove(chaNum);
        }

        public static GradePack GradesOf(int chaNum)
        {
            GradePack g;
            return remembered.TryGetValue(chaNum, out g) ? g : default(GradePack);
        }

        public static void Forget(int chaNum)
        {
            remembered.Remove(chaNum);
        }

        /// <summary>
        /// The plain fields are the grades the glow shows, which is the fashion's grade wherever a
        /// fashion covers the slot. The Real fields are the grades of items hidden under a fashion,
        /// and they are 0 where no fashion covers the slot.
        /// </summary>
        public struct GradePack
        {
            public byte Weapon;
            public byte Upper;
            public byte Lower;
            public byte Hand;
            public byte Foot;

            public byte RealWeapon;
            public byte RealUpper;
            public byte RealLower;
            public byte RealHand;
            public byte RealFoot;

            public bool Any { get { return Weapon > 0 || Upper > 0 || Lower > 0 || Hand > 0 || Foot > 0
                    || RealWeapon > 0 || RealUpper > 0 || RealLower > 0 || RealHand > 0 || RealFoot > 0; } }

            /// <summary>
            /// Compares only the five Real fields, so two packs that differ only in their shown
            /// grades still count as the same.
            /// </summary>
            public bool SameReal(GradePack o)
            {
                return RealWeapon == o.RealWeapon && RealUpper == o.RealUpper && RealLower == o.RealLower
                    && RealHand == o.RealHand && RealFoot == o.RealFoot;
            }

            public static GradePack FromGameSession()
            {
                GradePack g = new GradePack();
                // The weapon's slot index comes from GameSession.HandSlot(5), while upper, lower,
                // hand and foot use the fixed slots 1 to 4.
                g.Weapon = GradeOf(RanUnityClient.Network.GameSession.HandSlot(5));
                g.Upper = GradeOf(1);
                g.Lower = GradeOf(2);
                g.Hand = GradeOf(3);
                g.Foot = GradeOf(4);

                g.RealWeapon = RealGradeUnderFashion(RanUnityClient.Network.GameSession.HandSlot(5));
                g.RealUpper = RealGradeUnderFashion(1);
                g.RealLower = RealGradeUnderFashion(2);
                g.RealHand = RealGradeUnderFashion(3);
                g.RealFoot = RealGradeUnderFashion(4);
                return g;
            }

            /// Grade of the real item under a fashion. Only where a fashion actually covers the slot -
            /// everywhere else the plain branch already carries the item's grade.
            private static byte RealGradeUnderFashion(int slot)
            {
                // A non-positive Item1 means no fashion on the slot, so there is no hidden item to
                // report.
                if (RanUnityClient.Network.GameSession.FashionAt(slot).Item1 <= 0) return 0;
                RanUnityClient.Network.GameSession.OwnedItem w = RanUnityClient.Network.GameSession.WornAt(slot);
                if (w.MainId <= 0) return 0;
                int g = RanItemCustom.GetGrade(w, 0, null);
                // The grade is clamped into byte range: 300 becomes 255 and a negative grade
                // becomes 0.
                return (byte)Mathf.Clamp(g, 0, 255);
            }

            /// A fashion worn over a slot hides the real item, so the glow has to follow the fashion's grade.
            private static byte GradeOf(int slot)
            {
                // When a fashion covers the slot, its grade wins and the worn item underneath is
                // not consulted.
                if (RanUnityClient.Network.GameSession.FashionAt(slot).Item1 > 0)
                    return (byte)Mathf.Clamp(RanUnityClient.Network.GameSession.FashionGradeAt(slot), 0, 255);

                RanUnityClient.Network.GameSession.OwnedItem w = RanUnityClient.Network.GameSession.WornAt(slot);
                if (w.MainId <= 0) return 0;
                int g = RanItemCustom.GetGrade(w, 0, null);
                return (byte)Mathf.Clamp(g, 0, 255);
            }

            public static GradePack Read(byte[] payload, int at)
            {
                GradePack g = new GradePack();
                // A null payload or a negative offset gives an all-zero pack.
                if (payload == null || at < 0) return g;

                // Layout: weapon at at, then upper, lower, hand and foot at at+1 to at+4. With
                // payload length 3 and at 0, only Weapon is set.
                if (payload.Length >= at + 1) g.Weapon = payload[at];
                if (payload.Length >= at + 5)
                {
                    g.Upper = payload[at + 1];
                    g.Lower = payload[at + 2];
                    g.Hand = payload[at + 3];
                    g.Foot = payload[at + 4];
                }
                return g;
            }

            /// <summary>
            /// Mutates the struct in place, so it must be called on a stored variable. Called on a
            /// returned copy, such as the result of GradesOf, the change is lost.
            /// </summary>
            public void ReadReal(byte[] payload, int at)
            {
                // All five bytes must be present. Short input leaves the Real fields untouched,
                // whereas Read can still fill the weapon alone.
                if (payload == null || at < 0 || payload.Length < at + 5) return;
                RealWeapon = payload[at];
                RealUpper = payload[at + 1];
                RealLower = payload[at + 2];
                RealHand = payload[at + 3];
                RealFoot = payload[at + 4];
            }
        }

        public static void Attach(GameObject characterRoot, GradePack grades)
        {
            if (characterRoot == null) return;

            // The "real(under fashion)" part is appended to the log line only when some Real grade
            // is nonzero.
            Debug.Log("[grade] attach root=" + characterRoot.name
                + " weapon=+" + grades.Weapon
                + " upper=+" + grades.Upper
                + " lower=+" + grades.Lower
                + " hand=+" + grades.Hand
                + " foot=+" + grades.Foot
                + (grades.RealWeapon > 0 || grades.RealUpper > 0 || grades.RealLower > 0
                    || grades.RealHand > 0 || grades.RealFoot > 0
                    ? " real(under fashion) weapon=+" + grades.RealWeapon + " upper=+" + grades.RealUpper
                      + " lower=+" + grades.RealLower + " hand=+" + grades.RealHand + " foot=+" + grades.RealFoot
                    : string.Empty));

            // Every field, shown and real, is written to the state object for this root before the
            // chain for the same root is refreshed.
            RanUnityClient.World.CharEffects.RanCharEffectState cs = CharEffects.RanCharEffectState.Of(characterRoot);
            cs.Weapon = grades.Weapon;
            cs.Upper = grades.Upper;
            cs.Lower = grades.Lower;
            cs.Hand = grades.Hand;
            cs.Foot = grades.Foot;
            cs.RealWeapon = grades.RealWeapon;
            cs.RealUpper = grades.RealUpper;
            cs.RealLower = grades.RealLower;
            cs.RealHand = grades.RealHand;
            cs.RealFoot = grades.RealFoot;

            RanUnityClient.World.CharEffects.RanCharEffectChain.Refresh(characterRoot);
        }
    }
}
