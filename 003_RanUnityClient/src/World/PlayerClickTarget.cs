using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Marker placé sur un GameObject cliquable lié à un personnage.
    /// </summary>
    public sealed class PlayerClickTarget : MonoBehaviour
    {
        /// <summary>Numéro du personnage associé.</summary>
        public int ChaNum;

        /// <summary>True si le marker est posé sur le plateau sous le perso.</summary>
        public bool IsPlate;
    }
}
