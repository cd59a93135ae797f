using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Lets a learned skill's icon be dragged out of the skill window onto a HUD slot. While a
    /// drag runs a ghost of the icon follows the pointer and <see cref="Dragging"/> is true; on
    /// release the skill goes to the <see cref="ITarget"/> under the pointer.
    /// </summary>
    public sealed class SkillDragSource : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>A HUD element that accepts a dropped skill.</summary>
        public interface ITarget
        {
            bool AcceptSkill(RanSkillTable.Skill skill);
        }

        /// <summary>True while a skill icon is being dragged (windows hold their refresh until it ends).</summary>
        public static bool Dragging { get; private set; }

        private RanSkillTable.Skill skill;
        private GameObject ghost;

        /// <summary>Makes the icon draggable for the skill (once per icon).</summary>
        public static SkillDragSource Attach(GameObject icon, RanSkillTable.Skill skill)
        {
            if (icon == null || skill == null) return null;
            var source = icon.TryGetComponent(out SkillDragSource existingSource) ? existingSource : icon.AddComponent<SkillDragSource>();
            source.skill = skill;
            var graphic = icon.GetComponent<Graphic>();
            if (graphic != null) graphic.raycastTarget = true;
            return source;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            Dragging = true;
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            ghost = new GameObject("SkillDragGhost", typeof(RectTransform), typeof(RawImage));
            ghost.transform.SetParent(canvas.rootCanvas.transform, false);
            var raw = ghost.GetComponent<RawImage>();
            var own = GetComponent<RawImage>();
            if (own != null) { raw.texture = own.texture; raw.uvRect = own.uvRect; }
            raw.color = new Color(1f, 1f, 1f, 0.75f);
            raw.raycastTarget = false;
            ((RectTransform)ghost.transform).sizeDelta = ((RectTransform)transform).rect.size;
            OnDrag(e);
        }

        public void OnDrag(PointerEventData e)
        {
            if (ghost != null) ghost.transform.position = e.position;
        }

        public void OnEndDrag(PointerEventData e)
        {
            Dragging = false;
            if (ghost != null) Destroy(ghost);
            ghost = null;
            if (EventSystem.current == null || skill == null) return;
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(e, hits);
            foreach (var hit in hits)
            {
                var target = hit.gameObject != null ? hit.gameObject.GetComponentInParent<ITarget>() : null;
                if (target != null && target.AcceptSkill(skill)) return;
                // A slot of the PC quickslot column takes the skill at that slot of its tab.
                Transform slot = hit.gameObject != null ? hit.gameObject.transform : null;
                while (slot != null && !slot.name.StartsWith("PcSlot", System.StringComparison.Ordinal)) slot = slot.parent;
                if (slot != null && slot.parent != null && slot.parent.GetComponent<RanPcSkillBar>() != null
                    && int.TryParse(slot.name.Substring(6), out int index))
                {
                    WorldNet.Instance?.SendSkillQuickSet(RanPcSkillBar.BarIndexOfPc(index), skill.MainId, skill.SubId);
                    return;
                }
            }
        }

        private void OnDisable()
        {
            if (ghost != null) { Destroy(ghost); ghost = null; Dragging = false; }
        }
    }
}
