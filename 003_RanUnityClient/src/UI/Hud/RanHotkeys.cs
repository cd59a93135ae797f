/*
 * Polls the bound keys every frame and turns them into HUD window toggles and combat or pickup
 * actions. Attach puts one component on the HUD object and hands it the windows. Update does
 * nothing without a keyboard, outside the PC layout, while a focused input field is typing, or
 * while the options window or the layout editor is open. Window keys also need the windows
 * reference; attack, target and pickup keys do not.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The PC window and action hotkeys of <see cref="RanKeyBindings"/>, read each frame on the
    /// HUD's object. Nothing fires while a text box has the keyboard or the options window is open.
    /// </summary>
    public sealed class RanHotkeys : MonoBehaviour
    {
        private RanHudMobile hud;
        private RanHudWindows windows;

        public static RanHotkeys Attach(RanHudMobile hud, RanHudWindows windows)
        {
            if (hud == null) return null;
            // An existing component is reused, so a repeated Attach never stacks a second one; two
            // components would toggle each window twice per press and leave it unchanged.
            var keys = hud.gameObject.TryGetComponent(out RanHotkeys existingKeys) ? existingKeys : hud.gameObject.AddComponent<RanHotkeys>();
            keys.hud = hud;
            keys.windows = windows;
            return keys;
        }

        /// <summary>True while a focused input field takes the keyboard.</summary>
        public static bool TypingIntoUi()
        {
            var es = EventSystem.current;
            GameObject sel = es != null ? es.currentSelectedGameObject : null;
            // With nothing selected, or with a selected object that is not an InputField, the
            // keyboard counts as free.
            if (sel == null) return false;
            var field = sel.GetComponent<InputField>();
            return field != null && field.isFocused;
        }

        private void Update()
        {
            if (Keyboard.current == null || !RanPcSkillBar.UsesPcLayout) return;
            // This check also keeps keys off while the layout editor's frames are being dragged or
            // the options are being changed.
            if (TypingIntoUi() || RanOptionWindow.IsOpen || RanHudLayoutEditor.IsOpen) return;

            if (windows != null)
            {
                if (RanKeyBindings.Pressed(RanKeyBindings.Action.Inventory)) windows.ToggleInventory();
                if (RanKeyBindings.Pressed(RanKeyBindings.Action.Character)) windows.ToggleStatus();
                if (RanKeyBindings.Pressed(RanKeyBindings.Action.Skills)) windows.ToggleSkills();
                if (RanKeyBindings.Pressed(RanKeyBindings.Action.Quest)) windows.ToggleQuest();
                if (RanKeyBindings.Pressed(RanKeyBindings.Action.Party)) windows.ToggleParty();
                if (RanKeyBindings.Pressed(RanKeyBindings.Action.Club)) windows.ToggleClub();
                if (RanKeyBindings.Pressed(RanKeyBindings.Action.Friend)) windows.ToggleFriend();
                if (RanKeyBindings.Pressed(RanKeyBindings.Action.LargeMap)) windows.ToggleLargeMap();
            }
            // The null-conditional calls skip attack and target keys when no CombatController
            // exists yet.
            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Attack)) CombatController.Instance?.OnAttackButton();
            if (RanKeyBindings.Pressed(RanKeyBindings.Action.NextTarget)) CombatController.Instance?.CycleTarget();
            if (RanKeyBindings.Pressed(RanKeyBindings.Action.Pickup)) RanPickup.PickUpNearest();
        }
    }
}
