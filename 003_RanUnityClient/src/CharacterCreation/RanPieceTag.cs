using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Marks one dressed piece of an assembled character: the label it was dressed under, the
    /// library stem it came from, whether it hangs rigidly on a bone, and the CPS file whose
    /// effects the effect chain looks up.
    /// </summary>
    public sealed class RanPieceTag : MonoBehaviour
    {
        /// <summary>Dress label: Body, Leg, Hand, Foot, Face, Hair, Headgear, Belt, Weapon, Vehicle,
        /// GradeSuit, or a rig part such as "Weapon_0" or "HairMoving".</summary>
        public string Label;

        /// <summary>Piece library asset name, e.g. "Hair_w_07".</summary>
        public string Stem;

        public bool Rigid;

        /// <summary>CPS file of the piece (effect manifest key); null when unknown.</summary>
        public string Cps;

        /// <summary>
        /// Wearing slot of the piece, numbered as the effect chain grades them: 0 head, 1 upper
        /// body, 2 lower body, 3 hands, 4 right-hand weapon, 5 left-hand weapon, 6 feet, 7 hair,
        /// 8 headgear. -1 for labels that take no slot (belt, vehicle, unknown).
        /// </summary>
        public int Slot => SlotOfLabel(Label);

        private static int SlotOfLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return -1;
            // Rig parts carry "{label}_{n}" and moving halves "{label}Moving"; both keep the
            // slot of their base label.
            int cut = label.IndexOf('_');
            string baseLabel = cut > 0 ? label.Substring(0, cut) : label;
            if (baseLabel.EndsWith("Moving", System.StringComparison.Ordinal))
                baseLabel = baseLabel.Substring(0, baseLabel.Length - "Moving".Length);
            switch (baseLabel)
            {
                case "Face": return 0;
                case "Body": return 1;
                case "GradeSuit": return 1;
                case "Leg": return 2;
                case "Hand": return 3;
                case "Weapon": return 4;
                case "Foot": return 6;
                case "Hair": return 7;
                case "Headgear": return 8;
                default: return -1;
            }
        }
    }
}
