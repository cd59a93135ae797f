using RanUnityClient.CharacterCreation;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Rebuilds the model of a character in place when its look changes: a new model is
    /// assembled from the worn items (with the grade suit pieces of its grades), takes the old
    /// model's place as the owner's "Model" child with the locomotion controller of its weapon or
    /// ride, and the old model goes.
    /// </summary>
    public static class RanCharacterDress
    {
        public const string ModelName = "Model";

        /// <summary>
        /// The new model's animator, or null when the model could not be assembled (the old
        /// model is then kept).
        /// </summary>
        public static Animator Redress(GameObject owner, int sex, int classIndex, int face, int hair,
            int weaponMid, int upperMid, int lowerMid, int footMid, int hairColor,
            int weaponSid, int upperSid, int lowerSid, int footSid, int leftMid, int leftSid,
            int vehMid, int vehSid, bool riding,
            int headMid, int headSid, int handMid, int handSid, int lhandMid, int lhandSid, int beltMid, int beltSid,
            RanGradeGlow.GradePack grades, int lookMid, int lookSid, int auraMid, int auraSid)
        {
            if (owner == null) return null;
            GameObject model = CharacterAssembler.Assemble(sex, classIndex, face, hair, weaponMid, upperMid, lowerMid, footMid,
                hairColor, upperSid, lowerSid, footSid, weaponSid, vehMid, vehSid, riding, headMid, headSid,
                handMid, handSid, lhandMid, lhandSid, beltMid, beltSid, RanGradeCps.PiecesFor(sex, grades),
                lookMid, lookSid, auraMid, auraSid);
            if (model == null)
            {
                Debug.LogWarning("[dress] " + owner.name + ": the new look could not be assembled; the old model stays.");
                return null;
            }

            Transform old = owner.transform.Find(ModelName);
            model.transform.SetParent(owner.transform, false);
            model.transform.localPosition = old != null ? old.localPosition : Vector3.zero;
            model.transform.localRotation = old != null ? old.localRotation : Quaternion.identity;
            model.transform.localScale = old != null ? old.localScale : Vector3.one;
            if (old != null)
            {
                // Renamed, hidden and taken off the owner at once: Destroy waits for the end of the
                // frame, and a Find of "Model" (or an effect rebuild's look for pieces and bones)
                // in this frame must land on the new one.
                old.name = ModelName + " (old)";
                old.gameObject.SetActive(false);
                old.SetParent(null, false);
                Object.Destroy(old.gameObject);
            }
            model.name = ModelName;

            Animator animator = model.TryGetComponent(out Animator existingAnimator) ? existingAnimator : model.AddComponent<Animator>();
            RuntimeAnimatorController controller = WorldSceneBuilder.LoadLocomotionController(
                sex, weaponMid, Mathf.Max(0, weaponSid), leftMid, leftSid, riding, classIndex, vehMid, vehSid);
            if (controller != null) animator.runtimeAnimatorController = controller;
            // The owner drives the position, so root motion would move the body twice.
            animator.applyRootMotion = false;
            RanIdleStance.Forget(animator);

            // The grades go to an existing effect state, so its next rebuild shows the new ones;
            // a body whose effects were dropped stays without.
            var state = owner.GetComponent<RanCharEffectState>();
            if (state != null)
            {
                state.Sex = sex;
                state.HairColorPacked = hairColor;
                state.Weapon = grades.Weapon; state.Upper = grades.Upper; state.Lower = grades.Lower;
                state.Hand = grades.Hand; state.Foot = grades.Foot;
                state.RealWeapon = grades.RealWeapon; state.RealUpper = grades.RealUpper; state.RealLower = grades.RealLower;
                state.RealHand = grades.RealHand; state.RealFoot = grades.RealFoot;
            }
            return animator;
        }
    }
}
