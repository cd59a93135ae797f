using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Lifts a character's model by its airborne height (RanAirborne, keyed by the character
    /// number) after animation each frame, while the body itself stays on the ground.
    /// </summary>
    public sealed class RanAirborneLift : MonoBehaviour
    {
        private int chaNum;
        private float applied;

        /// <summary>Adds the lift to a body, or re-keys it (a parked body comes back under a new number).</summary>
        public static void Attach(GameObject owner, int chaNum)
        {
            if (owner == null) return;
            var lift = owner.TryGetComponent(out RanAirborneLift existingLift) ? existingLift : owner.AddComponent<RanAirborneLift>();
            lift.chaNum = chaNum;
        }

        private void LateUpdate()
        {
            float height = RanAirborne.HeightOf(chaNum);
            if (Mathf.Approximately(height, applied)) return;
            Transform model = transform.Find(RanCharacterDress.ModelName);
            if (model == null) { applied = 0f; return; }
            Vector3 p = model.localPosition;
            p.y += height - applied;
            model.localPosition = p;
            applied = height;
        }
    }
}
