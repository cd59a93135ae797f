/*
 * Creates the modern HUD windows on first use, parents each one to a shared canvas, and routes HUD
 * button presses and server events to them. Attach is the single entry point: it adds the
 * component to the mobile HUD object, subscribes to the HUD buttons and to many static client
 * events, and replays invites, trade, death and stall state that arrived before binding. Most
 * gameplay windows compete for one center slot, so many handlers hide the already-built bag,
 * status or item info before showing their own window. Feedback handlers turn numeric server
 * replies into a chat line through Say or Refuse. Update keeps the large map's markers current
 * while it is open, and OnDestroy removes the static subscriptions.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Bridge between the generated mobile HUD and the scripted modern windows.
    /// The HUD scene stays lightweight, while these windows are created on demand
    /// and receive the server authoritative payload through GameSession/HudStateMapper.
    /// </summary>
    public sealed class RanHudWindows : MonoBehaviour
    {
        /// <summary>
        /// Set at the end of Attach and cleared in OnDestroy only while it still points at this
        /// component, so a newer instance is not wiped out by an older one being destroyed.
        /// </summary>
        public static RanHudWindows Instance { get; private set; }

        /// <summary>
        /// Source of the button events and target of the attack-button lock and the mail badge;
        /// OnDestroy needs it to unhook the buttons.
        /// </summary>
        private RanHudMobile hud;
        /// <summary>
        /// Parent transform for every window created here; Attach falls back to the HUD's parent
        /// when no canvas is given.
        /// </summary>
        private Transform canvas;
        /// <summary>
        /// Each window field stays null until its getter first builds it, which is why the hide
        /// calls elsewhere null-check the field instead of going through the getter: that way they
        /// never create a window just to hide it.
        /// </summary>
        private RanInventoryWindow inventory;
        private RanStatusWindow status;
        private RanLargeMapWindow largeMap;
        /// <summary>
        /// Player object cached by Update for the large map markers, looked up again on each frame
        /// while it is still null.
        /// </summary>
        private GameObject largeMapPlayer;
        private RanClubAskWindow clubAsk;    // modern PARTYTEMP-style (also used for alliance)
        private RanClubMakeWindow clubMake;  // modern CA_CLUB_CREATE / CA_CLUB_RANK_UP
        private RanBusWindow bus;
        private RanTaxiWindow taxi;
        private RanItemInfoWindow itemInfo;
        private RanPetRenameWindow petRename;
        private RanCardSlotPickWindow cardSlotPick;
        private RanStatsResetWindow statsReset;
        private RanSelectBoxWindow selectBox;
        private RanWrapWindow wrapPick;
        private RanLookCardWindow lookCard;
        private RanRenameWindow rename;
        private RanClassChangeWindow classChange;
        private RanTravelPassWindow travelPass;
        private RanVipRoomWindow vipRoom;
        private RanBuffBoxWindow buffBox;
        private RanStallSetupWindow stallSetup;
        private RanStallSaleLogWindow stallSaleLog;
        private RanStallWindow stallWindow;
        private RanMarketSearchWindow marketSearch;
        private RanBotWindow bot;
        private RanBotPotionWindow botPotions;
        private RanBotSkillWindow botSkills;
        private RanAutoSellWindow autoSell;
        private RanAutoSellOptionWindow autoSellOption;
        private RanAutoSellHistoryWindow autoSellHistory;
        private RanAutoSellConfirmWindow autoSellConfirm;
        private RanGrindWindow grind;

        /// <summary>
        /// Auto battle is one connected flow: the Potion, Skill and Auto Sell lists
        /// are reached from the Auto Battle window and return to it when they close.
        /// </summary>
        public RanBotWindow Bot
        {
            // Creation happens only once because of the null check, so the three button handlers
            // are attached exactly once even though the getter is called many times.
            get
            {
                if (bot == null)
                {
                    bot = RanAtlasWindow.Create<RanBotWindow>(canvas);
                    bot.PotionsPressed += () =>
                    {
                        // Each sub-list replaces the Auto Battle window rather than stacking on
                        // it; the sub-list's Closed handler brings the Bot window back.
                        bot.Hide();
                        // Rebuild runs before Show so the list fills its contents before it
                        // becomes visible.
                        BotPotions.Rebuild();
                        BotPotions.Show();
                    };
                    bot.SkillsPressed += () =>
                    {
                        bot.Hide();
                        BotSkills.Rebuild();
                        BotSkills.Show();
                    };
                    bot.AutoSellPressed += () =>
                    {
                        bot.Hide();
                        AutoSell.Rebuild();
                        AutoSell.Show();
                    };
                }
                return bot;
            }
        }

        public RanBotPotionWindow BotPotions
        {
            get
            {
                if (botPotions == null)
                {
                    botPotions = RanAtlasWindow.Create<RanBotPotionWindow>(canvas);
                    // Closing the potion list calls ReopenBot, which rebuilds and shows Auto
                    // Battle again and closes the loop started by PotionsPressed.
                    botPotions.Closed += ReopenBot;
                }
                return botPotions;
            }
        }

        public RanBotSkillWindow BotSkills
        {
            get
            {
                if (botSkills == null)
                {
                    botSkills = RanAtlasWindow.Create<RanBotSkillWindow>(canvas);
                    botSkills.Closed += ReopenBot;
                }
                return botSkills;
            }
        }

        public RanAutoSellWindow AutoSell
        {
            get
            {
                if (autoSell == null)
                {
                    autoSell = RanAtlasWindow.Create<RanAutoSellWindow>(canvas);
                    // Option and History sit one level below Auto Sell: each hides Auto Sell, and
                    // its own Closed handler brings Auto Sell back, whose Closed in turn reopens
                    // Auto Battle.
                    autoSell.AddOptionPressed += () =>
                    {
                        autoSell.Hide();
                        AutoSellOption.Show();
                    };
                    autoSell.HistoryPressed += () =>
                    {
                        autoSell.Hide();
                        AutoSellHistory.Show();
                    };
                    autoSell.Closed += ReopenBot;
                }
                return autoSell;
            }
        }

        public RanAutoSellOptionWindow AutoSellOption
        {
            get
            {
                if (autoSellOption == null)
                {
                    autoSellOption = RanAtlasWindow.Create<RanAutoSellOptionWindow>(canvas);
                    // A type picked in the option list is added to the Auto Sell rules through the
                    // AutoSell getter, which builds that window if needed.
                    autoSellOption.Picked += type => AutoSell.AddWanted(type);
                    // The Back button goes to the rules the list was opened from.
                    autoSellOption.ReturnToRules = ReopenAutoSell;
                    // Closing the option list by any means goes to the same place as its Back
                    // button, so both paths rebuild and show the rules list.
                    autoSellOption.Closed += ReopenAutoSell;
                }
                return autoSellOption;
            }
        }

        public RanAutoSellHistoryWindow AutoSellHistory
        {
            get
            {
                if (autoSellHistory == null)
                {
                    autoSellHistory = RanAtlasWindow.Create<RanAutoSellHistoryWindow>(canvas);
                    autoSellHistory.Closed += ReopenAutoSell;
                }
                return autoSellHistory;
            }
        }

        /// <summary>
        /// The sold-items list (it has to scroll), shown for manual sells
        /// and the auto ones - both with the same popup and the same buttons.
        /// </summary>
        public RanAutoSellConfirmWindow AutoSellConfirm
        {
            get
            {
                // No Closed handler is attached here, so closing the confirm popup reopens no
                // other window.
                if (autoSellConfirm == null)
                    autoSellConfirm = RanAtlasWindow.Create<RanAutoSellConfirmWindow>(canvas);
                return autoSellConfirm;
            }
        }

        public void ShowAutoSellConfirm(List<GameSession.OwnedItem> rows)
        {
            // Inventory and status share the center slot; the batch popup would be
            // hidden behind them.
            if (inventory != null) inventory.Hide();
            if (status != null) status.Hide();
            // The rows are passed as given to Open; this method adds nothing except clearing the
            // center slot first.
            AutoSellConfirm.Open(rows);
        }

        /// <summary>The auto sell sub-lists go back to the auto sell window.</summary>
        private void ReopenAutoSell()
        {
            // Rebuild first so any option picked in the sub-list shows up when the rules list
            // reappears.
            AutoSell.Rebuild();
            AutoSell.Show();
        }

        private void ReopenBot()
        {
            // Goes through the Bot getter, so it also works if the Auto Battle window was never
            // built.
            Bot.Rebuild();
            Bot.Show();
        }

        public void ToggleBot()
        {
            // The center windows are hidden whether the bot window ends up opening or closing.
            if (inventory != null) inventory.Hide();
            if (status != null) status.Hide();
            if (itemInfo != null) itemInfo.Hide();

            // A second press closes the window without a rebuild; only an opening press refreshes
            // its contents.
            if (Bot.IsOpen) { Bot.Hide(); return; }
            Bot.Rebuild();
            Bot.Show();
        }

        public RanItemInfoWindow ItemInfo
        {
            get
            {
                if (itemInfo == null)
                {
                    itemInfo = RanAtlasWindow.Create<RanItemInfoWindow>(canvas);
                }
                return itemInfo;
            }
        }

        /// <summary>
        /// Built on demand by the NpcShop getter; OnTalkPage hides it through this field so a page
        /// never creates the shop.
        /// </summary>
        private RanNpcShopWindow npcShop;

        /// <summary>NPC shop window.</summary>
        public RanNpcShopWindow NpcShop
        {
            get
            {
                if (npcShop == null)
                {
                    npcShop = RanAtlasWindow.Create<RanNpcShopWindow>(canvas);
                }
                return npcShop;
            }
        }

        /// <summary>Existing shop only — does not create the window.</summary>
        public RanNpcShopWindow NpcShopIfBuilt { get { return npcShop; } }

        /// <summary>Item grind window.</summary>
        public RanGrindWindow Grind
        {
            get
            {
                if (grind == null)
                {
                    grind = RanAtlasWindow.Create<RanGrindWindow>(canvas);
                }
                return grind;
            }
        }

        /// <summary>Existing grind only — result feedback must not create/open the window.</summary>
        public RanGrindWindow GrindIfBuilt { get { return grind; } }

        private RanNpcTalkWindow npcTalk;

        /// <summary>NPC dialog, used by the live talk flow.</summary>
        public RanNpcTalkWindow NpcTalk
        {
            get
            {
                if (npcTalk == null)
                {
                    npcTalk = RanAtlasWindow.Create<RanNpcTalkWindow>(canvas);
                }
                return npcTalk;
            }
        }

        private RanQuestWindow questWindow;
        private RanQuestTracker questTracker;

        /// <summary>Quest window.</summary>
        public RanQuestWindow Quest
        {
            get
            {
                if (questWindow == null)
                {
                    questWindow = RanAtlasWindow.Create<RanQuestWindow>(canvas);
                }
                return questWindow;
            }
        }

        /// <summary>
        /// Handler for RanQuestState.PageReceived, subscribed in Attach; the first page builds the
        /// dialog window through the NpcTalk getter.
        /// </summary>
        private void OnTalkPage(RanQuestState.TalkPage page)
        {
            // A new page always replaces whatever the previous page was showing
            // (e.g. Buy/Sell choice -> shop), rather than stacking.
            if (npcShop != null) npcShop.Hide();
            NpcTalk.ShowPage(page);
        }

        /// <summary>
        /// The server answered an action chosen on the NPC dialog. On success the
        /// matching window opens and the dialog closes.
        /// </summary>
        private void OnTalkAction(int gaeaId, int sub, int result)
        {
            // Shop.
            if (sub == 1 && result == 0)
            {
                if (npcTalk != null) npcTalk.Hide();
                // The shop opens for the NPC's gaeaId without hiding the bag, matching the rule
                // that the shop may sit next to the inventory.
                NpcShop.OpenFor(gaeaId);
                return;
            }
            // Storage.
            if (sub == 0 && result == 0)
            {
                if (npcTalk != null) npcTalk.Hide();
                // Unlike the shop, storage also clears the bag and item info, because storage uses
                // the center slot.
                if (inventory != null) inventory.Hide();
                if (itemInfo != null) itemInfo.Hide();
                Storage.OpenFor(gaeaId);
                return;
            }
            // Club creation.
            if (sub == 7 && result == 0)
            {
                if (npcTalk != null) npcTalk.Hide();
                ClubMake.ShowMake(gaeaId);
                return;
            }
            // Club rank-up.
            if (sub == 8 && result == 0)
            {
                if (npcTalk != null) npcTalk.Hide();
                ClubMake.ShowRankUp(gaeaId);
                return;
            }
            // Club storage.
            if (sub == 11 && result == 0)
            {
                if (npcTalk != null) npcTalk.Hide();
                // Club storage and gamble are opened by static calls that take the canvas, so this
                // class keeps no field for them.
                RanClubWindow.OpenStorage(canvas, gaeaId);
                return;
            }
            // Gamble.
            if (sub == 13 && result == 0)
            {
                if (npcTalk != null) npcTalk.Hide();
                RanGambleWindow.OpenFor(canvas, gaeaId);
                return;
            }
            // Bus route list of this NPC.
            if (sub == 6 && result == 0)
            {
                if (npcTalk != null) npcTalk.Hide();
                // The route list comes from the last cached bus data; when none is cached a
                // refusal line is shown instead of an empty window.
                if (RanTransportClient.LastBus != null)
                    Bus.ShowList(RanTransportClient.LastBus);
                else
                    Refuse(Tr.T("ไม่มีข้อมูลเส้นทางรถบัส"));
                return;
            }
            // Summon hire, sent with the selected talk instance's id.
            if (sub == 19 && result == 0)
            {
                if (npcTalk != null) npcTalk.Hide();
                // The hire request carries both the NPC's gaeaId and the id kept in RanQuestState
                // when the talk entry was selected.
                RanSummonPlaceholder.SendHire(gaeaId, RanQuestState.LastSelectedTalkGlobId);
                return;
            }
            // These finished actions close the dialog; all others keep it open.
            if (result == 0)
            {
                // With result 0, sub values 2, 3 and 5 close the dialog; any other sub not handled
                // above, such as 4, leaves it open.
                if (sub == 2 || sub == 3 || sub == 5)
                {
                    if (npcTalk != null) npcTalk.Hide();
                }
            }
        }

        public void ToggleQuest()
        {
            if (inventory != null) inventory.Hide();
            if (status != null) status.Hide();
            if (itemInfo != null) itemInfo.Hide();
            // Quest.Toggle builds the quest window on the first press.
            Quest.Toggle();
        }

        /// <summary>
        /// Shared by the NPC path in OnTalkAction and the card path in OnStorageOpenedByCard;
        /// StorageIfBuilt returns this field without creating it.
        /// </summary>
        private RanStorageWindow storageWindow;
        /// <summary>Storage window, opened from an NPC or a storage card.</summary>
        public RanStorageWindow Storage
        {
            get
            {
                if (storageWindow == null)
                {
                    storageWindow = RanAtlasWindow.Create<RanStorageWindow>(canvas);
                }
                return storageWindow;
            }
        }

        private RanEquipSideWindow equipSide;

        public RanEquipSideWindow EquipSide
        {
            get
            {
                if (equipSide == null)
                {
                    equipSide = RanAtlasWindow.Create<RanEquipSideWindow>(canvas);
                }
                return equipSide;
            }
        }

        /// <summary>Existing storage window only — does not create it.</summary>
        public RanStorageWindow StorageIfBuilt { get { return storageWindow; } }

        /// <summary>
        /// The storage window was opened from a storage card rather than an NPC.
        /// </summary>
        private void OnStorageOpenedByCard()
        {
            if (npcTalk != null) npcTalk.Hide();
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            // The card path uses ShowFromCard because it has no NPC gaeaId to pass to OpenFor.
            Storage.ShowFromCard();
        }

        private RanStorageCardWindow storageCard;

        /// <summary>Storage card window.</summary>
        public RanStorageCardWindow StorageCard
        {
            get
            {
                if (storageCard == null)
                {
                    storageCard = RanAtlasWindow.Create<RanStorageCardWindow>(canvas);
                }
                return storageCard;
            }
        }

        private RanTradeWindow tradeWindow;
        private RanTradeInviteWindow tradeInvite;

        public RanTradeWindow Trade
        {
            get
            {
                if (tradeWindow == null)
                {
                    tradeWindow = RanAtlasWindow.Create<RanTradeWindow>(canvas);
                }
                return tradeWindow;
            }
        }

        public RanTradeInviteWindow TradeInvite
        {
            get
            {
                if (tradeInvite == null)
                {
                    tradeInvite = RanAtlasWindow.Create<RanTradeInviteWindow>(canvas);
                }
                return tradeInvite;
            }
        }

        private void OnTradeInvite(RanTradeClient.InviteInfo invite)
        {
            // Each invite goes to the same lazily built popup, so a newer invite is shown in the
            // window the previous one used.
            TradeInvite.ShowInvite(invite);
        }

        private void OnTradeOpened()
        {
            // The trade takes the center slot: bag, status, shop, dialog and
            // storage all close.
            if (inventory != null) inventory.Hide();
            if (status != null) status.Hide();
            if (itemInfo != null) itemInfo.Hide();
            if (npcShop != null) npcShop.Hide();
            if (npcTalk != null) npcTalk.Hide();
            // Storage is the only window here checked with IsOpen before Hide; the others are
            // hidden as soon as they are built.
            if (storageWindow != null && storageWindow.IsOpen) storageWindow.Hide();
            if (playerTap != null) playerTap.Hide();
            // Trade.Show builds the trade window on first use; Attach also calls this handler when
            // a trade is already active at bind time.
            Trade.Show();
        }

        private RanPartyInviteWindow partyInvite;

        public RanPartyInviteWindow PartyInvite
        {
            get
            {
                if (partyInvite == null)
                {
                    partyInvite = RanAtlasWindow.Create<RanPartyInviteWindow>(canvas);
                }
                return partyInvite;
            }
        }

        private RanPartyJoinAskWindow partyJoinAsk;
        private RanPlayerReportWindow playerReport;
        private RanPlayerTapWindow playerTap;
        /// <summary>
        /// The WorldNet instance seen at Attach time, kept so that OnDestroy unhooks the same
        /// object it subscribed to even if WorldNet.Instance changes later.
        /// </summary>
        private WorldNet tapNet;
        /// <summary>
        /// Handler for WorldNet.PlayerTapped; chaNum identifies the tapped character, and the tap
        /// menu is built on the first tap.
        /// </summary>
        private void OnPlayerTapped(int chaNum) => PlayerTap.ShowFor(chaNum);
        private RanEmojiPickerWindow emojiPicker;

        public RanPlayerReportWindow PlayerReport
        {
            get
            {
                if (playerReport == null)
                {
                    playerReport = RanAtlasWindow.Create<RanPlayerReportWindow>(canvas);
                }
                return playerReport;
            }
        }

        public RanPlayerTapWindow PlayerTap
        {
            get
            {
                if (playerTap == null) playerTap = RanAtlasWindow.Create<RanPlayerTapWindow>(canvas);
                return playerTap;
            }
        }

        public RanEmojiPickerWindow EmojiPicker
        {
            get
            {
                if (emojiPicker == null) emojiPicker = RanAtlasWindow.Create<RanEmojiPickerWindow>(canvas);
                return emojiPicker;
            }
        }

        private void OnPartyInvite(RanPartyClient.InviteInfo invite)
        {
            // Like OnTradeInvite, this is also called directly from Attach to replay an invite
            // that was pending before binding.
            PartyInvite.ShowInvite(invite);
        }

        /// <summary>Leader approval for a member asking to join.</summary>
        private void OnPartyJoinAsk(int chaNum, string name, int level, int classIndex)
        {
            // This popup has no public getter, so it is built here on the first join request and
            // reused afterwards.
            if (partyJoinAsk == null)
                partyJoinAsk = RanAtlasWindow.Create<RanPartyJoinAskWindow>(canvas);
            partyJoinAsk.ShowAsk(chaNum, name, level, classIndex);
        }

        private RanDuelInviteWindow duelInvite;
        private RanDuelBanner duelBanner;

        public RanDuelInviteWindow DuelInvite
        {
            get
            {
                if (duelInvite == null)
                    duelInvite = RanAtlasWindow.Create<RanDuelInviteWindow>(canvas);
                return duelInvite;
            }
        }

        private void OnDuelAsked(int reqChaNum, string reqName)
        {
            // Handler for RanPvpClient.DuelAsked; the requester's chaNum and name are passed on
            // unchanged.
            DuelInvite.ShowAsk(reqChaNum, reqName);
        }

        private RanClubBattleAskWindow clubBattleAsk;
        private RanClubBattleDeclareWindow clubBattleDeclare;

        public RanClubBattleAskWindow ClubBattleAsk
        {
            get
            {
                if (clubBattleAsk == null)
                    clubBattleAsk = RanAtlasWindow.Create<RanClubBattleAskWindow>(canvas);
                return clubBattleAsk;
            }
        }

        public RanClubBattleDeclareWindow ClubBattleDeclare
        {
            get
            {
                if (clubBattleDeclare == null)
                    clubBattleDeclare = RanAtlasWindow.Create<RanClubBattleDeclareWindow>(canvas);
                return clubBattleDeclare;
            }
        }

        private void OnClubBattleChallenged(int fromClub, string fromName, int minutes)
        {
            // Challenge and truce offers share one ask window, each filled through its own Show
            // method.
            ClubBattleAsk.ShowChallenge(fromClub, fromName, minutes);
        }

        private void OnClubBattleTruceOffered(int fromClub, string fromName)
        {
            ClubBattleAsk.ShowTruce(fromClub, fromName);
        }

        private void OnDuelStarted()
        {
            // The whole-screen countdown, kept until the server ends the duel,
            // not a passing notice.
            if (duelBanner == null)
                duelBanner = RanDuelBanner.Attach(canvas);
        }

        private RanRebirthWindow rebirth;

        public RanRebirthWindow Rebirth
        {
            get
            {
                if (rebirth == null)
                {
                    rebirth = RanAtlasWindow.Create<RanRebirthWindow>(canvas);
                }
                return rebirth;
            }
        }

        private RanBuffCancelWindow buffCancel;
        public RanBuffCancelWindow BuffCancel
        {
            get
            {
                if (buffCancel == null)
                    buffCancel = RanAtlasWindow.Create<RanBuffCancelWindow>(canvas);
                return buffCancel;
            }
        }

        private void OnResurrectInfo(RanDeathClient.Info info)
        {
            // Allows is tested with the values 16, 1 and 8. Only the combination 16 without 1 and
            // without 8 takes this branch; for example, if 16 and 1 are both allowed, execution
            // falls through to the offer.
            if (info.Allows(16)
                && !info.Allows(1)
                && !info.Allows(8))
            {
                // Forced wait: counting seconds, no buttons.
                RanDeathOverlay.Show(Mathf.CeilToInt(info.ForcedSeconds));
                return;
            }
            // When 16 is allowed alongside another choice the overlay is removed; if 16 is not
            // allowed the overlay is left untouched and only the offer is shown.
            if (info.Allows(16)) RanDeathOverlay.Hide();
            Rebirth.ShowOffer(info);
        }

        /// <summary>
        /// When the character is no longer down, the death overlay and the pending
        /// offer are cleared and an open rebirth window closes.
        /// </summary>
        private void OnDownStateChanged(bool down)
        {
            // Only the change to not-down does anything; going down is handled by the death info
            // that arrives in OnResurrectInfo.
            if (down) return;
            RanDeathOverlay.Hide();
            // Clearing the pending info stops a later Attach from replaying an offer that no
            // longer applies, since Attach shows RanDeathClient.Pending when it is set.
            RanDeathClient.ClearPending();
            if (rebirth != null && rebirth.IsOpen) rebirth.Hide();
        }

        public RanLargeMapWindow LargeMap
        {
            get
            {
                if (largeMap == null)
                {
                    largeMap = RanAtlasWindow.Create<RanLargeMapWindow>(canvas);
                    // The click handler is attached once, when the window is first built.
                    largeMap.MapClicked += OnLargeMapClicked;
                }
                return largeMap;
            }
        }

        /// <summary>
        /// Large map click: the click is converted to a world position and the
        /// player walks there.
        /// </summary>
        private void OnLargeMapClicked(Vector2 uv)
        {
            Vector3 worldPos;
            // A UV that cannot be converted for the current map is ignored without any message.
            if (!RanMapAxis.TryWorldFromUv(GameSession.MapId, uv, out worldPos)) return;
            // The player is looked up on each click, by tag first and then by two object names;
            // this does not use the Update cache.
            GameObject player = GameObject.FindWithTag("Player")
                ?? GameObject.Find("PlayerCharacter")
                ?? GameObject.Find("Player");
            if (player == null) return;
            PlayerMovement movement = player.GetComponent<PlayerMovement>();
            if (movement == null) return;
            // A running bot is stopped first, because it steers the shared movement
            // and its own next tick would cancel this click.
            if (RanBotSettings.Running)
            {
                RanBotSettings.Running = false;
                RanAutoBot.Instance?.Stop();
                RanBotRangeVisualizer.Instance?.HideIfNotRunning();
                RanHudMobile.Instance?.PaintAuto();
                RanBotSettings.Touch();
            }
            // The click is recorded as a player action before the walk starts, whether or not a
            // bot was running.
            RanAutoBot.NotePlayerAction();
            movement.WalkTo(worldPos);
        }

        public RanInventoryWindow Inventory
        {
            get
            {
                if (inventory == null)
                {
                    inventory = RanAtlasWindow.Create<RanInventoryWindow>(canvas);
                }
                return inventory;
            }
        }

        public RanStatusWindow Status
        {
            get
            {
                if (status == null)
                {
                    // The apply and pending handlers and the three GameSession subscriptions are
                    // added only when the window is first built; FeedStatus then paints the
                    // current values at once instead of waiting for the next change event.
                    status = RanAtlasWindow.Create<RanStatusWindow>(canvas);
                    status.StatApplyPressed += OnStatApply;
                    status.PendingChanged += OnStatPendingChanged;
                    GameSession.StatsChanged += FeedStatus;
                    GameSession.CombatStatsChanged += FeedStatus;
                    GameSession.ProgressChanged += FeedStatus;
                    FeedStatus();
                }
                return status;
            }
        }

        /// <summary>Paints the status window from the session: the character, its vitals, stats and free points, and its combat values.</summary>
        private void FeedStatus()
        {
            // Reads status without a null check; this is fine because FeedStatus is only
            // subscribed and called after the Status getter has assigned the field.
            status.SetName(GameSession.Name);
            status.SetExp(GameSession.Exp, GameSession.ExpToNext);
            status.SetVitals(GameSession.Level, GameSession.Hp, GameSession.MaxHp, GameSession.Mp, GameSession.MaxMp, GameSession.Sp, GameSession.MaxSp);
            // Only the school name is filled in; the three other text fields are passed empty and
            // the number is 0.
            status.SetSocial(RanItemColors.SchoolName(GameSession.School), string.Empty, string.Empty, string.Empty, 0);
            status.SetAttributes(GameSession.Power, GameSession.Dex, GameSession.Spirit, GameSession.Intel, GameSession.Str, GameSession.Sta, GameSession.StatPoint);
            // The item share values are sent separately from the totals above, in the same order:
            // pow, dex, spi, int, str, sta.
            status.SetAttributeItemShare(GameSession.ItemPow, GameSession.ItemDex, GameSession.ItemSpi, GameSession.ItemInt, GameSession.ItemStr, GameSession.ItemSta);
            status.SetCombatStats(GameSession.DamageLow, GameSession.DamageHigh, GameSession.Defense, GameSession.HitRate, GameSession.AvoidRate,
                GameSession.PowerMelee, GameSession.PowerRange, GameSession.PowerMagic, GameSession.ResistFire, GameSession.ResistIce,
                GameSession.ResistElectric, GameSession.ResistPoison, GameSession.ResistSpirit);
        }

        /// <summary>
        /// Pending +/- buttons only change the local allocation plan in
        /// RanStatusWindow. While points are pending, the server is asked for the
        /// derived stat preview; with none pending the preview is cleared.
        /// </summary>
        private void OnStatPendingChanged(int[] pending)
        {
            // With no window, no plan or no character there is nothing to preview, and the current
            // preview is left as it is.
            if (status == null || pending == null || !GameSession.HasCharacter)
            {
                return;
            }

            // The plan counts as empty when its deltas add up to zero; for example {2, 0, 1, 0, 0,
            // 0} totals 3 and triggers a preview request.
            int total = 0;
            foreach (int delta in pending)
            {
                total += delta;
            }

            if (total == 0)
            {
                status.ClearDerivedDelta();
                return;
            }

            // If WorldNet is missing no request is sent and the old preview stays on screen.
            WorldNet.Instance?.SendStatPreviewRequest(pending);
        }

        /// <summary>Sends one request per pending point so the server stays authoritative.</summary>
        private void OnStatApply(int[] pending)
        {
            if (pending == null || WorldNet.Instance == null)
            {
                return;
            }

            // The array index is the stat index and the value is how many points to add; for
            // example {2, 0, 1} sends SendStatUpRequest(0) twice and SendStatUpRequest(2) once,
            // three requests in total. Entries of zero or less send nothing.
            for (int ai = 0; ai < pending.Length; ai++)
            {
                for (int i = 0; i < pending[ai]; i++)
                {
                    WorldNet.Instance.SendStatUpRequest(ai);
                }
            }
        }

        /// <summary>
        /// These three accessors return null until the matching window has been opened once, so
        /// callers must check for null.
        /// </summary>
        public RanItemInfoWindow ItemInfoIfBuilt { get { return itemInfo; } }
        public RanStatusWindow StatusIfBuilt { get { return status; } }
        public RanInventoryWindow InventoryIfBuilt { get { return inventory; } }

        /// <summary>Attaches the component to the mobile bridge and gives it a canvas parent.</summary>
        public static RanHudWindows Attach(RanHudMobile hud, Transform canvas)
        {
            // The component lives on the HUD's own GameObject, so it is destroyed together with
            // the HUD, and OnDestroy then runs.
            var windows = hud.gameObject.AddComponent<RanHudWindows>();
            windows.hud = hud;
            // A null canvas falls back to the HUD's parent transform.
            windows.canvas = canvas != null ? canvas : hud.transform.parent;

            // HUD buttons.
            hud.QuickSlotsPressed += windows.ToggleMenu;
            hud.MenuPressed += ToggleSystemMenu;
            hud.BagPressed += windows.ToggleInventory;
            hud.SkillsPressed += windows.ToggleSkills;
            hud.PartyPressed += windows.ToggleParty;
            hud.ClubPressed += windows.ToggleClub;
            hud.FriendPressed += windows.ToggleFriend;
            hud.EmotePressed += windows.ToggleEmote;
            hud.VehiclePressed += windows.OnVehiclePressed;
            hud.PetPressed += windows.TogglePet;
            hud.VitalsPressed += windows.ToggleStatus;
            hud.MinimapPressed += windows.ToggleLargeMap;
            hud.AutoPressed += windows.ToggleBot;
            hud.QuestPressed += windows.ToggleQuest;
            // Cycle the locked target: nearest first, next on each press.
            hud.TargetPressed += () => CombatController.Instance?.CycleTarget();
            RanQuestState.PageReceived += windows.OnTalkPage;
            RanQuestState.ActionReceived += windows.OnTalkAction;
            // A tap on another player's body opens the player menu (trade, stall, whisper, ...).
            windows.tapNet = WorldNet.Instance;
            // Without a WorldNet at bind time, taps on players and NPCs are not hooked, and
            // nothing retries later.
            if (windows.tapNet != null) windows.tapNet.PlayerTapped += windows.OnPlayerTapped;
            if (windows.tapNet != null) windows.tapNet.NpcTapped += RanQuestState.SendNpcTalkOpen;
            // The tracker receives a callback that opens the quest window on the given quest id
            // through the Quest getter.
            windows.questTracker = RanQuestTracker.Attach(windows.canvas, id => windows.Quest.ShowQuest(id));
            RanPartyClient.InviteReceived += windows.OnPartyInvite;
            RanPartyClient.JoinAskReceived += windows.OnPartyJoinAsk;
            // An invite that arrived before this HUD was bound is shown now.
            if (RanPartyClient.PendingInvite != null)
                windows.OnPartyInvite(RanPartyClient.PendingInvite);
            // Alliance uses the same modern two-button popup as party invites.
            RanClubClient.AskReceived += windows.OnClubAsk;
            RanFriendClient.AddRequest += windows.OnFriendAddRequest;
            // The friend request is replayed only when the pending name is non-empty.
            if (!string.IsNullOrEmpty(RanFriendClient.PendingRequest))
                windows.OnFriendAddRequest(RanFriendClient.PendingRequest);
            RanPvpClient.DuelAsked += windows.OnDuelAsked;
            RanClubBattleClient.Challenged += windows.OnClubBattleChallenged;
            RanClubBattleClient.TruceOffered += windows.OnClubBattleTruceOffered;
            RanPvpClient.DuelStarted += windows.OnDuelStarted;
            RanTradeClient.InviteReceived += windows.OnTradeInvite;
            RanTradeClient.Opened += windows.OnTradeOpened;
            // A request that landed before this HUD was bound is re-surfaced,
            // exactly like the party invite above.
            if (RanTradeClient.PendingInvite != null)
                windows.OnTradeInvite(RanTradeClient.PendingInvite);
            // A trade that is already running clears the center slot and shows the trade window,
            // as if the Opened event had just fired.
            if (RanTradeClient.Active)
                windows.OnTradeOpened();
            RanDeathClient.InfoReceived += windows.OnResurrectInfo;
            // A death offer pending at bind time goes through the same branching as a live one.
            if (RanDeathClient.Pending != null)
                windows.OnResurrectInfo(RanDeathClient.Pending);
            GameSession.DownStateChanged += windows.OnDownStateChanged;
            // Vehicle answers from the server.
            RanVehicleClient.ActiveFb += windows.OnVehicleActiveFb;
            RanVehicleClient.BatteryFb += windows.OnVehicleBatteryFb;
            RanVehicleClient.BoostFb += windows.OnVehicleBoostFb;
            // Bus/taxi movement answers; these messages are the player's only confirmation.
            RanTransportClient.MoveResult += windows.OnMoveResult;
            RanTransportClient.BusStationsReceived += windows.OnBusStations;
            RanTransportClient.TaxiStationsReceived += windows.OnTaxiStations;
            // Pet answers: card, food, skill learning, rename, skill slot, skin,
            // look, accessory and skill change.
            RanPetClient.CardFb += windows.OnPetCardFb;
            RanPetClient.FoodFb += windows.OnPetFoodFb;
            RanPetClient.LearnFb += windows.OnPetLearnFb;
            RanPetClient.RenameFb += windows.OnPetRenameFb;
            RanPetClient.SlotFb += windows.OnPetSlotFb;
            RanPetClient.SkinFb += windows.OnPetSkinFb;
            RanPetClient.LookFb += windows.OnPetLookFb;
            RanPetClient.AccFb += windows.OnPetAccFb;
            RanPetClient.SkillChangeFb += windows.OnPetSkillChangeFb;
            RanSummonPlaceholder.HireFb += windows.OnHireSummonFb;
            // Player stalls: browsing another stall, the market search and our own stall.
            RanMarketClient.BrowseReceived += windows.OnStallBrowse;
            RanMarketClient.SearchOpened += windows.OnSearchOpened;
            RanMarketClient.StallOpened += windows.OnMyStallOpened;
            RanMarketClient.StallClosed += windows.OnMyStallClosed;
            // The post office and the unread counter on the MAIL menu tile.
            RanPostClient.Opened += windows.OnPostBoxOpened;
            RanPostClient.NotifyChanged += windows.OnPostNotify;
            // Storage opened from a storage card, without an NPC dialog.
            RanStorageClient.OpenedByCard += windows.OnStorageOpenedByCard;
            hud.MailPressed += windows.ToggleMail;
            // A session that starts with a stall already open must come back with
            // attack blocked.
            if (RanMarketClient.MyStallOpen) windows.OnMyStallOpened();
            // Called once so the mail badge shows the unread count from the start instead of
            // waiting for the first NotifyChanged event.
            windows.OnPostNotify();

            // Instance is assigned last, so during the replays above it still holds its previous
            // value.
            Instance = windows;
            return windows;
        }

        /// <summary>
        /// The static client events would otherwise keep calling this destroyed component's
        /// handlers, so each static subscription made in Attach is removed here; the HUD button
        /// hooks are removed in the null-guarded blocks.
        /// </summary>
        private void OnDestroy()
        {
            // The check stops a newer instance set by a later Attach from being cleared by this
            // older one.
            if (Instance == this) Instance = null;
            RanVehicleClient.ActiveFb -= OnVehicleActiveFb;
            RanVehicleClient.BatteryFb -= OnVehicleBatteryFb;
            RanVehicleClient.BoostFb -= OnVehicleBoostFb;
            RanTransportClient.MoveResult -= OnMoveResult;
            RanTransportClient.BusStationsReceived -= OnBusStations;
            RanTransportClient.TaxiStationsReceived -= OnTaxiStations;
            RanPetClient.CardFb -= OnPetCardFb;
            RanPetClient.FoodFb -= OnPetFoodFb;
            RanPetClient.LearnFb -= OnPetLearnFb;
            RanPetClient.RenameFb -= OnPetRenameFb;
            RanPetClient.SlotFb -= OnPetSlotFb;
            RanPetClient.SkinFb -= OnPetSkinFb;
            RanPetClient.LookFb -= OnPetLookFb;
            RanPetClient.AccFb -= OnPetAccFb;
            RanPetClient.SkillChangeFb -= OnPetSkillChangeFb;
            RanSummonPlaceholder.HireFb -= OnHireSummonFb;
            RanMarketClient.BrowseReceived -= OnStallBrowse;
            RanMarketClient.SearchOpened -= OnSearchOpened;
            RanMarketClient.StallOpened -= OnMyStallOpened;
            RanMarketClient.StallClosed -= OnMyStallClosed;
            RanPostClient.Opened -= OnPostBoxOpened;
            RanPostClient.NotifyChanged -= OnPostNotify;
            RanStorageClient.OpenedByCard -= OnStorageOpenedByCard;
            if (hud != null)
            {
                hud.VehiclePressed -= OnVehiclePressed;
                hud.PetPressed -= TogglePet;
                hud.MailPressed -= ToggleMail;
            }
            RanClubClient.AskReceived -= OnClubAsk;
            RanFriendClient.AddRequest -= OnFriendAddRequest;
            RanPvpClient.DuelAsked -= OnDuelAsked;
            RanClubBattleClient.Challenged -= OnClubBattleChallenged;
            RanClubBattleClient.TruceOffered -= OnClubBattleTruceOffered;
            RanPvpClient.DuelStarted -= OnDuelStarted;
            hud.ClubPressed -= ToggleClub;
            hud.FriendPressed -= ToggleFriend;
            hud.EmotePressed -= ToggleEmote;
            RanPartyClient.InviteReceived -= OnPartyInvite;
            RanPartyClient.JoinAskReceived -= OnPartyJoinAsk;
            RanTradeClient.InviteReceived -= OnTradeInvite;
            RanTradeClient.Opened -= OnTradeOpened;
            RanDeathClient.InfoReceived -= OnResurrectInfo;
            GameSession.DownStateChanged -= OnDownStateChanged;
            GameSession.StatsChanged -= FeedStatus;
            GameSession.CombatStatsChanged -= FeedStatus;
            GameSession.ProgressChanged -= FeedStatus;
            RanQuestState.PageReceived -= OnTalkPage;
            RanQuestState.ActionReceived -= OnTalkAction;
            // tapNet is the instance saved in Attach, so the unhook reaches the same object even
            // if WorldNet.Instance has since changed.
            if (tapNet != null) tapNet.PlayerTapped -= OnPlayerTapped;
            if (tapNet != null) tapNet.NpcTapped -= RanQuestState.SendNpcTalkOpen;

            // The remaining HUD button unhooks need the HUD reference; when it is gone, there is
            // nothing left to detach.
            if (hud == null)
            {
                return;
            }

            // Unhook the HUD buttons so a rebuilt HUD does not fire handlers of
            // this destroyed component.
            hud.QuickSlotsPressed -= ToggleMenu;
            hud.MenuPressed -= ToggleSystemMenu;
            hud.BagPressed -= ToggleInventory;
            hud.SkillsPressed -= ToggleSkills;
            hud.PartyPressed -= ToggleParty;
            hud.VitalsPressed -= ToggleStatus;
            hud.MinimapPressed -= ToggleLargeMap;
            hud.AutoPressed -= ToggleBot;
            hud.QuestPressed -= ToggleQuest;
            RanQuestState.PageReceived -= OnTalkPage;
            RanQuestState.ActionReceived -= OnTalkAction;
        }

        /// <summary>
        /// This is a squared distance, compared with dx*dx + dz*dz so no square root is needed;
        /// 3600 is 60 squared, so allies closer than 60 world units to a party member are left out.
        /// </summary>
        private const float SchoolDotNearPartySqr = 3600f;

        /// <summary>
        /// int.MinValue means the school dots have not been built; it never equals a real version
        /// or the -1 used on other maps, so the next open always rebuilds.
        /// </summary>
        private int largeMapSchoolKey = int.MinValue;
        private readonly List<Vector2> largeMapSchoolDots = new List<Vector2>();
        /// <summary>
        /// Reused on every frame and filled by RanPartyClient.CollectMinimapDots, so no new list is
        /// allocated per frame.
        /// </summary>
        private readonly List<(Vector2 uv, bool isMaster)> largeMapPartyDots = new List<(Vector2, bool)>();

        private void Update()
        {
            // All marker work runs only while the large map exists and is active; nothing is
            // updated while it is closed.
            if (largeMap != null && largeMap.isActiveAndEnabled)
            {
                if (largeMapPlayer == null)
                {
                    largeMapPlayer = GameObject.FindWithTag("Player")
                        ?? GameObject.Find("PlayerCharacter")
                        ?? GameObject.Find("Player");
                }

                // Player marker position on the map.
                GameObject go = largeMapPlayer;
                Vector2 uv;
                // If the conversion fails the marker keeps its last position instead of jumping.
                if (go != null && RanMapAxis.TryMinimapUv(GameSession.MapId,
                        go.transform.position, out uv))
                {
                    largeMap.SetPlayerUv(uv);
                }

                // Map grid coordinates, the same ones the HUD shows.
                int ex, ey;
                if (go != null && RanMapAxis.TryMapPos(GameSession.MapId, go.transform.position, out ex, out ey))
                {
                    largeMap.SetCoords(ex, ey);
                }

                if (go != null)
                {
                    // The Y Euler angle is the heading in the ground plane, used to rotate the
                    // player marker.
                    largeMap.SetPlayerFacing(go.transform.eulerAngles.y);
                }

                // Party member dots.
                RanPartyClient.CollectMinimapDots(largeMapPartyDots);
                largeMap.SetPartyUvs(largeMapPartyDots);
                FeedLargeMapSchoolDots();
            }
            else
            {
                // Shut again: force a rebuild on the next open.
                largeMapSchoolKey = int.MinValue;
            }
        }

        /// <summary>
        /// On map 222 the capture-the-flag allies are drawn as dots, except those
        /// standing near a party member on the same map. The list is rebuilt only
        /// when the ally version changes.
        /// </summary>
        private void FeedLargeMapSchoolDots()
        {
            int mapId = GameSession.MapId;
            bool schoolyard = mapId == 222;
            // Other maps use -1 as their key. The first frame on such a map clears the dots and
            // sends an empty list; later frames on that map return early.
            int ver = schoolyard ? RanCtfWarClient.AllyVersion : -1;
            // Example: on map 222 with AllyVersion 5 and the key already 5 nothing is done; when
            // the version becomes 6 the list is rebuilt once and the key becomes 6.
            if (ver == largeMapSchoolKey) return;
            largeMapSchoolKey = ver;
            largeMapSchoolDots.Clear();
            if (schoolyard)
            {
                var all = RanCtfWarClient.AllyPositions;
                var mem = RanPartyClient.Members;
                // The party scan runs only when the player is in a party; otherwise every ally
                // that converts to a UV gets a dot.
                bool grouped = RanPartyClient.InParty;
                for (int i = 0; i < all.Count; i++)
                {
                    // Ally positions are two-dimensional: x is world x and y holds world z, which
                    // is why y is compared with Position.z below and placed in z when converted.
                    Vector2 pos = all[i];
                    bool party = false;
                    if (grouped)
                    {
                        foreach (RanPartyClient.Member m in mem)
                        {
                            // The player's own party entry is skipped, so allies near the player
                            // still get dots.
                            if (m.ChaNum == GameSession.ChaNum) continue;
                            if (!m.HasPosition || m.MapId != mapId) continue;
                            float dx = m.Position.x - pos.x;
                            float dz = m.Position.z - pos.y;
                            // Example: dx 30 and dz 40 give 2500, below 3600, so the ally is
                            // hidden; dx 60 and dz 0 give exactly 3600, which is not below the
                            // limit, so the ally is drawn.
                            if (dx * dx + dz * dz < SchoolDotNearPartySqr) { party = true; break; }
                        }
                    }
                    if (party) continue;
                    if (RanMapAxis.TryMinimapUv(mapId, new Vector3(pos.x, 0f, pos.y), out Vector2 uv))
                        largeMapSchoolDots.Add(uv);
                }
            }
            // Sent on every rebuild, including an empty list, so dots from map 222 disappear after
            // moving to another map.
            largeMap.SetSchoolUvs(largeMapSchoolDots);
        }

        // One gameplay window at a time on mobile: opening inventory/status hides the
        // other already-built ones instead of stacking on the same shared center slot.
        // The shop window is intentionally NOT auto-hidden: an NPC shop opens
        // alongside the player's own bag.

        public void ToggleInventory()
        {
            if (status != null) status.Hide();
            if (itemInfo != null) itemInfo.Hide();
            // Whether the window existed is recorded before the Inventory getter runs, because the
            // getter creates it.
            bool created = inventory == null;
            Inventory.Toggle();
            // Only the first build refreshes from the binder, which is looked up on the same
            // GameObject and may be absent; later toggles reuse the painted window.
            if (created)
            {
                // Window was just built after the last inventory packet; refresh so
                // it paints the cached data.
                GetComponent<RanInventoryBinder>()?.Refresh();
            }
        }

        public void ToggleStatus()
        {
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            // Status.Toggle builds the window on first use, and that build also wires the stat
            // handlers and the session events.
            Status.Toggle();
        }

        public void ToggleSkills()
        {
            // Skills, party, friend and emote windows are owned by their own static Toggle
            // methods, which take only the canvas.
            RanSkillWindow.Toggle(canvas);
        }

        public void ToggleParty()
        {
            RanPartyWindow.Toggle(canvas);
        }

        public void ToggleClub()
        {
            // Like Inventory/Status, each modern window owns the shared center slot.
            if (inventory != null) inventory.Hide();
            if (status != null) status.Hide();
            RanClubWindow.Toggle(canvas);
        }

        public void ToggleFriend()
        {
            RanFriendWindow.Toggle(canvas);
        }

        private void OnFriendAddRequest(string reqName)
        {
            // An incoming request opens the friend window's incoming view on the shared canvas,
            // also when it is replayed from Attach.
            RanFriendWindow.ShowIncoming(canvas, reqName);
        }

        public void ToggleEmote()
        {
            RanEmoteWindow.Toggle(canvas);
        }

        /// <summary>Modern war/alliance request popup.</summary>
        public RanClubAskWindow ClubAsk
        {
            get
            {
                if (clubAsk == null)
                {
                    clubAsk = RanAtlasWindow.Create<RanClubAskWindow>(canvas);
                }
                return clubAsk;
            }
        }

        /// <summary>Modern club create / rank-up popup.</summary>
        public RanClubMakeWindow ClubMake
        {
            get
            {
                if (clubMake == null)
                {
                    clubMake = RanAtlasWindow.Create<RanClubMakeWindow>(canvas);
                }
                return clubMake;
            }
        }

        private void OnClubAsk(int from, int kind, string fromName, string clubName)
        {
            // ShowAsk takes kind before the sender id, the reverse of this handler's parameter
            // order.
            ClubAsk.ShowAsk(kind, from, fromName, clubName);
        }

        /// <summary>Bus route list.</summary>
        public RanBusWindow Bus
        {
            get
            {
                if (bus == null)
                {
                    bus = RanAtlasWindow.Create<RanBusWindow>(canvas);
                }
                return bus;
            }
        }

        /// <summary>Taxi destination list.</summary>
        public RanTaxiWindow Taxi
        {
            get
            {
                if (taxi == null)
                {
                    taxi = RanAtlasWindow.Create<RanTaxiWindow>(canvas);
                }
                return taxi;
            }
        }

        /// <summary>Colour picker for the pet colour change card.</summary>
        public void OpenPetColorPicker(Network.GameSession.OwnedItem card) =>
            RanPetWindow.OpenColorPicker(canvas, card);

        /// <summary>Style picker for the pet style change card.</summary>
        public void OpenPetStylePicker(Network.GameSession.OwnedItem card) =>
            RanPetWindow.OpenStylePicker(canvas, card);

        public RanPetRenameWindow PetRename
        {
            get
            {
                if (petRename == null)
                {
                    petRename = RanAtlasWindow.Create<RanPetRenameWindow>(canvas);
                }
                return petRename;
            }
        }

        public RanCardSlotPickWindow CardSlotPick
        {
            get
            {
                if (cardSlotPick == null)
                {
                    cardSlotPick = RanAtlasWindow.Create<RanCardSlotPickWindow>(canvas);
                }
                return cardSlotPick;
            }
        }

        /// <summary>Stat reset card: stat and amount picker before the send.</summary>
        public RanStatsResetWindow StatsReset
        {
            get
            {
                if (statsReset == null)
                {
                    statsReset = RanAtlasWindow.Create<RanStatsResetWindow>(canvas);
                }
                return statsReset;
            }
        }

        /// <summary>Select box picker.</summary>
        public RanSelectBoxWindow SelectBox
        {
            get
            {
                if (selectBox == null)
                {
                    selectBox = RanAtlasWindow.Create<RanSelectBoxWindow>(canvas);
                }
                return selectBox;
            }
        }

        /// <summary>Colour-wrap pick list.</summary>
        public RanWrapWindow WrapPick
        {
            get
            {
                if (wrapPick == null)
                {
                    wrapPick = RanAtlasWindow.Create<RanWrapWindow>(canvas);
                }
                return wrapPick;
            }
        }

        /// <summary>Look-change card target picker.</summary>
        public RanLookCardWindow LookCard
        {
            get
            {
                if (lookCard == null)
                {
                    lookCard = RanAtlasWindow.Create<RanLookCardWindow>(canvas);
                }
                return lookCard;
            }
        }

        /// <summary>Class change card window.</summary>
        public RanClassChangeWindow ClassChange
        {
            get
            {
                if (classChange == null)
                {
                    classChange = RanAtlasWindow.Create<RanClassChangeWindow>(canvas);
                }
                return classChange;
            }
        }

        /// <summary>Teleport card list.</summary>
        public RanTravelPassWindow TravelPass
        {
            get
            {
                if (travelPass == null)
                {
                    travelPass = RanAtlasWindow.Create<RanTravelPassWindow>(canvas);
                }
                return travelPass;
            }
        }

        /// <summary>VIP room window.</summary>
        public RanVipRoomWindow VipRoom
        {
            get
            {
                if (vipRoom == null)
                {
                    vipRoom = RanAtlasWindow.Create<RanVipRoomWindow>(canvas);
                }
                return vipRoom;
            }
        }

        /// <summary>Buff box picker.</summary>
        public RanBuffBoxWindow BuffBox
        {
            get
            {
                if (buffBox == null)
                {
                    buffBox = RanAtlasWindow.Create<RanBuffBoxWindow>(canvas);
                }
                return buffBox;
            }
        }

        /// <summary>Character rename card.</summary>
        public RanRenameWindow Rename
        {
            get
            {
                if (rename == null)
                {
                    rename = RanAtlasWindow.Create<RanRenameWindow>(canvas);
                }
                return rename;
            }
        }

        /// <summary>Setup of the player's own stall.</summary>
        public RanStallSetupWindow StallSetup
        {
            get
            {
                if (stallSetup == null) stallSetup = RanAtlasWindow.Create<RanStallSetupWindow>(canvas);
                return stallSetup;
            }
        }

        public RanStallSaleLogWindow StallSaleLog
        {
            get
            {
                if (stallSaleLog == null) stallSaleLog = RanAtlasWindow.Create<RanStallSaleLogWindow>(canvas);
                return stallSaleLog;
            }
        }

        /// <summary>Browse a stall opened by another player.</summary>
        public RanStallWindow Stall
        {
            get
            {
                if (stallWindow == null) stallWindow = RanAtlasWindow.Create<RanStallWindow>(canvas);
                return stallWindow;
            }
        }

        /// <summary>The market search window (<see cref="RanMarketSearchWindow"/>).</summary>
        public RanMarketSearchWindow MarketSearch
        {
            get
            {
                if (marketSearch == null) marketSearch = RanAtlasWindow.Create<RanMarketSearchWindow>(canvas);
                return marketSearch;
            }
        }

        private RanPostBoxWindow postBox;
        public RanPostBoxWindow PostBox
        {
            get
            {
                if (postBox == null) postBox = RanAtlasWindow.Create<RanPostBoxWindow>(canvas);
                return postBox;
            }
        }

        private void OnStallBrowse()
        {
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            if (playerTap != null) playerTap.Hide();
            // Browsing another player's stall also hides the player tap menu it was usually opened
            // from.
            Stall.ShowBrowse();
        }

        private void OnSearchOpened()
        {
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            // The search window is built on the first SearchOpened event and shown through
            // ShowOpened.
            MarketSearch.ShowOpened();
        }

        /// <summary>
        /// While the player's own stall is open, the attack button is disabled.
        /// </summary>
        private void OnMyStallOpened()
        {
            // Both the HUD and its attack button may be missing, and then the lock is skipped.
            if (hud != null && hud.AttackButton != null)
            {
                hud.AttackButton.Interactable = false;
                hud.AttackButton.DisabledReason = Tr.T("เปิดร้านค้าอยู่ โจมตีไม่ได้");
            }
        }

        private void OnMyStallClosed()
        {
            if (hud != null && hud.AttackButton != null)
            {
                // Clearing DisabledReason along with re-enabling the button drops the stall
                // message.
                hud.AttackButton.Interactable = true;
                hud.AttackButton.DisabledReason = null;
            }
        }

        private void OnPostBoxOpened()
        {
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            // PostBox is built on first use, as in ToggleMail, which uses the same getter.
            PostBox.ShowOpened();
        }

        /// <summary>Envelope count on the MAIL menu tile.</summary>
        private void OnPostNotify() => hud?.SetMailBadge(RanPostClient.UnreadCount);

        /// <summary>
        /// The mail button goes through ToggleFromHud, while a server-opened box uses ShowOpened.
        /// </summary>
        public void ToggleMail() => PostBox.ToggleFromHud();

        /// <summary>
        /// The menu window receives this component so it can reach the other windows.
        /// </summary>
        public void ToggleMenu() => RanMenuWindow.Toggle(canvas, this);

        /// <summary>
        /// Static because it only uses RanEscMenu.Instance; a missing menu makes the press do
        /// nothing.
        /// </summary>
        public static void ToggleSystemMenu() => RanEscMenu.Instance?.Toggle();

        public void ToggleVehicle() => RanVehicleWindow.Toggle(canvas);

        public void TogglePet()
        {
            RanPetWindow.Toggle(canvas);
        }

        /// <summary>
        /// Vehicle tile: ride or get off, when the player owns a vehicle.
        /// </summary>
        private void OnVehiclePressed()
        {
            // Without a vehicle the press is ignored silently, with no chat line.
            if (!RanVehicleClient.HasVehicle)
            {
                return;
            }

            RanVehicleClient.ToggleRide();
        }

        /// <summary>System line for an answer that succeeded.</summary>
        private static void Say(string text) => RanTradeClient.Print(text);

        /// <summary>Salmon line for a refusal the server gave or the player caused.</summary>
        private static void Refuse(string text) => RanTradeClient.Refuse(text);

        /// <summary>
        /// Say and Refuse both print through RanTradeClient, one as a normal line and one as a
        /// refusal line; every feedback handler below picks one of them by the reply code.
        /// </summary>
        private void OnVehicleActiveFb(bool active, int fb)
        {
            // Replies 1 and 5 only confirm the request was accepted; nothing to show.
            if (fb == 1 || fb == 5) return;
            // Every other reply is shown as a refusal, with its text from SetFbText.
            Refuse(RanVehicleClient.SetFbText(fb));
        }

        private void OnVehicleBatteryFb(int fb, int full, int mid, int sid)
        {
            switch (fb)
            {
                // Codes 0 and 4 are both treated as success and share the same message.
                case 0:
                case 4:
                {
                    // If the item table has no entry, the name falls back to the raw "mid/sid"
                    // pair.
                    RanItemTable.Item item = RanItemTable.Get(mid, sid);
                    // The charge percentage is full times 100 divided by MaxFull, rounded; for
                    // example 45 of 60 gives 75 percent. Max of 1 avoids dividing by zero when
                    // MaxFull is 0.
                    int max = Mathf.Max(1, RanVehicleClient.MaxFull);
                    // The game text's format line, filled with the battery name and
                    // the charge percentage.
                    Say(RanTextFormat.Boost(
                        RanGameText.Get("EMVEHICLE_REQ_GIVE_BATTERY_FB_OK"),
                        item != null ? item.Name : $"{mid}/{sid}",
                        Mathf.RoundToInt(full * 100f / max)));
                    break;
                }
                case 2:
                    Refuse(RanGameText.Get("EMBIKE_NOT_BOOST_DIFFRENT_TYPE"));
                    break;
                case 6:
                    Refuse(Tr.T("ใช้กับพาหนะคันนี้ไม่ได้ - แบตเตอรี่ใช้กับ Hover Board, มอเตอร์ไซค์ใช้น้ำมันรถมอเตอร์ไซค์, รถยนต์ใช้น้ำมันรถยนต์"));
                    break;
                case 3:
                    Refuse(RanGameText.Get("VEHICLE_GET_FB_INVALIDITEM"));
                    break;
                case 1:
                    // Code 1 has two refusals: one when full is above zero, and the general
                    // failure text otherwise.
                    if (full > 0)
                    {
                        Refuse(Tr.T("แบตเต็มแล้ว"));
                    }
                    else
                    {
                        Refuse(RanGameText.Get("VEHICLE_GET_FB_FAIL"));
                    }
                    break;
                default:
                    Refuse(RanGameText.Get("VEHICLE_GET_FB_FAIL"));
                    break;
            }
        }

        private void OnVehicleBoostFb(int fb, int state)
        {
            // fb == -1 is the bike booster item answer; other values are the booster answer.
            if (fb == -1)
            {
                string boostText;
                // On the item path state picks the text key, and only state 1 is printed as
                // success; for example state 3 prints the bad-item text as a refusal.
                switch (state)
                {
                    case 1:  boostText = "EMINVEN_BIKE_BOOST_FB_OK";        break;
                    case 2:  boostText = "EMINVEN_BIKE_BOOST_FB_NOITEM";    break;
                    case 3:  boostText = "EMINVEN_BIKE_BOOST_FB_BADITEM";   break;
                    case 4:  boostText = "EMINVEN_BIKE_BOOST_FB_BADCLASS";  break;
                    case 5:  boostText = "VEHICLE_SET_FB_DELAY";            break;
                    default: boostText = "EMINVEN_BIKE_BOOST_FB_FAIL";      break;
                }

                if (state == 1)
                {
                    Say(RanGameText.Get(boostText));
                }
                else
                {
                    Refuse(RanGameText.Get(boostText));
                }
            }
            else
            {
                switch (fb)
                {
                    // Reply 1 prints success only with state 1; with any other state nothing is
                    // shown.
                    case 1:
                        if (state == 1)
                        {
                            Say(RanGameText.Get("BIKE_BOOSTER_FB_OK"));
                        }
                        break;
                    case 3:
                        Refuse(RanGameText.Get("BOOST_NOT_BIKE"));
                        break;
                    case 4:
                        Refuse(RanGameText.Get("BOOST_NOT_DRIVER"));
                        break;
                    case 5:
                        Refuse(RanGameText.Get("BOOST_NOT_LEARN_BOOSTER"));
                        break;
                    case 6:
                        Refuse(RanGameText.Get("BOOST_NOT_USING_DELAY"));
                        break;
                    case 7:
                        Refuse(RanGameText.Get("BOOST_USING"));
                        break;
                    case 8:
                        Refuse(RanGameText.Get("BIKE_BATTERY_NOT_ENOUGH"));
                        break;
                    // Any unlisted booster reply, including 0 and 2, falls through to the general
                    // failure text.
                    default:
                        Refuse(RanGameText.Get("BIKE_BOOSTER_FB_FAIL"));
                        break;
                }
            }
        }

        private void OnMoveResult(int moveType, int fb)
        {
            // The success code depends on the move type: types 2 and 3 succeed on fb 1, every
            // other type on fb 0. For example moveType 2 with fb 0 is a refusal, while moveType 1
            // with fb 0 is a success.
            bool ok = moveType == 2 || moveType == 3
                ? fb == 1
                : fb == 0;
            string text = RanTransportClient.ResultText(moveType, fb);
            if (ok)
            {
                // The bus and taxi lists close only on success, so after a refusal the player can
                // pick again.
                if (taxi != null) taxi.Hide();
                if (bus != null) bus.Hide();
                Say(text);
            }
            else
            {
                Refuse(text);
            }
        }

        private void OnBusStations(RanTransportClient.BusList list)
        {
            // Station updates only refresh an already built bus window and never create or open
            // one.
            if (bus != null) bus.RefreshIfShowing(list);
        }

        private void OnTaxiStations(RanTransportClient.TaxiList list)
        {
            if (itemInfo != null) itemInfo.Hide();
            // Unlike bus stations, a taxi list builds and opens the taxi window.
            Taxi.ShowList(list);
        }

        private void OnPetCardFb(int fb)
        {
            string text = RanPetClient.CardFbText(fb);
            // Only fb 0 is a success; the text from CardFbText is then filled with the pet name.
            if (fb == 0)
            {
                Say(RanTextFormat.Boost(text, RanPetClient.Name));
            }
            else
            {
                Refuse(text);
            }
        }

        private void OnPetFoodFb(int fb, int full)
        {
            switch (fb)
            {
                case 0:
                case 4:
                    // Same percentage rule as the battery: for example full 30 with MaxFull 40
                    // gives 75 percent, and the Max of 1 guards a zero maximum.
                    int max = Mathf.Max(1, RanPetClient.MaxFull);
                    Say(Tr.F("{0} กินอาหารแล้ว ความอิ่ม {1}%",
                        RanPetClient.Name, Mathf.RoundToInt(full * 100f / max)));
                    break;
                case 2:
                    Refuse(Tr.T("ไม่ใช่อาหารสัตว์เลี้ยง"));
                    break;
                case 3:
                    Refuse(RanGameText.Get("EMPET_USECARD_FB_INVALIDCARD"));
                    break;
                case 1:
                    // Code 1 picks one of two refusal texts depending on whether full is above
                    // zero.
                    Refuse(full > 0
                        ? Tr.T("สัตว์เลี้ยงอิ่มแล้ว")
                        : Tr.T("ต้องเรียกสัตว์เลี้ยงจากบัตรนี้ออกมาก่อนอย่างน้อยหนึ่งครั้ง"));
                    break;
                default:
                    Refuse(Tr.T("ให้อาหารไม่สำเร็จ"));
                    break;
            }
        }

        /// <summary>
        /// Pet skill-book learning answer.
        /// </summary>
        private void OnPetLearnFb(int fb, int mid, int sid)
        {
            string text;
            // The text key is chosen first and then looked up; only fb 0 is filled with the pet
            // name, the other keys are shown unchanged as refusals.
            switch (fb)
            {
                case 0:  text = "EMPET_REQ_LEARNSKILL_FB_OK";        break;
                case 2:  text = "EMPET_REQ_LEARNSKILL_FB_NOITEM";    break;
                case 3:  text = "EMPET_REQ_LEARNSKILL_FB_BADITEM";   break;
                case 4:  text = "EMPET_REQ_LEARNSKILL_FB_ALREADY";   break;
                default: text = "EMPET_REQ_LEARNSKILL_FB_FAIL";      break;
            }

            if (fb == 0)
            {
                Say(RanTextFormat.Boost(RanGameText.Get(text), RanPetClient.Name));
            }
            else
            {
                Refuse(RanGameText.Get(text));
            }
        }

        /// <summary>
        /// Second-skill-slot card answer.
        /// </summary>
        private void OnPetSlotFb(int fb, int maxSlot)
        {
            switch (fb)
            {
                // On success the number of slots returned by the server is shown together with the
                // pet name.
                case 0:
                    Say(Tr.F("เปิดช่องสกิล B ของ {0} แล้ว ({1} ช่อง)", RanPetClient.Name, maxSlot));
                    break;
                case 4:
                    Refuse(Tr.T("สัตว์เลี้ยงมีสองช่องสกิลอยู่แล้ว"));
                    break;
                case 2:
                    Refuse(Tr.T("ไม่พบบัตรสกิลคู่"));
                    break;
                case 3:
                    Refuse(Tr.T("ไอเทมนี้ไม่ใช่บัตรสกิลคู่"));
                    break;
                case 5:
                    Refuse(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน"));
                    break;
                default:
                    Refuse(Tr.T("เปิดช่องสกิลไม่สำเร็จ"));
                    break;
            }
        }

        /// <summary>
        /// Skin-card answer. Success shows the monster name the pet turned into.
        /// </summary>
        private void OnPetSkinFb(int fb, string mobName)
        {
            switch (fb)
            {
                case 0:
                    Say(Tr.F("{0} เปลี่ยนโฉมเป็น {1}", RanPetClient.Name, mobName));
                    break;
                // Code 3 prints through Say, not Refuse, although it is not a success of the card.
                case 3:
                    Say(Tr.T("โฉมสัตว์เลี้ยงหมดเวลาแล้ว กลับเป็นร่างเดิม"));
                    break;
                case 2:
                    Refuse(Tr.T("ต้องมีบัตรของสัตว์เลี้ยงตัวนี้ในกระเป๋า"));
                    break;
                case 4:
                    Refuse(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน"));
                    break;
                default:
                    Refuse(Tr.T("เปลี่ยนโฉมไม่สำเร็จ"));
                    break;
            }
        }

        /// <summary>
        /// Colour (kind 0) / style change-card answer.
        /// </summary>
        private void OnPetLookFb(int fb, int kind)
        {
            // kind 0 selects the colour word and every other kind the style word; the word is
            // inserted into the success, wrong-card and failure texts.
            string what = kind == 0 ? Tr.T("สี") : Tr.T("ทรง");
            switch (fb)
            {
                case 0:
                    Say(Tr.F("เปลี่ยน{0}สัตว์เลี้ยงแล้ว", what));
                    break;
                case 4:
                    Refuse(Tr.T("สัตว์เลี้ยงชนิดนี้เปลี่ยนสีไม่ได้"));
                    break;
                case 6:
                    Refuse(Tr.T("ถอดโฉมสัตว์เลี้ยงก่อน (รอหมดเวลา)"));
                    break;
                case 2:
                    Refuse(Tr.T("ไม่พบบัตร"));
                    break;
                case 3:
                    Refuse(Tr.F("ไอเทมนี้ไม่ใช่บัตรเปลี่ยน{0}สัตว์เลี้ยง", what));
                    break;
                case 7:
                    Refuse(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน"));
                    break;
                default:
                    Refuse(Tr.F("เปลี่ยน{0}ไม่สำเร็จ", what));
                    break;
            }
        }

        /// <summary>
        /// Pet rename answer.
        /// </summary>
        private void OnPetRenameFb(int fb, string name)
        {
            switch (fb)
            {
                case 0:
                    Say(RanTextFormat.Boost(RanGameText.Get("EMINVEN_RENAME_FB_OK"), name));
                    break;
                case 2:
                    Refuse(RanGameText.Get("EMINVEN_RENAME_FB_NOITEM"));
                    break;
                case 3:
                    Refuse(RanGameText.Get("EMINVEN_RENAME_FB_BADITEM"));
                    break;
                case 4:
                    // Code 4 passes 12 as the upper length limit in the text; the lower limit of 4
                    // is part of the text itself.
                    Refuse(Tr.F("ชื่อต้องยาว 4-{0} ตัว ห้ามเว้นวรรค", 12));
                    break;
                case 7:
                    Refuse(Tr.T("ชื่อนี้มีผู้ใช้แล้ว"));
                    break;
                case 5:
                // Codes 5 and 6 share one refusal.
                case 6:
                    Refuse(Tr.T("ชื่อนี้ใช้ไม่ได้ ลองชื่ออื่น"));
                    break;
                default:
                    Refuse(RanGameText.Get("EMINVEN_RENAME_FB_FAIL"));
                    break;
            }
        }

        /// <summary>
        /// Costume-change card answer: putting an outfit on, or taking it off when
        /// the suit slot is now empty.
        /// </summary>
        private void OnPetAccFb(int fb, int suit)
        {
            // Whether the answer means taking the outfit off is decided from the suit slot as
            // RanPetClient holds it when the answer arrives: an empty slot means removal.
            bool remove = RanPetClient.AccessoryInSuit(suit) == null;
            if (fb == 0)
            {
                Say(remove
                    ? Tr.T("ถอดชุดสัตว์เลี้ยงแล้ว")
                    : Tr.F("ใส่ชุดให้ {0} แล้ว", RanPetClient.Name));
            }
            else
            {
                // The failure text also depends on removal, so the same code can produce different
                // messages for put-on and take-off.
                Refuse(RanPetClient.AccFbText(fb, remove));
            }
        }

        /// <summary>Pet skill change answer; only a failure is shown, with its slot.</summary>
        private void OnPetSkillChangeFb(int fb, int slot, int mid, int sid)
        {
            if (fb == 0)
            {
                return;
            }

            // Slot 0 is shown as A and any other value as B, and the slot label is put in front of
            // the failure text.
            string slotName = slot == 0 ? "A" : "B";
            Refuse(Tr.F("ช่อง {0}: ", slotName) + RanPetClient.SkillChangeFbText(fb));
        }

        /// <summary>
        /// Summon hire answer.
        /// </summary>
        private void OnHireSummonFb(int fb, int crowMid, int crowSid)
        {
            string text = RanSummonPlaceholder.FbText(fb, crowMid, crowSid);
            // Only fb 0 counts as success; the text from FbText is used either way.
            if (fb == 0) Say(text);
            else Refuse(text);
        }

        public void ToggleLargeMap()
        {
            LargeMap.Toggle();
            // The check runs after Toggle, so a press that closes the map skips the texture
            // loading.
            if (LargeMap.isActiveAndEnabled)
            {
                var mapId = GameSession.MapId;
                // When the catalogue has no name for the map id, the fixed name given here is used
                // as the base for the generic texture name.
                var m = RanMapCatalog.Resolve(mapId) ?? "w_school_01";
                RanMapAxis.Info info = RanMapAxis.Resolve(mapId);
                Texture2D tex = null;
                // The map's own minimap texture first, then the generic
                // `<m>_minimap_00` name.
                if (info != null && !string.IsNullOrEmpty(info.MinimapTexture))
                    tex = Resources.Load<Texture2D>("UI/" + info.MinimapTexture);
                // The generic name is tried only when the map's own texture is missing or fails to
                // load.
                if (tex == null)
                    tex = Resources.Load<Texture2D>("UI/" + m + "_minimap_00");
                // SetMap may receive a null texture when neither load succeeds.
                LargeMap.SetMap(mapId, tex);
            }
        }
    }
}
