/*
 * Maps each hotkey action to one keyboard key. Defaults come from Rows, and PlayerPrefs entries
 * override them. The Keys property builds that map on first use and keeps it; Set and ResetAll
 * write to both the map and PlayerPrefs so the two agree. ConflictOf and ClearMovementConflicts
 * inspect the map before a key is given out, Label turns a key into its caption, and Pressed and
 * AltHeld read the current keyboard on the calling frame.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The PC hotkeys: one key per action, chosen in the options window's keys tab and kept in
    /// PlayerPrefs. W A S D and the arrows walk in the modern control mode, so there they can
    /// hold no action. Quick0..Quick9 and Tab0..Tab3 run in order, so Quick0 + i names slot i.
    /// </summary>
    public static class RanKeyBindings
    {
        public enum Action
        {
            Quick0, Quick1, Quick2, Quick3, Quick4, Quick5, Quick6, Quick7, Quick8, Quick9,
            Tab0, Tab1, Tab2, Tab3,
            Inventory, Character, Skills, Quest, Party, Club, Friend, LargeMap, Attack, Pickup, NextTarget,
        }

        /// <summary>Each action with its line in the keys tab and its default key.</summary>
        public static readonly (Action action, string job, Key key)[] Rows =
        {
            (Action.Quick0, Tr.T("ช่องสกิล 1"), Key.Digit1),
            (Action.Quick1, Tr.T("ช่องสกิล 2"), Key.Digit2),
            (Action.Quick2, Tr.T("ช่องสกิล 3"), Key.Digit3),
            (Action.Quick3, Tr.T("ช่องสกิล 4"), Key.Digit4),
            (Action.Quick4, Tr.T("ช่องสกิล 5"), Key.Digit5),
            (Action.Quick5, Tr.T("ช่องสกิล 6"), Key.Digit6),
            (Action.Quick6, Tr.T("ช่องสกิล 7"), Key.Digit7),
            (Action.Quick7, Tr.T("ช่องสกิล 8"), Key.Digit8),
            (Action.Quick8, Tr.T("ช่องสกิล 9"), Key.Digit9),
            (Action.Quick9, Tr.T("ช่องสกิล 10"), Key.Digit0),
            (Action.Tab0, Tr.T("แถบสกิล 1"), Key.F1),
            (Action.Tab1, Tr.T("แถบสกิล 2"), Key.F2),
            (Action.Tab2, Tr.T("แถบสกิล 3"), Key.F3),
            (Action.Tab3, Tr.T("แถบสกิล 4"), Key.F4),
            (Action.Inventory, Tr.T("กระเป๋า"), Key.I),
            (Action.Character, Tr.T("ข้อมูลตัวละคร"), Key.C),
            (Action.Skills, Tr.T("หน้าต่างสกิล"), Key.K),
            (Action.Quest, Tr.T("เควส"), Key.L),
            (Action.Party, Tr.T("ปาร์ตี้"), Key.P),
            (Action.Club, Tr.T("ชมรม"), Key.G),
            (Action.Friend, Tr.T("เพื่อน"), Key.F),
            (Action.LargeMap, Tr.T("แผนที่ใหญ่"), Key.M),
            (Action.Attack, Tr.T("โจมตี"), Key.Space),
            (Action.Pickup, Tr.T("เก็บของ"), Key.Z),
            (Action.NextTarget, Tr.T("เปลี่ยนเป้าหมาย"), Key.Tab),
        };

        /// <summary>
        /// Each binding is saved under this prefix plus the action's enum name, such as
        /// Ran_Key_Inventory, so renaming an Action member drops its saved key back to the Rows
        /// default.
        /// </summary>
        private const string PrefPrefix = "Ran_Key_";
        private const string NumberKeysPref = "Ran_KeyNumbers";
        /// <summary>
        /// Null until Keys first builds it; from then on it holds every action listed in Rows.
        /// </summary>
        private static Dictionary<Action, Key> keys;

        /// <summary>Whether the numpad also fires the skill slots.</summary>
        public static bool NumberKeysEnabled
        {
            // Defaults to 1, so the numpad fires slots until the option is turned off.
            get => PlayerPrefs.GetInt(NumberKeysPref, 1) != 0;
            set { PlayerPrefs.SetInt(NumberKeysPref, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        private static Dictionary<Action, Key> Keys
        {
            get
            {
                if (keys != null) return keys;
                keys = new Dictionary<Action, Key>();
                foreach (var (action, _, key) in Rows)
                    keys[action] = (Key)PlayerPrefs.GetInt(PrefPrefix + action, (int)key);
                return keys;
            }
        }

        /// <summary>
        /// Every Action member appears in Rows, so this gives the bound key, which is Key.None once
        /// an action is unbound.
        /// </summary>
        public static Key KeyOf(Action a) => Keys.TryGetValue(a, out Key k) ? k : Key.None;

        public static void Set(Action a, Key key)
        {
            // The cached map changes first, so KeyOf sees the new key at once; then the pref is
            // written and saved.
            Keys[a] = key;
            PlayerPrefs.SetInt(PrefPrefix + a, (int)key);
            PlayerPrefs.Save();
        }

        public static void ResetAll()
        {
            foreach (var (action, _, key) in Rows)
            {
                Keys[action] = key;
                // Deleting the entry, rather than writing the default, makes the next load fall
                // back to the Rows value.
                PlayerPrefs.DeleteKey(PrefPrefix + action);
            }
            PlayerPrefs.Save();
        }

        /// <summary>The other action that already holds this key, if any.</summary>
        public static Action? ConflictOf(Action target, Key key)
        {
            // Key.None never conflicts, so any number of actions may be unbound at the same time.
            if (key == Key.None) return null;
            foreach (var pair in Keys)
                if (pair.Key != target && pair.Value == key) return pair.Key;
            return null;
        }

        /// <summary>Walking keys, in the modern control mode only.</summary>
        public static bool IsMovementKey(Key key)
        {
            // In classic mode the walking keys are free to bind, so no key counts as movement.
            if (RanControlMode.IsClassic) return false;
            return IsWalkKey(key);
        }

        private static bool IsWalkKey(Key key)
        {
            return key == Key.W || key == Key.A || key == Key.S || key == Key.D
                || key == Key.UpArrow || key == Key.DownArrow || key == Key.LeftArrow || key == Key.RightArrow;
        }

        /// <summary>Unbinds every action that holds a walking key; returns those actions.</summary>
        public static List<Action> ClearMovementConflicts()
        {
            var moved = new List<Action>();
            foreach (var (action, _, _) in Rows)
            {
                // Uses IsWalkKey, not IsMovementKey, so walking keys are unbound here even in
                // classic mode.
                if (!IsWalkKey(KeyOf(action))) continue;
                Set(action, Key.None);
                moved.Add(action);
            }
            return moved;
        }

        public static string LabelOf(Action a) => Label(KeyOf(a));

        public static string Label(Key key)
        {
            if (key == Key.None) return "-";
            // Digit1..Digit9 run in order, so Digit3 gives 3 - 1 + 1 = 3; Digit0 is handled on its
            // own below.
            if (key >= Key.Digit1 && key <= Key.Digit9) return ((int)key - (int)Key.Digit1 + 1).ToString();
            if (key == Key.Digit0) return "0";
            // Numpad0..Numpad9 run in order, so Numpad7 shows as Num7.
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return "Num" + ((int)key - (int)Key.Numpad0);
            return key.ToString();
        }

        /// <summary>True on the frame the action's key goes down.</summary>
        public static bool Pressed(Action a)
        {
            Key k = KeyOf(a);
            Keyboard kb = Keyboard.current;
            // An unbound action or a missing keyboard reads as not pressed.
            if (k == Key.None || kb == null) return false;
            // True only on the frame the key goes down, not while it is held.
            return kb[k].wasPressedThisFrame;
        }

        public static bool AltHeld()
        {
            Keyboard kb = Keyboard.current;
            // Either Alt key counts; false when no keyboard is present.
            return kb != null && (kb[Key.LeftAlt].isPressed || kb[Key.RightAlt].isPressed);
        }
    }
}
