using RanUnityClient.CharacterCreation;
using RanUnityClient.Network;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Hands a character's worn items to its effect state, so the effect chain adds each item's
    /// self-body effect skin (the item table's SelfBodyEffect, looked up in the effect table) to
    /// the matching pieces, then rebuilds the character's effects.
    /// </summary>
    public static class RanEffSkin
    {
        /// <summary>
        /// Sets the worn items of the character under <paramref name="root"/> and rebuilds its
        /// effects. A weapon look should be passed as the weapon, since its skin is the one seen.
        /// A hair colour below 0 keeps the one the state has.
        /// </summary>
        public static void Attach(GameObject root, int weaponMid, int weaponSid, int upperMid, int upperSid,
            int lowerMid, int lowerSid, int headMid, int headSid, int handMid, int handSid,
            int footMid, int footSid, int lhandMid, int lhandSid, int sex, int hairColor)
        {
            if (root == null) return;
            var st = RanCharEffectState.Of(root);
            // The look sentinel and the empty id wear nothing.
            st.WeaponMid = CharacterAssembler.HasItem(weaponMid) && weaponMid != CharacterAssembler.NoWeaponLook ? weaponMid : 0;
            st.WeaponSid = weaponSid;
            st.UpperMid = upperMid; st.UpperSid = upperSid;
            st.LowerMid = lowerMid; st.LowerSid = lowerSid;
            st.HeadMid = headMid; st.HeadSid = headSid;
            st.HandMid = handMid; st.HandSid = handSid;
            st.FootMid = footMid; st.FootSid = footSid;
            st.LHandMid = lhandMid; st.LHandSid = lhandSid;
            st.Sex = sex;
            if (hairColor >= 0) st.HairColorPacked = hairColor;
            RanCharEffectChain.Refresh(root);
        }

        /// <summary>The own character: its worn items from the session, the weapon look over the weapon.</summary>
        public static void AttachSelf(GameObject player)
        {
            if (player == null) return;
            bool look = CharacterAssembler.HasWeaponLook(GameSession.WeaponLookMid);
            var weapon = GameSession.LookAt(GameSession.HandSlot(5));
            var hand = GameSession.LookAt(3);
            var left = GameSession.HeldAt(6).AppearanceId;
            Attach(player,
                look ? GameSession.WeaponLookMid : weapon.Mid,
                look ? GameSession.WeaponLookSid : weapon.Sid,
                GameSession.LookAt(1).Mid, GameSession.LookAt(1).Sid,
                GameSession.LookAt(2).Mid, GameSession.LookAt(2).Sid,
                GameSession.LookAt(0).Mid, GameSession.LookAt(0).Sid,
                hand.Mid, hand.Sid,
                GameSession.LookAt(4).Mid, GameSession.LookAt(4).Sid,
                left.Item1, left.Item2,
                GameSession.Sex, GameSession.HairColor);
        }
    }
}
