/*
 * Keeps the player's options in PlayerPrefs, each behind a static property. Bool options are
 * stored as the ints 1 and 0 through Get and Set. Every setter saves PlayerPrefs at once,
 * increments Version and raises Changed, so world code can poll Version or subscribe to reapply
 * options. Some getters read PlayerPrefs on every call, while others read it once into a static
 * field guarded by a loaded flag and then return that field. The two int options are clamped or
 * checked against allowed values on both read and write, and a few derived properties combine
 * several toggles.
 */
using System;
using UnityEngine;

namespace RanUnityClient.World {
public static class RanGameOptions {
    public const string PrefRefuseParty = "Ran_Opt_RefuseParty";
    public const string PrefRefuseTrade = "Ran_Opt_RefuseTrade";
    public const string PrefNameDisplay = "Ran_Opt_NameDisplay";
    public const string PrefAutoCrowHp = "Ran_Opt_AutoCrowHp";
    public const string PrefAutoRebirth = "Ran_Opt_AutoRebirth";
    public const string PrefRefuseDuel = "Ran_Opt_RefuseDuel";
    // Chat language: 0 = all (default), 1 = Thai, 2 = English.
    public const string PrefChatLanguage = "Ran_Opt_ChatLanguage";
    public const string PrefDragAim = "Ran_Opt_DragAim";
    public const string PrefTapToMove = "Ran_Opt_TapToMove";
    public const string PrefAimSlowMotion = "Ran_Opt_AimSlowMotion";
    public const string PrefSkillAutoTarget = "Ran_Opt_SkillAutoTarget";
    public const string PrefHideOthersCostume = "Ran_Opt_HideOthersCostume";
    public const string PrefWarViewRange = "Ran_Opt_WarViewRange";
    /// <summary>
    /// Allowed war view ranges: a stored or assigned value outside this list becomes WarViewAll, so
    /// for example 120 turns into 300.
    /// </summary>
    public static readonly int[] WarViewChoices = new int[] { 0, 100, 130, 160, 300 };
    public const int WarViewAll = 300;
    /// <summary>
    /// Cached values for the war view and costume options; after the first read the getter returns
    /// the field and does not read PlayerPrefs again, so writes must go through the setters to stay
    /// in sync.
    /// </summary>
    static int warView;
    static bool warViewLoaded;
    static bool hideCostume;
    static bool hideCostumeLoaded;
    public const string PrefHeadLockMarker = "Ran_Opt_HeadLockMarker";
    public const string PrefHeadLockUse = "Ran_Opt_HeadLockUse";
    public const string PrefRightClickAuto = "Ran_Opt_RightClickAuto";
    // Damage numbers combo: 0 = all, 1 = mine only, 2 = off.
    public const string PrefDamageNumbers = "Ran_Opt_DamageNumbers";
    public const int DamageNumbersAll = 0;
    public const int DamageNumbersMine = 1;
    public const int DamageNumbersOff = 2;
    public const string PrefShowGuildName = "Ran_Opt_ShowGuildName";
    public const string PrefShowTitles = "Ran_Opt_ShowTitles";
    public const string PrefHideBadWords = "Ran_Opt_HideBadWords";
    // Own head text has its own toggles; same fields, different defaults.
    public const string PrefShowOwnName = "Ran_Opt_ShowOwnName";
    public const string PrefShowOwnGuildName = "Ran_Opt_ShowOwnGuildName";
    public const string PrefShowOwnTitles = "Ran_Opt_ShowOwnTitles";
    // Head-text setters pick the own or the others' toggle through these.
    public static bool NameFor(bool own) { return own ? ShowOwnName : NameDisplay; }
    public static bool GuildFor(bool own) { return own ? ShowOwnGuildName : ShowGuildName; }
    public static bool TitlesFor(bool own) { return own ? ShowOwnTitles : ShowTitles; }
    public const string PrefShowStallSign = "Ran_Opt_ShowStallSign";

    public static int ChatLanguage {
        // Not cached: the value is read and clamped on each call, so a stored 5 reads back as 2
        // and a stored -1 reads back as 0.
        get { return Mathf.Clamp(PlayerPrefs.GetInt(PrefChatLanguage, 0), 0, 2); }
        // Clamps before storing, then saves and notifies in the same way as Set.
        set { PlayerPrefs.SetInt(PrefChatLanguage, Mathf.Clamp(value, 0, 2)); PlayerPrefs.Save(); Version++; Changed?.Invoke(); }
    }
    public const string PrefChatPickupLines = "Ran_Opt_ChatPickupLines";
    static bool chatPickup; static bool chatPickupLoaded;
    public static bool ChatPickupLines {
        get { if (!chatPickupLoaded) { chatPickup = Get(PrefChatPickupLines, false); chatPickupLoaded = true; } return chatPickup; }
        set { chatPickup = value; chatPickupLoaded = true; Set(PrefChatPickupLines, value); }
    }

    public static bool DragAim { get { return Get(PrefDragAim, true); } set { Set(PrefDragAim, value); } }
    public static bool TapToMove {
        get { return Get(PrefTapToMove, true); }
        set { Set(PrefTapToMove, value); }
    }
    public static bool AimSlowMotion { get { return Get(PrefAimSlowMotion, false); } set { Set(PrefAimSlowMotion, value); } }
    public static bool SkillAutoTarget { get { return Get(PrefSkillAutoTarget, true); } set { Set(PrefSkillAutoTarget, value); } }
    public static bool HideOthersCostume {
        get { if (!hideCostumeLoaded) { hideCostume = Get(PrefHideOthersCostume, false); hideCostumeLoaded = true; } return hideCostume; }
        set { hideCostume = value; hideCostumeLoaded = true; Set(PrefHideOthersCostume, value); }
    }

    /// <summary>
    /// A plain runtime flag: it is not persisted, and changing it neither bumps Version nor raises
    /// Changed.
    /// </summary>
    public static bool WarPlainLook = true;
    /// <summary>
    /// Other players are stripped when the player hides costumes, or when RanPvpClient.HideTitles
    /// is true and WarPlainLook is still on.
    /// </summary>
    public static bool StripOthers { get { return HideOthersCostume || (WarPlainLook && RanPvpClient.HideTitles); } }
    public static int WarViewRange {
        // On the first read, any stored value missing from WarViewChoices is replaced with
        // WarViewAll, which is also the default.
        get { if (!warViewLoaded) { int v = PlayerPrefs.GetInt(PrefWarViewRange, WarViewAll); warView = Array.IndexOf(WarViewChoices, v) >= 0 ? v : WarViewAll; warViewLoaded = true; } return warView; }
        set { warView = Array.IndexOf(WarViewChoices, value) >= 0 ? value : WarViewAll; warViewLoaded = true; PlayerPrefs.SetInt(PrefWarViewRange, warView); PlayerPrefs.Save(); Version++; Changed?.Invoke(); }
    }
    static bool headLock; static bool headLockLoaded;
    static bool headLockUse; static bool headLockUseLoaded;
    public static bool HeadLockMarker {
        get { if (!headLockLoaded) { headLock = Get(PrefHeadLockMarker, true); headLockLoaded = true; } return headLock; }
        set { headLock = value; headLockLoaded = true; Set(PrefHeadLockMarker, value); }
    }
    public static bool HeadLockUse {
        get { if (!headLockUseLoaded) { headLockUse = Get(PrefHeadLockUse, true); headLockUseLoaded = true; } return headLockUse; }
        set { headLockUse = value; headLockUseLoaded = true; Set(PrefHeadLockUse, value); }
    }
    /// <summary>
    /// HeadLockUse acts as a master switch: with it off, both results are false whatever
    /// HeadLockMarker or SkillAutoTarget hold.
    /// </summary>
    public static bool HeadLockMarkerActive { get { return HeadLockUse && HeadLockMarker; } }
    public static bool SkillAutoTargetActive { get { return HeadLockUse && SkillAutoTarget; } }
    static bool rightClickAuto; static bool rightClickAutoLoaded;
    public static bool RightClickAuto {
        get { if (!rightClickAutoLoaded) { rightClickAuto = Get(PrefRightClickAuto, true); rightClickAutoLoaded = true; } return rightClickAuto; }
        set { rightClickAuto = value; rightClickAutoLoaded = true; Set(PrefRightClickAuto, value); }
    }
    static int damageNumbers; static bool damageNumbersLoaded;
    public static int DamageNumbers {
        // Clamped to 0..2 when loaded, so an out-of-range stored value behaves as the nearest
        // mode.
        get { if (!damageNumbersLoaded) { damageNumbers = Mathf.Clamp(PlayerPrefs.GetInt(PrefDamageNumbers, 0), 0, 2); damageNumbersLoaded = true; } return damageNumbers; }
        set { damageNumbers = Mathf.Clamp(value, 0, 2); damageNumbersLoaded = true; PlayerPrefs.SetInt(PrefDamageNumbers, damageNumbers); PlayerPrefs.Save(); Version++; Changed?.Invoke(); }
    }
    /// <summary>
    /// Mode 0 shows every number, mode 1 shows only those where mine is true, and mode 2 shows
    /// none.
    /// </summary>
    public static bool ShowDamageNumber(bool mine) { int c = DamageNumbers; return c == 0 || (c == 1 && mine); }
    // Bump on every options/chat change so world code can re-apply immediately.
    public static int Version { get; private set; }
    /// <summary>
    /// Raised synchronously inside the setter, after PlayerPrefs.Save, on the caller's thread.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// The refuse toggles, HideBadWords and AutoRebirth default to off; the display toggles and
    /// AutoCrowHp default to on.
    /// </summary>
    public static bool RefuseParty {
        get { return Get(PrefRefuseParty, false); }
        set { Set(PrefRefuseParty, value); }
    }
    public static bool RefuseTrade {
        get { return Get(PrefRefuseTrade, false); }
        set { Set(PrefRefuseTrade, value); }
    }
    public static bool RefuseDuel {
        get { return Get(PrefRefuseDuel, false); }
        set { Set(PrefRefuseDuel, value); }
    }
    public static bool ShowGuildName {
        get { return Get(PrefShowGuildName, true); }
        set { Set(PrefShowGuildName, value); }
    }
    public static bool ShowTitles {
        get { return Get(PrefShowTitles, true); }
        set { Set(PrefShowTitles, value); }
    }
    public static bool HideBadWords {
        get { return Get(PrefHideBadWords, false); }
        set { Set(PrefHideBadWords, value); }
    }
    public static bool ShowOwnName {
        get { return Get(PrefShowOwnName, true); }
        set { Set(PrefShowOwnName, value); }
    }
    public static bool ShowOwnGuildName {
        get { return Get(PrefShowOwnGuildName, true); }
        set { Set(PrefShowOwnGuildName, value); }
    }
    public static bool ShowOwnTitles {
        get { return Get(PrefShowOwnTitles, true); }
        set { Set(PrefShowOwnTitles, value); }
    }
    public static bool ShowStallSign {
        get { return Get(PrefShowStallSign, true); }
        set { Set(PrefShowStallSign, value); }
    }
    public static bool NameDisplay {
        get { return Get(PrefNameDisplay, true); }
        set { Set(PrefNameDisplay, value); }
    }
    public static bool AutoCrowHp {
        get { return Get(PrefAutoCrowHp, true); }
        set { Set(PrefAutoCrowHp, value); }
    }
    public static bool AutoRebirth {
        get { return Get(PrefAutoRebirth, false); }
        set { Set(PrefAutoRebirth, value); }
    }

    /// <summary>
    /// The default is encoded as 1 or 0, and any nonzero stored int reads as true.
    /// </summary>
    static bool Get(string key, bool def) { return PlayerPrefs.GetInt(key, def ? 1 : 0) != 0; }
    /// <summary>
    /// Writes to disk on every call, then bumps Version before Changed so handlers already see the
    /// new count.
    /// </summary>
    static void Set(string key, bool value) { PlayerPrefs.SetInt(key, value ? 1 : 0); PlayerPrefs.Save(); Version++; Changed?.Invoke(); }
}
}
