using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// A small context menu opened by tapping another player: a bordered panel with the character's
    /// name, a 3D portrait of their equipped look and a grid of actions (party invite, trade, whisper,
    /// friends, club, stall, duels, group chat, report), each button its own bordered cell.
    /// </summary>
    public sealed class RanPlayerTapWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 596f, Height = 348f;
            public const float Pad = 10f, ButtonW = 116f, ButtonH = 44f, ButtonGap = 8f;
            public const float LeftW = 200f, ColX = 222f;
            public const float NameH = 34f;
        }

        private static readonly Color PanelBack = new(0.100f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new(0.500f, 0.520f, 0.560f, 1f);
        private static readonly Color Gold = new(1.000f, 0.860f, 0.360f);

        protected override string Title => RanGameWord.Get("PARTY_NAME_STATIC");
        protected override Vector2 ClientSize => new(Design.Width, Design.Height);
        protected override float HeightFraction => 0.42f;
        protected override bool IsDraggable => false;

        private Text? nameText;
        private RectTransform? inviteButton,
                               tradeButton,
                               clubInviteButton,
                               stallButton,
                               duelButton,
                               partyDuelButton,
                               clubDuelButton,
                               clubBattleButton,
                               allianceButton,
                               referButton,
                               gchatButton,
                               whisperButton,
                               addFriendButton,
                               blockButton,
                               reportButton;

        /// <summary>Ordered button list, packed by <see cref="LayoutButtons"/> into a 3-column grid.</summary>
        private RectTransform[]? buttonOrder;

        /// <summary>The tapped character's name (set by <see cref="ShowFor"/> / <see cref="ShowForName"/>).</summary>
        private string chaName = string.Empty;
        /// <summary>The tapped character's replicated server id, or 0 for a name-only tap.</summary>
        private int chaNum;
        /// <summary>Portrait backing.</summary>
        private RawImage? previewImage;
        /// <summary>The offscreen 3D render of the tapped player's equipped look, or null when none.</summary>
        private RanInventoryPreview3D? preview;
        /// <summary>Shown in place of the portrait while the look is loading or when it cannot be drawn.</summary>
        private Text? previewHint;
        /// <summary>The net world this window wired its lookup handler to, or null.</summary>
        private WorldNet? lookHookedOn;
        /// <summary>Deadline for the current look request, or ≤0 when none is pending.</summary>
        private float lookDeadline;

        /// <summary>Name → the player's equipped look, memoised so a player tapped before opens at once.
        /// Names compare case-insensitively.</summary>
        private readonly Dictionary<string, RemotePlayer.Look> lookCache = new(System.StringComparer.OrdinalIgnoreCase);

        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var outer = back.gameObject.AddComponent<Image>();
            outer.color = PanelBack;
            // Turning off raycasts on the backing image keeps it from catching taps meant for the
            // buttons.
            outer.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            var portrait = Place(Body, "Portrait", new Vector4(Design.Pad, Design.Pad, Design.LeftW, Design.Height - 2f * Design.Pad));
            var portraitImage = portrait.gameObject.AddComponent<Image>();
            portraitImage.color = new Color(0.060f, 0.065f, 0.075f, 1f);
            portraitImage.raycastTarget = false;
            RanPartyWindowParts.Outline(portrait, PanelEdge);

            const float nameH = Design.NameH;
            // This is the square left for the portrait under the name strip: 348 − 20 − 34 − 12 =
            // 282.
            float portraitSize = Design.Height - 2f * Design.Pad - nameH - 12f;
            var viewport = Place(Body, "PortraitView", new Vector4(Design.Pad + 6f, Design.Pad + 6f, Design.LeftW - 12f, portraitSize));
            previewImage = viewport.gameObject.AddComponent<RawImage>();
            previewImage.raycastTarget = false;
            previewImage.color = Color.white;
            // The looks this player actually has — a 3D cutaway, posed per tap from the replicated slot codes.
            preview = RanInventoryPreview3D.Create(previewImage);
            previewHint = TextAt(Body, "PortraitHint", new Vector4(Design.Pad + 6f, Design.Pad + 6f, Design.LeftW - 12f, portraitSize), Tr.T("ไม่ได้อยู่ในสายตา"),
                               TextAnchor.MiddleCenter, new Color(0.620f, 0.640f, 0.680f));
            // The font scales with the window but never drops below 8. At Scale 0.5, 12 rounds to
            // 6 and is raised to 8.
            previewHint.fontSize = Mathf.Max(8, Mathf.RoundToInt(12f * Scale));
            // The hint stays hidden until ShowPortrait or the timeout needs it.
            previewHint.gameObject.SetActive(false);
            nameText = TextAt(Body, "Name", new Vector4(Design.Pad + 6f, Design.Height - Design.Pad - nameH, Design.LeftW - 12f, nameH), string.Empty,
                              TextAnchor.MiddleCenter, Gold);
            // The font is clamped in the same way, with a floor of 9 at a base size of 15.
            nameText.fontSize = Mathf.Max(9, Mathf.RoundToInt(15f * Scale));

            // 3 columns at `ColX + k*(buttonW+8)`; inactive buttons are skipped by <see cref="LayoutButtons"/>,
            // which re-packs the grid without gaps.
            float top = Design.Height - nameH - 2f * Design.Pad;
            // These first placements are temporary, because LayoutButtons moves every active
            // button before the menu is shown.
            float column = Design.ColX;
            inviteButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "Invite",
                                                      new Vector4(column, top, Design.ButtonW, Design.ButtonH),
                                                      Tr.T("ชวนตี้"), Color.white, () => { RanPartyClient.Invite(chaNum, chaName); Hide(); });
            tradeButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "Trade",
                                                      new Vector4(column + (Design.ButtonW + Design.ButtonGap), top, Design.ButtonW, Design.ButtonH),
                                                      RanGameWord.Get("TRADE_NAME_STATIC"), Color.white, () => { RanTradeClient.Request(chaNum); Hide(); });
            whisperButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "Whisper",
                                                      new Vector4(column + 2f * (Design.ButtonW + Design.ButtonGap), top, Design.ButtonW, Design.ButtonH),
                                                      RanGameWord.Get("PARTY_RENEWAL_POPUP_MENU_TEXT", 1), Color.white,
                                                      () => { RanChatManager.Instance?.Submit("/w " + chaName); Hide(); });

            float friendTop = top - Design.ButtonH - Design.ButtonGap;
            addFriendButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "AddFriend",
                                                          new Vector4(column, friendTop, Design.ButtonW, Design.ButtonH),
                                                          RanGameWord.Get("RNFRIEND_FRIENDTAB_BTN"), Color.white,
                                                          () => { RanFriendClient.Add(chaName); Hide(); });
            blockButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "Block",
                                                        new Vector4(column + (Design.ButtonW + Design.ButtonGap), friendTop, Design.ButtonW, Design.ButtonH),
                                                        RanGameWord.Get("RNFRIEND_FRIENDTAB_BTN", 4), Color.white,
                                                        () => { RanFriendClient.Block(chaName); Hide(); });
            clubInviteButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "ClubInvite",
                                                          new Vector4(column + 2f * (Design.ButtonW + Design.ButtonGap), friendTop, Design.ButtonW, Design.ButtonH),
                                                          RanGameWord.Get("MAP_INVITE_CLUB", 0), Color.white,
                                                          () => { RanClubClient.InviteMember(chaNum, chaName); Hide(); });

            float marketTop = friendTop - Design.ButtonH - Design.ButtonGap;
            stallButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "Stall",
                                                      new Vector4(column, marketTop, Design.ButtonW, Design.ButtonH),
                                                      Tr.T("ร้านค้า"), Color.white, () => { RanMarketClient.RequestStall(chaNum); Hide(); });
            duelButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "Duel",
                                                       new Vector4(column + (Design.ButtonW + Design.ButtonGap), marketTop, Design.ButtonW, Design.ButtonH),
                                                       Tr.T("ท้าดวล"), Color.white, () => { RanPvpClient.SendDuelRequest(chaNum); Hide(); });
            referButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "Refer",
                                                        new Vector4(column + 2f * (Design.ButtonW + Design.ButtonGap), marketTop, Design.ButtonW, Design.ButtonH),
                                                        Tr.T("ดูข้อมูล"), Color.white, () => { WorldNet.Instance?.SendReferChar(chaNum); Hide(); });

            float chatTop = marketTop - Design.ButtonH - Design.ButtonGap;
            gchatButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "GChat",
                                                      new Vector4(column, chatTop, Design.ButtonW, Design.ButtonH),
                                                      Tr.T("ชวนเข้าห้อง"), Color.white, () => { RanGroupChatClient.Invite(chaNum); Hide(); });

            // The club to declare against is taken from the tapped player's replicated club tag.
            float clubTop = chatTop - Design.ButtonH - Design.ButtonGap;
            clubBattleButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "ClubBattle",
                                                             new Vector4(column, clubTop, Design.ButtonW, Design.ButtonH),
                                                             Tr.T("คลับแบทเทิล"), Color.white, () =>
                                                             {
                                                                 var tag = RanClubClient.TagOf(chaNum);
                                                                 // With no club tag the declare window is not opened,
                                                                 // but the menu still closes.
                                                                 if (tag.clubId != 0) RanHudWindows.Instance?.ClubBattleDeclare.ShowDeclare(tag.clubId, tag.clubName);
                                                                 Hide();
                                                             });
            allianceButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "Alliance",
                                                           new Vector4(column + (Design.ButtonW + Design.ButtonGap), clubTop, Design.ButtonW, Design.ButtonH),
                                                           Tr.T("ชวนเป็นพันธมิตร"), Color.white, () =>
                                                           {
                                                               RanClubClient.AllianceReq(chaNum);
                                                               Hide();
                                                           });
            partyDuelButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "PartyDuel",
                                                          new Vector4(column + (Design.ButtonW + Design.ButtonGap), chatTop, Design.ButtonW, Design.ButtonH),
                                                          Tr.T("ดวลปาร์ตี้"), Color.white, () => { RanPvpClient.SendConfrontRequest((int)NetMsg.ConfrontType.Party, chaNum); Hide(); });
            clubDuelButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "ClubDuel",
                                                          new Vector4(column + 2f * (Design.ButtonW + Design.ButtonGap), chatTop, Design.ButtonW, Design.ButtonH),
                                                          Tr.T("ดวลสโมสร"), Color.white, () => { RanPvpClient.SendConfrontRequest((int)NetMsg.ConfrontType.Club, chaNum); Hide(); });

            reportButton = RanPartyWindowParts.RectButton(Place, Scale, (parent, id, rect, text) => TextAt(parent, id, rect, text, TextAnchor.MiddleLeft, null), Body, "Report",
                                                         new Vector4(column, clubTop, Design.ButtonW, Design.ButtonH),
                                                         Tr.T("รายงานผู้เล่น"), new Color(1.000f, 0.620f, 0.550f), () =>
                                                         {
                                                             // Snapshot the name before Hide().
                                                             string target = chaName;
                                                             // The menu closes before the report call runs.
                                                             Hide();
                                                             RanPlayerReportClient.ReportPlayer(target);
                                                         });

            // This order sets the on-screen grid order: name-keyed and general actions first, then
            // club, market and duel actions.
            buttonOrder = new[] { inviteButton, tradeButton, whisperButton, referButton, addFriendButton, blockButton, reportButton, gchatButton,
                                  clubInviteButton, stallButton, duelButton, partyDuelButton, clubDuelButton, clubBattleButton, allianceButton };
        }

        /// <summary>
        /// Each call re-packs every active button from slot 0, so the grid order is exactly the
        /// order of buttonOrder and a hidden button leaves no hole. The positions given in
        /// BuildContent are replaced here every time the menu opens, because both ShowFor and
        /// ShowNamed call this before Show.
        /// </summary>
        private void LayoutButtons()
        {
            if (buttonOrder == null) return;
            // Skip inactive slots entirely so the active buttons pack into a gapless 3-column grid.
            int slot = 0;
            for (int index = 0; index < buttonOrder.Length; ++index)
            {
                var button = buttonOrder[index];
                // The activeSelf state set by ShowFor or ShowNamed is the only input, so a button
                // must be toggled before this runs.
                if (button == null || !button.gameObject.activeSelf) continue;
                int col = slot % 3;
                int row = slot / 3;
                ++slot;
                float column = Design.ColX + col * (Design.ButtonW + Design.ButtonGap);
                // Rows are counted down from the top edge, which is why the y below is negated.
                // Slot 4 gives col 1, row 1: x = 222 + 124 = 346 and top = 10 + 52 = 62, both
                // multiplied by Scale. Fifteen buttons make five rows, and the last row ends at 10
                // + 4*52 + 44 = 262, inside the 348 height.
                float top = Design.Pad + row * (Design.ButtonH + Design.ButtonGap);
                button.anchoredPosition = new Vector2(column * Scale, -top * Scale);
            }
        }

        /// <summary>Open the menu for the <see cref="RemotePlayer"/> whose rig name is <paramref name="name"/>. The tap raycast ends on a character's child collider, not its root object, so the player is looked up through the parent chain.</summary>
        public void ShowForName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == GameSession.Name) return; // a tap on our own character opens nothing
            var hit = RemotePlayerManager.Instance?.FindByName(name);
            // FindByName returns the object the tap hit, which may be a child of the character, so
            // the RemotePlayer is found on it or on an ancestor.
            var tapped = hit != null ? hit.GetComponentInParent<RemotePlayer>() : null;
            // A name with no replicated player still opens the menu, with only the name-keyed
            // actions.
            if (tapped != null) ShowFor(tapped.ChaNum);
            else ShowNamed(name);
        }

        /// <summary>Fallback for a player not found among the replicated players: no character number,
        /// so the server-keyed entries stay hidden and only the name-keyed ones remain.</summary>
        private void ShowNamed(string name)
        {
            // Zero marks a name-only target. Every button that sends chaNum is hidden below, and
            // whisper, add friend, block and report stay, since they are keyed by name.
            chaNum = 0;
            chaName = name;
            nameText.text = name;
            // With no replicated player the portrait comes from the cache or from a look request
            // sent by name.
            ShowPortrait(null);
            inviteButton.gameObject.SetActive(false);
            tradeButton.gameObject.SetActive(false);
            if (clubInviteButton != null) clubInviteButton.gameObject.SetActive(false);
            if (stallButton != null) stallButton.gameObject.SetActive(false);
            if (duelButton != null) duelButton.gameObject.SetActive(false);
            if (partyDuelButton != null) partyDuelButton.gameObject.SetActive(false);
            if (clubDuelButton != null) clubDuelButton.gameObject.SetActive(false);
            if (clubBattleButton != null) clubBattleButton.gameObject.SetActive(false);
            if (allianceButton != null) allianceButton.gameObject.SetActive(false);
            if (referButton != null) referButton.gameObject.SetActive(false);
            if (gchatButton != null) gchatButton.gameObject.SetActive(false);
            LayoutButtons();
            Show();
        }

        /// <summary>Draw <paramref name="look"/> in the portrait and clear any pending look request.</summary>
        private void ApplyLook(RemotePlayer.Look look)
        {
            // The pending request is cleared even when there is no preview, so a cached or
            // replicated look always cancels the timeout.
            lookDeadline = 0f;
            if (preview == null) return;
            if (previewImage != null) previewImage.gameObject.SetActive(true);
            if (previewHint != null) previewHint.gameObject.SetActive(false);
            preview.SetAppearance(look.Sex, look.ClassIndex, look.Face, look.Hair,
                                  look.WeaponMid, look.UpperMid, look.LowerMid, look.FootMid, look.HairColor,
                                  look.UpperSid, look.LowerSid, look.FootSid, look.WeaponSid,
                                  look.HeadMid, look.HeadSid, look.HandMid, look.HandSid);
        }

        /// <summary>Show the hint strip in the portrait viewport instead of the 3D render.</summary>
        private void NoPortrait(string hint)
        {
            if (previewImage != null) previewImage.gameObject.SetActive(false);
            if (previewHint == null) return;
            previewHint.text = hint;
            previewHint.gameObject.SetActive(true);
        }

        /// <summary>Refresh the portrait for the tapped player. Without a replicated player the look is
        /// taken from the cache or requested from the server by name, and drawn when it arrives while this
        /// menu still targets that player.</summary>
        private void ShowPortrait(RemotePlayer? player)
        {
            if (player != null)
            {
                ApplyLook(player.Appearance);
                return;
            }
            // The lookup is case-insensitive, matching the comparer of lookCache and the name
            // checks in OnCharLook.
            if (lookCache.TryGetValue(chaName, out var look))
            {
                ApplyLook(look);
                return;
            }
            // The loading hint goes up first and is replaced straight away with the out-of-sight
            // hint when there is no net world to ask.
            NoPortrait(Tr.T("กำลังโหลด..."));
            var net = WorldNet.Instance;
            if (net == null) { NoPortrait(Tr.T("ไม่ได้อยู่ในสายตา")); return; }
            // The handler is attached once per WorldNet instance, so repeated taps do not add
            // duplicate handlers to the same net world.
            if (lookHookedOn != net) { net.CharLookReceived += OnCharLook; lookHookedOn = net; }
            // Unscaled time keeps the 3 s timeout running while the game's timeScale is 0. A
            // request sent at unscaledTime 100 gives up at 103.
            lookDeadline = Time.unscaledTime + 3f;
            net.SendCharLookReq(chaName);
        }

        /// <summary>Times out a look request that got no answer by showing the "ไม่ได้อยู่ในสายตา" hint.</summary>
        private void Update()
        {
            // A value of 0 or below means nothing is pending. Otherwise this waits until the
            // deadline has passed.
            if (lookDeadline <= 0f || Time.unscaledTime < lookDeadline) return;
            lookDeadline = 0f;
            // When the menu is closed, the deadline is still dropped but the hint is left alone.
            if (IsOpen) NoPortrait(Tr.T("ไม่ได้อยู่ในสายตา"));
        }

        private void OnCharLook(string name,
                                bool found,
                                RemotePlayer.Look look)
        {
            // Only found looks are cached, so a name the server did not find is asked for again on
            // the next tap.
            if (found) lookCache[name] = look; // memoise even if the menu has since moved on
            // The deadline is cleared for the current target even when the menu is closed, so a
            // late timeout in Update cannot overwrite a look that has already arrived.
            if (string.Equals(chaName, name, System.StringComparison.OrdinalIgnoreCase)) lookDeadline = 0f;
            // A reply for an earlier target, or one arriving after the menu closed, only feeds the
            // cache and changes nothing on screen.
            if (!IsOpen || !string.Equals(chaName, name, System.StringComparison.OrdinalIgnoreCase)) return;
            if (found) ApplyLook(look);
            else NoPortrait(Tr.T("ไม่ได้อยู่ในสายตา"));
        }

        /// <summary>Open the menu for the <see cref="RemotePlayer"/> with this replicated character number,
        /// offering only the actions that apply to that player.</summary>
        public void ShowFor(int tappedChaNum)
        {
            var player = RemotePlayerManager.Instance?.GetPlayer(tappedChaNum);
            // An unknown character number opens nothing and leaves the previous target in place.
            if (player == null) return;
            chaNum = tappedChaNum;
            // A null display name becomes empty, so the whisper, friend and report actions get an
            // empty string, not null.
            chaName = player.DisplayName ?? string.Empty;
            nameText.text = chaName;
            ShowPortrait(player);
            // Refer and group chat are hidden by ShowNamed, so they must be turned back on for a
            // replicated target.
            if (referButton != null) referButton.gameObject.SetActive(true);
            if (gchatButton != null) gchatButton.gameObject.SetActive(true);
            bool warHasPartner = RanCtfWarClient.InBattleField;
            bool otherFaction = player.School != GameSession.School;
            // Inviting is allowed when we have no party or when we lead it.
            bool canInvite = !RanPartyClient.InParty || RanPartyClient.IsMaster;
            // On a battlefield, only players of another school are excluded from invites. The
            // other actions below are hidden there for everyone.
            inviteButton.gameObject.SetActive(canInvite && !RanPartyClient.IsPartyMate(chaNum) && !(warHasPartner && otherFaction));
            tradeButton.gameObject.SetActive(!RanTradeClient.Active && !warHasPartner);
            if (clubInviteButton != null) clubInviteButton.gameObject.SetActive(RanClubClient.InClub && RanClubClient.HasAuth(1u) && !RanClubClient.IsClubMate(chaNum) && !warHasPartner);
            // Stall shortcut: only for a player whose stall title the client has cached.
            if (stallButton != null) stallButton.gameObject.SetActive(RanMarketClient.StallTitleOf(chaNum) != null);
            if (duelButton != null) duelButton.gameObject.SetActive(RanPvpClient.IsSparringMap(GameSession.MapId) && !RanMapCatalog.IsPeaceZone(GameSession.MapId) && RanPvpClient.DuelPartner == 0 && !warHasPartner);
            // The same condition as the duel button, kept separately to gate the party and club
            // confrontations.
            bool sparring = RanPvpClient.IsSparringMap(GameSession.MapId) && !RanMapCatalog.IsPeaceZone(GameSession.MapId) && RanPvpClient.DuelPartner == 0 && !warHasPartner;
            if (partyDuelButton != null) partyDuelButton.gameObject.SetActive(sparring && RanPartyClient.InParty);
            if (clubDuelButton != null) clubDuelButton.gameObject.SetActive(sparring && RanClubClient.InClub);
            // Declare against the tapped character's replicated club; unclubbed / unknown / own club hides the row.
            if (clubBattleButton != null)
            {
                var tag = RanClubClient.TagOf(chaNum);
                // A clubId of 0 means the tapped player has no club, or their club is not known to
                // the client.
                clubBattleButton.gameObject.SetActive(RanClubClient.InClub && RanClubClient.HasAuth(2048u) && tag.clubId != 0 && tag.clubId != RanClubClient.ClubId && !warHasPartner);
            }
            // Ally invite: club master only, when we lead or have no alliance, for other clubs not already allied.
            if (allianceButton != null)
            {
                var tag = RanClubClient.TagOf(chaNum);
                // An AllianceChiefId of 0 means our club has no alliance. Otherwise only the club
                // that leads the alliance may invite.
                bool mayLead = RanClubClient.AllianceChiefId == 0 || RanClubClient.AllianceChiefId == RanClubClient.ClubId;
                allianceButton.gameObject.SetActive(RanClubClient.IsMaster && mayLead && tag.clubId != 0 && tag.clubId != RanClubClient.ClubId
                    && !RanClubClient.Alliance.Exists(a => a.ClubId == tag.clubId) && !warHasPartner);
            }
            LayoutButtons();
            Show();
        }
    }
}
