using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Hands an item dragged out of the bag to whatever HUD element lies under the pointer.
    /// A HUD element takes items by implementing <see cref="ITarget"/>.
    /// </summary>
    public static class ItemDragSource
    {
        /// <summary>A HUD element that accepts a dropped bag item.</summary>
        public interface ITarget
        {
            /// <summary>True when the element took the item.</summary>
            bool AcceptItem(GameSession.OwnedItem item);
        }

        /// <summary>Gives the item to the first target under the pointer; false when there is none or it refuses.</summary>
        public static bool DropOnHud(PointerEventData e, GameSession.OwnedItem item)
        {
            if (e == null || item.Count <= 0 || EventSystem.current == null) return false;
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(e, hits);
            foreach (var hit in hits)
            {
                if (hit.gameObject == null) continue;
                var target = hit.gameObject.GetComponentInParent<ITarget>();
                if (target != null) return target.AcceptItem(item);
            }
            return false;
        }
    }
}
