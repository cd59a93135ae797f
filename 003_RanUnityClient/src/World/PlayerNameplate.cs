/*
 * Builds and maintains a camera-facing overhead plate and a foot HP bar for one player model.
 * Attach adds the component, and Build creates the name text with its outline, an invisible sizing
 * backdrop, the school emblem and the foot bar. Setters for club, title, rank, stall, party, kill
 * streak, spawn protection, PK state and server suffix store a rich-text prefix or a flag and then
 * call RebuildLabel. RebuildLabel assembles the label, picks its colour, resizes the backdrop and
 * places the side marks; SuspendRebuild and ResumeRebuild batch several setters into one rebuild.
 * LateUpdate turns the plate toward the main camera, scales it with distance and polls option and
 * map state on timers. Static counters, emblem textures and remembered spawn protection are shared
 * by every plate.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    public sealed class PlayerNameplate : MonoBehaviour
    {
        /// <summary>
        /// CutAtlas refuses atlases smaller than this on either side. The emblem and party-mark
        /// sizes are in atlas pixels.
        /// </summary>
        const int AtlasSize = 512;
        const int EmblemW = 16, EmblemH = 11;
        const int PartyMarkW = 11, PartyMarkH = 11;

        /// <summary>
        /// The party-master texture is cut lazily, once for all plates. partyMasterTexTried stops a
        /// failed cut, and its warning, from repeating on every rebuild.
        /// </summary>
        private static Texture2D partyMasterTex;
        private static bool partyMasterTexTried;
        /// <summary>
        /// Top-left pixel origins of each school's emblem in the interface atlas, indexed by the
        /// clamped school number. CutAtlas converts them to bottom-up rows.
        /// </summary>
        static readonly Vector2Int[] SchoolEmblem =
        {
            new Vector2Int(182, 474),
            new Vector2Int(199, 474),
            new Vector2Int(216, 474),
        };

        private Transform overhead, footPivot, footFill;
        private TextMesh nameLabel;
        /// <summary>
        /// ownedTextMeshes counts the TextMesh components this plate created, outline copies
        /// included, so OnDestroy can subtract exactly that many from LiveTextMeshes. suspendDepth
        /// counts nested SuspendRebuild calls.
        /// </summary>
        private int ownedTextMeshes, suspendDepth;
        private bool rebuildDirty, outlineOff, farTextHidden, partyMarkShown;

        
        /// <summary>
        /// While titlesHidden is set, TitleP and RankP return empty. Label assembly and line counts
        /// then drop those lines without losing the stored prefixes.
        /// </summary>
        private string TitleP {
            get { return titlesHidden ? string.Empty : titlePrefix; }
        }
        
        private string RankP {
            get { return titlesHidden ? string.Empty : rankPrefix; }
        }
        
        /// <summary>
        /// The club line appears only when the guild display option for this kind of plate (local
        /// or remote) is on.
        /// </summary>
        private string ClubP(string clubPrefix)
        {
            return RanGameOptions.GuildFor(isLocalPlate) ? clubPrefix : string.Empty;
        }
        
        /// <summary>
        /// The local player always sees their own stall prefix; remote plates show it only when
        /// ShowStallSign is on.
        /// </summary>
        private string StallP(string stallPrefix)
        {
            return isLocalPlate || RanGameOptions.ShowStallSign ? stallPrefix : string.Empty;
        }

        private static readonly Color HpGreen = new Color(0.24f, 0.78f, 0.30f);
        private static readonly Vector2Int PartyMasterUv = new Vector2Int(194, 486);

        //Diagnostics: live plates and live TextMesh components this script owns.
        public static int LivePlates { get; private set; }
        public static int LiveTextMeshes { get; private set; }
        public static int FarTextHiddenPlates { get; private set; }
        public static int OutlineOffPlates { get; private set; }

        /// <summary>
        /// The name given at Build, or "?", kept apart from the displayed text, which is rebuilt
        /// with prefixes and suffix.
        /// </summary>
        private string baseName = string.Empty;
        /// <summary>
        /// Holds RanGameOptions.Version at the last rebuild. The -1 start makes the first
        /// LateUpdate see an options change.
        /// </summary>
        private int seenOptVersion = -1;
        private string serverSuffix = string.Empty;
        private Color baseColor = Color.white;
        /// <summary>
        /// Starting at -1 makes the first LateUpdate of a local plate call ApplyHp.
        /// </summary>
        private int lastHp = -1, lastMaxHp = -1;
        private Vector3 overheadScale0 = Vector3.one;
        private string gmTagText = "GM";
        private Color gmTagColor = RanOuterState.DefaultStaffTagColor;
        private string clubPrefix = string.Empty, stallPrefix = string.Empty;
        private string titlePrefix = string.Empty;
        /// <summary>
        /// The whole seconds last shown in the immunity line. SetSpawnProtect resets it to -1 so
        /// the next update always writes the line.
        /// </summary>
        private int protectShown = -1;
        private float headRatio = 1f;

        /// <summary>
        /// Each pair is a hysteresis band so a camera near one threshold does not flicker. Outlines
        /// turn off beyond 160 and back on only within 140; far text hides beyond 210 and returns
        /// within 190; crowd mode starts at 40 players and ends below 30.
        /// </summary>
        public static float OutlineOffBeyond = 160f, OutlineOnWithin = 140f;
        public static float FarTextHideBeyond = 210f, FarTextShowWithin = 190f;
        public static int CrowdOnCount = 40, CrowdOffCount = 30;

        private string protectPrefix = string.Empty, rankPrefix = string.Empty;
        private string rankTextRaw = string.Empty, streakPrefix = string.Empty;
        private string clubTextRaw = string.Empty, titleTextRaw = string.Empty;

        /// <summary>
        /// One crowd decision shared by all plates, refreshed at most once per frame (see
        /// crowdFrame).
        /// </summary>
        private static bool crowdMode;

        private static int crowdFrame = -1;

        /// <summary>
        /// Taken from the local player's height when above 1. Used by ReferenceTextSize and as
        /// BuildHeadBar's fallback.
        /// </summary>
        public static float ReferenceHeight { get; private set; } = 20f;

        /// <summary>
        /// Maps a character number to its protection expiry in realtimeSinceStartup seconds.
        /// Protection announced before a plate exists can then be applied when it is built.
        /// </summary>
        private static readonly Dictionary<int, float> protectByCha = new Dictionary<int, float>();

        
        /// <summary>
        /// Set by Attach for the local plate and cleared by OnDestroy only when it still points at
        /// the destroyed plate.
        /// </summary>
        public static PlayerNameplate Local { get; private set; }

        /// <summary>
        /// Resource name suffix per school index, parallel to SchoolEmblem. It is tried before
        /// cutting the atlas.
        /// </summary>
        private static readonly string[] SchoolFile = { "sm", "ha", "bh" };

        
        /// <summary>
        /// Lets other code adjust the global text-mesh count. Unlike CountTextMeshes it leaves
        /// ownedTextMeshes alone, so OnDestroy will not subtract these.
        /// </summary>
        internal static void NoteTextMeshes(int delta) { LiveTextMeshes += delta; }

        
        private void CountTextMeshes(int n)
        {
            ownedTextMeshes += n;
            LiveTextMeshes += n;
        }

        /// <summary>
        /// Recomputed at most once per frame and always true during a war. Otherwise hysteresis
        /// applies: with the mode off, 35 players keep it off; once on at 40, it stays on until the
        /// count falls below 30.
        /// </summary>
        private static bool CrowdMode()
        {
            if (Time.frameCount != crowdFrame)
            {
                crowdFrame = Time.frameCount;
                int n = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.PlayerCount : 0;
                crowdMode = RanPvpClient.WarActive || RanXWarClient.InWar
                    || (crowdMode ? n >= CrowdOffCount : n >= CrowdOnCount);
            }
            return crowdMode;
        }

        
        /// <summary>
        /// Each call must be matched by ResumeRebuild. Setters called meanwhile only mark the label
        /// dirty.
        /// </summary>
        public void SuspendRebuild() { suspendDepth++; }

        
        /// <summary>
        /// Extra calls clamp at zero. The rebuild runs once, at the outermost resume, and only if
        /// some setter asked for one meanwhile.
        /// </summary>
        public void ResumeRebuild()
        {
            if (suspendDepth > 0) suspendDepth--;
            if (suspendDepth == 0 && rebuildDirty) RebuildLabel();
        }

        /// <summary>
        /// Removes this plate's share from every static counter so the diagnostics stay consistent
        /// across spawns and despawns.
        /// </summary>
        private void OnDestroy()
        {
            LivePlates--;
            LiveTextMeshes -= ownedTextMeshes;
            ownedTextMeshes = 0;
            if (farTextHidden) { farTextHidden = false; FarTextHiddenPlates--; }
            if (outlineOff) { outlineOff = false; OutlineOffPlates--; }
            if (Local == this) Local = null;
        }

        
        /// <summary>
        /// Far-text hiding is allowed only when WarViewRange is not 300.
        /// </summary>
        private static bool FarNamesHidden { get { return RanGameOptions.WarViewRange != 300; } }

        /// <summary>
        /// Remote plates only. It uses the camera distance stored by the last LateUpdate; zero or
        /// less means none has been measured yet. Example with the outline on: at 150 it stays on
        /// (not beyond 160), at 165 it turns off, and back at 150 it stays off because 150 is still
        /// beyond 140.
        /// </summary>
        private void UpdateDistanceTiers()
        {
            if (isLocalPlate || overhead == null) return;
            float d = lastCamDistance;
            if (d <= 0f) return;
            bool offNow = outlineOff ? d > OutlineOnWithin : d > OutlineOffBeyond;
            if (offNow != outlineOff)
            {
                outlineOff = offNow;
                OutlineOffPlates += offNow ? 1 : -1;
                ApplyOutlineVisible();
            }
            // Dead players always keep their text. Hiding also needs the view-range option and
            // crowd mode, and uses its own 210/190 band.
            bool want = !remoteDead && FarNamesHidden && CrowdMode()
                && (farTextHidden ? d > FarTextShowWithin : d > FarTextHideBeyond);
            if (want != farTextHidden) SetFarTextHidden(want);
        }

        /// <summary>
        /// Applies the current outline tier to the name, the GM tag and both stall sign texts.
        /// </summary>
        private void ApplyOutlineVisible()
        {
            bool on = !outlineOff;
            RanWorldText.SetOutlineVisible(nameLabel, on);
            if (gmTag != null)
                RanWorldText.SetOutlineVisible(gmTag.GetComponent<TextMesh>(), on);
            RanWorldText.SetOutlineVisible(stallHeadLabel, on);
            RanWorldText.SetOutlineVisible(stallLabel, on);
        }

        /// <summary>
        /// Hiding deactivates the name, GM tag, stall sign and party mark. Showing restores each
        /// from its state flag (anonShown, StallSignVisible, gmOn, partyMarkShown) rather than
        /// forcing everything on.
        /// </summary>
        private void SetFarTextHidden(bool hide)
        {
            farTextHidden = hide;
            FarTextHiddenPlates += hide ? 1 : -1;
            if (hide)
            {
                if (nameLabel != null) nameLabel.gameObject.SetActive(false);
                if (gmTag != null) gmTag.gameObject.SetActive(false);
                if (stallSign != null) stallSign.SetActive(false);
                if (partyMarkQuad != null) partyMarkQuad.gameObject.SetActive(false);
            }
            else
            {
                // While hidden, SetLabelText only stores text in pendingLabelText. The latest text
                // is written once here and its outline resynced.
                if (pendingLabelText != null && nameLabel != null)
                {
                    nameLabel.text = pendingLabelText;
                    pendingLabelText = null;
                    RanWorldText.SyncOutline(nameLabel);
                }
                // In anonymous mode only the name text returns, and the backdrop and marks stay
                // hidden. Otherwise ApplyStallNameHiding decides by stall state.
                if (anonShown)
                {
                    if (nameLabel != null) nameLabel.gameObject.SetActive(true);
                }
                else
                    ApplyStallNameHiding();
                if (stallSign != null) stallSign.SetActive(StallSignVisible);
                if (gmTag != null) gmTag.gameObject.SetActive(gmOn);
                if (partyMarkQuad != null) partyMarkQuad.gameObject.SetActive(partyMarkShown);
            }
        }

        
        /// <summary>
        /// With the default height of 20 this is 20 × 0.009 = 0.18.
        /// </summary>
        public static float ReferenceTextSize { get { return ReferenceHeight * NameCharacterSize; } }
        
        /// <summary>
        /// Whether the GM tag should show, kept apart from activeSelf because far-text hiding may
        /// deactivate the tag while it is still wanted.
        /// </summary>
        private bool gmOn;

        /// <summary>
        /// Build runs before isLocalPlate is assigned. For the local plate, one static
        /// RanOuterState.Changed handler is hooked; it always targets the current Local, so later
        /// local plates reuse it. The restore calls below run inside one Suspend/Resume pair so the
        /// label is rebuilt once.
        /// </summary>
        public static PlayerNameplate Attach(GameObject player, float height, string name, int school,
            bool isLocal = false, bool isGm = false, string gmTagText = null, Color? gmTagColor = null)
        {
            var np = player.AddComponent<PlayerNameplate>();
            if (!string.IsNullOrEmpty(gmTagText)) np.gmTagText = gmTagText;
            if (gmTagColor.HasValue) np.gmTagColor = gmTagColor.Value;
            np.Build(height, name, school, isGm);
            np.isLocalPlate = isLocal;
            if (isLocal)
            {
                Local = np;
                if (!gmHooked)
                {
                    gmHooked = true;
                    RanOuterState.Changed += delegate
                    {
                        if (Local == null) return;
                        Local.SetGmTag(RanOuterState.StaffTagText, RanOuterState.StaffTagColor);
                        Local.SetGm(RanOuterState.IsGm);
                    };
                }
                // Heights of 1 or less are ignored, leaving the previous reference height.
                if (height > 1f) ReferenceHeight = height;
                np.SuspendRebuild();
                np.ApplyRememberedProtect(GameSession.ChaNum);
                RanLastSurvivorClient.DecorateNew(GameSession.ChaNum, np);
                np.SetStallTitle(RanMarketClient.MyStallOpen ? RanMarketClient.MyTitle : string.Empty);
                if (RanClubClient.InClub) np.SetClubTag(RanClubClient.MyNick, RanClubClient.ClubName, true, RanClubClient.ClubId);
                if (RanPartyClient.InParty) np.SetPartyTag(true, RanPartyClient.IsMaster);
                RanRankTitleClient.Apply(np, GameSession.ChaNum, RanClubClient.InClub ? RanClubClient.ClubId : 0);
                np.ResumeRebuild();
            }
            return np;
        }

        private float groundedOverheadY;
        private bool liftedForBoard;

        
        /// <summary>
        /// Moves the overhead root to its grounded height plus BoardNameLift, or back. Repeated
        /// calls with the same state return early, so the lift never accumulates.
        /// </summary>
        public void SetRidingBoard(bool onBoard)
        {
            if (overhead == null || liftedForBoard == onBoard) return;
            liftedForBoard = onBoard;
            Vector3 lp = overhead.localPosition;
            overhead.localPosition = new Vector3(lp.x, groundedOverheadY + (onBoard ? BoardNameLift : 0f), lp.z);
        }
        /// <summary>
        /// Each frame the overhead scale is multiplied by camera distance / NameRefDistance,
        /// clamped to [1, NameMaxGrowth]. For example, 110 gives 2 and 200 is capped at 2.2.
        /// </summary>
        public const float NameCharacterSize = 0.009f;
        public const float NameRefDistance = 55f;
        public const float NameMaxGrowth = 2.2f;
        public const float BoardNameLift = 10f;

        

        /// <summary>
        /// Creates every child object once, in order: the overhead root, name text with outline,
        /// sizing backdrop, optional school emblem, optional GM tag, then the foot bar. It also
        /// records the base metrics that later resizes start from.
        /// </summary>
        private void Build(float height, string name, int school, bool isGm = false)
        {
            LivePlates++;
            //Above the head — scaled to the actual model (caps pushed it floating far above).
            float tag = height * 1.06f;
            var head = WorldNet.FindHead(transform);
            if (head != null)
            {
                float headY = transform.InverseTransformPoint(head.position).y;
                if (headY > height * 0.3f) tag = headY + height * 0.12f;
            }
            overhead = new GameObject("Overhead").transform;
            overhead.SetParent(transform, false);
            overhead.localPosition = new Vector3(0f, tag, 0f);
            // The distance boost multiplies overheadScale0 each frame, and SetRidingBoard lifts
            // from groundedOverheadY.
            overheadScale0 = overhead.localScale;
            groundedOverheadY = tag;

            // Text size scales with the model height, e.g. 20 × 0.009 = 0.18.
            float chSize = height * NameCharacterSize;
            var txtGo = new GameObject("Name");
            txtGo.transform.SetParent(overhead, false);
            var txt = txtGo.AddComponent<TextMesh>();
            RanWorldText.ApplyGameFont(txt);
            txt.text = string.IsNullOrEmpty(name) ? "?" : name;
            nameLabel = txt;
            baseName = txt.text;
            txt.anchor = TextAnchor.LowerCenter;
            txt.alignment = TextAlignment.Center;
            txt.fontSize = 64;
            txt.fontStyle = FontStyle.Bold;
            txt.characterSize = chSize;
            txt.color = Color.white;
            // The name colour used whenever no party, PK or tier tint applies.
            baseColor = txt.color;
            var mr = txtGo.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            //Black edge so it reads against sky and any background.
            CountTextMeshes(1 + RanWorldText.AddOutline(txt, chSize * 0.17f, Color.black, 4));
            //Backdrop sized to the name.
            var bg = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bg.name = "NameBg";
            Destroy(bg.GetComponent<Collider>());
            bg.transform.SetParent(overhead, false);
            Unlit(bg, new Color(0f, 0f, 0f, 0.92f), null, -20);
            //Not rendered; it only sets the plate's size.
            bg.GetComponent<MeshRenderer>().enabled = false;
            // SizeNameBackdrop fits the quad's scale and position to the text. The values read
            // back below become the plate's single-line metrics.
            WorldNet.SizeNameBackdrop(txt, bg.transform);

            float bgW = bg.transform.localScale.x, bgH = bg.transform.localScale.y;
            float bgY = bg.transform.localPosition.y;

            //The school emblem leads the name.
            var emblem = BuildEmblem(school);
            // The emblem is 74% of the backdrop height, with width from the texture aspect (16:11
            // fallback) and a gap of 35% of that width. With bgW 3 and bgH 0.5: quadH 0.37, quadW
            // ≈ 0.538, gap ≈ 0.188. The backdrop widens to ≈ 3.726 and the text moves right ≈
            // 0.363.
            if (emblem != null)
            {
                float quadH = bgH * 0.74f;
                float quadW = quadH * (emblem.height > 0 ? (float)emblem.width / emblem.height : EmblemW / (float)EmblemH);
                float gap = quadW * 0.35f;
                bg.transform.localScale = new Vector3(bgW + quadW + gap, bgH, 1f);
                Vector3 lp = txt.transform.localPosition;
                txt.transform.localPosition = new Vector3(lp.x + (quadW + gap) * 0.5f, lp.y, lp.z);

                var mgo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                mgo.name = "SchoolMark";
                schoolMarkQuad = mgo.transform;
                Destroy(mgo.GetComponent<Collider>());
                mgo.transform.SetParent(overhead, false);
                mgo.transform.localScale = new Vector3(quadW, quadH, 1f);
                //stays inside the widened backdrop and in front of it (-z = toward the camera)
                mgo.transform.localPosition = new Vector3(-(bgW + quadW + gap) * 0.5f + quadW * 0.5f + gap * 0.5f, bgY, -bgH * 0.2f);
                Unlit(mgo, Color.white, emblem, 10);
            }
            // These baselines are captured after the emblem widening. RebuildLabel grows the
            // backdrop from them; AddGmTag and SetGmTag update them when the tag changes width.
            nameBackdrop = bg.transform;
            backdropScale0 = nameBackdrop.localScale;
            backdropPos0 = nameBackdrop.localPosition;
            plateTextSize = chSize;
            if (isGm) AddGmTag();

            //Foot HP bar, turned to face the camera.
            float barW = height * 0.34f, barH = height * 0.022f;
            footPivot = new GameObject("FootBar").transform;
            footPivot.SetParent(transform, false);
            footPivot.localPosition = new Vector3(0f, barH * 1.4f, 0f);

            var bgGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bgGo.name = "FootBarBg";
            Destroy(bgGo.GetComponent<Collider>());
            bgGo.transform.SetParent(footPivot, false);
            bgGo.transform.localScale = new Vector3(barW * 1.08f, barH * 1.5f, 1f);
            //Dark backing behind the fill.
            Unlit(bgGo, new Color(0f, 0f, 0f, 0.75f), null, -20);

            // The fill sits in a wrapper pivoted at the bar's left edge and is offset by half its
            // width. Scaling the wrapper's x shrinks the bar toward the left: 0.25 leaves a
            // quarter-width bar anchored left.
            var fillWrap = new GameObject("FillAnchor").transform;
            fillWrap.SetParent(footPivot, false);
            fillWrap.localPosition = new Vector3(-barW * 0.5f, 0f, -barH * 0.2f);
            var fillGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            fillGo.name = "FootBarFill";
            Destroy(fillGo.GetComponent<Collider>());
            fillGo.transform.SetParent(fillWrap, false);
            fillGo.transform.localScale = new Vector3(barW, barH, 1f);
            fillGo.transform.localPosition = new Vector3(barW * 0.5f, 0f, 0f);
            Unlit(fillGo, HpGreen, null, 10);
            footFill = fillWrap;
            // Starts from GameSession HP; SetRemoteVitals replaces this for remote plates.
            ApplyHp();
        }

        /// <summary>
        /// Text and colour are stored even without a tag, so a later AddGmTag uses them; an empty
        /// text becomes "GM". A colour-only change just recolours. A new text re-measures the tag,
        /// and the backdrop widens by the difference while the other children move right by half of
        /// it. Old width 0.4 and new 0.6 give delta 0.2 and a 0.1 shift.
        /// </summary>
        public void SetGmTag(string text, Color color)
        {
            if (string.IsNullOrEmpty(text)) text = "GM";
            bool sameText = text == gmTagText;
            gmTagText = text;
            gmTagColor = color;
            if (gmTag == null) return;
            var txt = gmTag.GetComponent<TextMesh>();
            if (txt == null) return;
            txt.color = color;
            if (sameText) return;
            if (nameBackdrop == null || nameLabel == null) return;
            RanWorldText.SetText(txt, text);
            var root = nameBackdrop.parent;
            float gmW = MeasureGmTag(txt, root);
            float delta = gmW - gmTagWidth;
            foreach (Transform child in root)
                if (child != nameBackdrop && child != gmTag)
                    child.localPosition += new Vector3(delta * 0.5f, 0f, 0f);
            backdropScale0 = new Vector3(backdropScale0.x + delta, backdropScale0.y, backdropScale0.z);
            nameBackdrop.localScale = new Vector3(
                nameBackdrop.localScale.x + delta, nameBackdrop.localScale.y, nameBackdrop.localScale.z);
            gmTag.localPosition = new Vector3(
                -backdropScale0.x * 0.5f + gmTagGap * 0.5f + gmW * 0.5f, gmTag.localPosition.y, gmTag.localPosition.z);
            gmTagWidth = gmW;
            RebuildLabel();
        }

        /// <summary>
        /// Sizes a throwaway quad to the text and reads its width. The probe is deactivated and
        /// unparented at once because Destroy takes effect later; this keeps it out of the caller's
        /// loop over root's children and off screen.
        /// </summary>
        private float MeasureGmTag(TextMesh gm, Transform overheadRoot)
        {
            var probe = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(probe.GetComponent<Collider>());
            probe.transform.SetParent(overheadRoot, false);
            WorldNet.SizeNameBackdrop(gm, probe.transform);
            float w = probe.transform.localScale.x;
            probe.SetActive(false);
            probe.transform.SetParent(null, false);
            Destroy(probe);
            return w;
        }

        
        /// <summary>
        /// Three cases: the first "on" creates the tag (the plate must be built), "off" hides it,
        /// and a later "on" re-shows it. Re-showing respects far-text hiding, but gmOn is recorded
        /// either way.
        /// </summary>
        public void SetGm(bool on)
        {
            if (on && gmTag == null && nameLabel != null && nameBackdrop != null)
            {
                AddGmTag();
                RebuildLabel();
            }
            else if (!on && gmTag != null)
            {
                gmOn = false;
                gmTag.gameObject.SetActive(false);
            }
            else if (on && gmTag != null && !gmTag.gameObject.activeSelf)
            {
                gmOn = true;
                if (!farTextHidden) gmTag.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Builds the tag in the name's style and adopts the current outline and far-text tiers. It
        /// then widens the backdrop on the left by tag width plus a gap of a quarter of the base
        /// backdrop height.
        /// </summary>
        private void AddGmTag()
        {
            var root = nameBackdrop.parent;
            float chSize = plateTextSize;
            float backdropY = backdropScale0.y;
            var go = new GameObject("GmTag");
            go.transform.SetParent(root, false);
            var txt = go.AddComponent<TextMesh>();
            RanWorldText.ApplyGameFont(txt);
            txt.text = gmTagText;
            txt.anchor = TextAnchor.LowerCenter;
            txt.alignment = TextAlignment.Center;
            txt.fontSize = 64;
            txt.fontStyle = FontStyle.Bold;
            txt.characterSize = chSize;
            txt.color = gmTagColor;
            var mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            CountTextMeshes(1 + RanWorldText.AddOutline(txt, chSize * 0.17f, Color.black, 4));
            gmOn = true;
            if (outlineOff) RanWorldText.SetOutlineVisible(txt, false);
            if (farTextHidden) go.SetActive(false);
            //Measure the tag's width, then drop the probe.
            var probe = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(probe.GetComponent<Collider>());
            probe.transform.SetParent(root, false);
            WorldNet.SizeNameBackdrop(txt, probe.transform);
            float gmW = probe.transform.localScale.x;
            probe.SetActive(false);
            Destroy(probe);
            float gap = backdropY * 0.25f;
            float total = backdropScale0.x + gmW + gap;
            //Shift the name group's children so the whole group stays centred.
            foreach (Transform child in root)
                if (child != nameBackdrop && child != go.transform && child != probe.transform)
                    child.localPosition += new Vector3((gmW + gap) * 0.5f, 0f, 0f);
            backdropScale0 = new Vector3(total, backdropScale0.y, backdropScale0.z);
            nameBackdrop.localScale = new Vector3(total, nameBackdrop.localScale.y, nameBackdrop.localScale.z);
            //Tag text faces -z like the name text (toward the camera).
            txt.transform.localPosition = new Vector3(
                -total * 0.5f + gap * 0.5f + gmW * 0.5f,
                nameLabel.transform.localPosition.y, -backdropY * 0.2f);
            gmTag = go.transform;
            gmTagWidth = gmW;
            gmTagGap = gap;
        }

        /// <summary>
        /// partyMaster is only ever true together with partyMate.
        /// </summary>
        private bool partyMate, partyMaster;
        private Transform partyMarkQuad;

        /// <summary>
        /// Being a party mate tints the name; being the master also adds the mark placed by
        /// UpdatePartyMark.
        /// </summary>
        public void SetPartyTag(bool mate, bool master)
        {
            partyMate = mate;
            partyMaster = mate && master;
            RebuildLabel();
        }

        private bool stallOpen;
        private float protectUntil;
        private bool isLocalPlate;
        private Transform headBar, headFill;
        private float nextHeadCheck;

        /// <summary>
        /// StallSignOn is the wanted state. StallSignVisible also yields to far-text hiding.
        /// </summary>
        private bool StallSignOn { get { return stallOpen && (isLocalPlate || RanGameOptions.ShowStallSign); } }

        
        private bool StallSignVisible { get { return StallSignOn && !farTextHidden; } }

        
        /// <summary>
        /// Runs on remote plates after an options change so a toggled ShowStallSign takes effect
        /// without a new title.
        /// </summary>
        private void ApplyStallSignOption()
        {
            if (!stallOpen) return;
            if (!anonShown) ApplyStallNameHiding();
            if (stallSign != null && stallSign.activeSelf != StallSignVisible)
                stallSign.SetActive(StallSignVisible);
        }

        
        /// <summary>
        /// While the sign is on, it replaces the name: the backdrop, name, school mark and club
        /// mark are hidden. The name also stays off while far text is hidden. Each object changes
        /// only when its state differs.
        /// </summary>
        private void ApplyStallNameHiding()
        {
            bool hide = !StallSignOn;
            if (nameBackdrop != null && nameBackdrop.gameObject.activeSelf != hide)
                nameBackdrop.gameObject.SetActive(hide);
            bool lab = hide && !farTextHidden;
            if (nameLabel != null && nameLabel.gameObject.activeSelf != lab)
                nameLabel.gameObject.SetActive(lab);
            if (schoolMarkQuad != null && schoolMarkQuad.gameObject.activeSelf != hide)
                schoolMarkQuad.gameObject.SetActive(hide);
            if (clubMarkQuad != null && clubMarkQuad.gameObject.activeSelf != hide)
                clubMarkQuad.gameObject.SetActive(hide);
        }

        public GameObject StallSign { get { return stallSign; } }

        /// <summary>
        /// Width and total height (two bands) of the sign, set by BuildStallSign.
        /// </summary>
        public Vector2 StallSignSize { get; private set; }

        /// <summary>
        /// The club id is kept only with a non-empty name. Own-club names use the guild chat colour
        /// and others white, unless a club-battle zone supplies a war colour. The size-50 prefix
        /// ends in a newline so it sits on its own line above the name.
        /// </summary>
        public void SetClubTag(string nick, string clubName, bool mate, int clubId = 0)
        {
            clubMarkClubId = string.IsNullOrEmpty(clubName) ? 0 : clubId;
            if (string.IsNullOrEmpty(clubName)) clubPrefix = string.Empty;
            else
            {
                Color col = mate ? RanChatColor.Guild : Color.white;
                if (!mate && RanClubBattleClient.IsClubBattleZone(GameSession.MapId)
                    && RanClubBattleClient.WarColorOf(clubId) is Color c) col = c;
                string hex = ColorUtility.ToHtmlStringRGB(col);
                clubPrefix = "<size=50><color=#" + hex + ">" + clubName + "</color></size>\n";
            }
            // The raw name without markup is what MeasureCached measures for the club line width.
            clubTextRaw = clubName ?? string.Empty;
            RebuildLabel();
        }

        private int clubMarkClubId;

        private Transform clubMarkQuad, schoolMarkQuad;
        private MeshRenderer clubMarkRend;

        /// <summary>
        /// stallOpen is set before ApplyStallNameHiding so the hiding uses the new state. An empty
        /// title hides the sign but keeps its objects for reuse.
        /// </summary>
        public void SetStallTitle(string title)
        {
            stallPrefix = string.Empty;
            RebuildLabel();
            stallOpen = !string.IsNullOrEmpty(title);
            ApplyStallNameHiding();
            if (string.IsNullOrEmpty(title))
            {
                if (stallSign != null) stallSign.SetActive(false);
                return;
            }
            BuildStallSign(title);
        }

        
        /// <summary>
        /// Builds the two bands and their texts on first use; every call re-sets the texts and
        /// resizes. The sign's centre is backdropPos0.y + 0.95 × backdrop height + bandH, so the
        /// lower band's bottom sits 0.45 backdrop heights above the backdrop's top.
        /// </summary>
        private void BuildStallSign(string title)
        {
            Transform root = overhead != null ? overhead : (nameBackdrop != null ? nameBackdrop.parent : transform);
            float backdropY = backdropScale0.y;
            if (stallSign == null)
            {
                stallSign = new GameObject("StallSign");
                stallSign.transform.SetParent(root, false);
                stallFrame = GameObject.CreatePrimitive(PrimitiveType.Quad);
                stallFrame.name = "SignHead";
                Destroy(stallFrame.GetComponent<Collider>());
                stallFrame.transform.SetParent(stallSign.transform, false);
                Unlit(stallFrame, new Color(0.10f, 0.52f, 0.18f, 0.96f), null, -22);
                stallPlate = GameObject.CreatePrimitive(PrimitiveType.Quad);
                stallPlate.name = "SignBody";
                Destroy(stallPlate.GetComponent<Collider>());
                stallPlate.transform.SetParent(stallSign.transform, false);
                Unlit(stallPlate, new Color(0.05f, 0.06f, 0.07f, 0.94f), null, -22);
                stallHeadLabel = NewSignText("SignHeadText", new Color(0.86f, 1f, 0.86f));
                stallLabel = NewSignText("SignBodyText", Color.white);
                // Sign text is 86% of the name size, with thinner outlines than the name's.
                float sz = nameLabel.characterSize * 0.86f;
                stallHeadLabel.characterSize = sz;
                stallLabel.characterSize = sz;
                CountTextMeshes(1 + RanWorldText.AddOutline(stallHeadLabel, sz * 0.08f, null, 4));
                CountTextMeshes(1 + RanWorldText.AddOutline(stallLabel, sz * 0.08f, null, 4));
                if (outlineOff)
                {
                    RanWorldText.SetOutlineVisible(stallHeadLabel, false);
                    RanWorldText.SetOutlineVisible(stallLabel, false);
                }
            }
            stallSign.SetActive(StallSignVisible);
            float chSize = nameLabel.characterSize * 0.86f;
            stallHeadLabel.characterSize = chSize;
            // The header uses baseName, so prefixes and the server suffix never appear in it.
            RanWorldText.SetText(stallHeadLabel, Tr.F("ร้านค้าของ {0}", baseName));
            stallLabel.characterSize = chSize;
            RanWorldText.SetText(stallLabel, title);
            //Both bands take the width of the wider of the two texts.
            WorldNet.SizeNameBackdrop(stallHeadLabel, stallFrame.transform);
            WorldNet.SizeNameBackdrop(stallLabel, stallPlate.transform);
            // Both bands take 110% of the wider text's width and 112% of the taller text's height.
            float sigW = Mathf.Max(stallFrame.transform.localScale.x, stallPlate.transform.localScale.x) * 1.10f;
            float bandH = Mathf.Max(stallFrame.transform.localScale.y, stallPlate.transform.localScale.y) * 1.12f;
            stallFrame.transform.localScale = new Vector3(sigW, bandH, 1f);
            stallPlate.transform.localScale = new Vector3(sigW, bandH, 1f);
            stallFrame.transform.localPosition = new Vector3(0f, bandH * 0.5f, 0f);
            stallPlate.transform.localPosition = new Vector3(0f, -bandH * 0.5f, 0f);
            //Text a hair in front of its band ('-z' is toward the camera).
            stallHeadLabel.transform.localPosition = new Vector3(0f, bandH * 0.5f, -bandH * 0.06f);
            stallLabel.transform.localPosition = new Vector3(0f, -bandH * 0.5f, -bandH * 0.06f);
            StallSignSize = new Vector2(sigW, bandH * 2f);
            stallSign.transform.localPosition = new Vector3(
                0f, backdropPos0.y + backdropY * 0.95f + bandH, 0f);
        }

        /// <summary>
        /// Requires stallSign and nameLabel. It copies the font, size and font material from the
        /// name label so the sign renders from the same font texture; middle-centre anchoring
        /// centres each text on its band.
        /// </summary>
        private TextMesh NewSignText(string name, Color colour)
        {
            var go = new GameObject(name);
            go.transform.SetParent(stallSign.transform, false);
            var txt = go.AddComponent<TextMesh>();
            txt.anchor = TextAnchor.MiddleCenter;
            txt.alignment = TextAlignment.Center;
            txt.fontSize = nameLabel.fontSize;
            txt.font = nameLabel.font;
            txt.color = colour;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = nameLabel.font.material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return txt;
        }

        

        /// <summary>
        /// Skips the rebuild when the formatted prefix is unchanged. The raw text keeps the « »
        /// marks so the measured width includes them.
        /// </summary>
        public void SetRankTitle(byte type, string text)
        {
            var prefix = string.IsNullOrEmpty(text) ? string.Empty
                : "<size=56><color=" + RanRankTitleClient.ColorTagOf(type) + ">« " + text + " »</color></size>\n";
            if (prefix == rankPrefix) return;
            rankPrefix = prefix;
            rankTextRaw = string.IsNullOrEmpty(text) ? string.Empty : "« " + text + " »";
            RebuildLabel();
        }

        private RanRankPlate rankPlate;
        private RanRankTitleClient.Holder plateHolder;
        private RanRankTitleClient.GuildRow plateGuild;

        
        /// <summary>
        /// Stores the holder, or the guild only when there is no holder, so RebuildLabel can
        /// re-show it when titles return. While titlesHidden, nothing shows but the data is kept.
        /// The plate object is created lazily and needs the overhead root.
        /// </summary>
        public void SetRankPlate(RanRankTitleClient.Holder holder, RanRankTitleClient.GuildRow guild)
        {
            plateHolder = holder;
            plateGuild = holder != null ? null : guild;
            if (titlesHidden) { holder = null; guild = null; }
            if (holder == null && guild == null)
            {
                if (rankPlate != null && rankPlate.Showing) { rankPlate.Hide(); RebuildLabel(); }
                return;
            }
            if (overhead == null || nameLabel == null) return;
            if (rankPlate == null) rankPlate = RanRankPlate.Create(overhead, nameLabel, plateTextSize);
            bool shown = holder != null ? rankPlate.ShowTitle(holder) : rankPlate.ShowGuild(guild);
            if (shown) RebuildLabel();
        }

        
        internal void RankPlateChanged() { RebuildLabel(); }

        
        /// <summary>
        /// Counts the same lines as the label. One step is a line height in world units: fontSize ×
        /// 1.15 × characterSize × 0.1, e.g. 64 × 1.15 × 0.18 × 0.1 ≈ 1.325. With the name and two
        /// prefix lines, y = lp.y + 3.975 + 0.185 + the plate's half height.
        /// </summary>
        internal void PlaceRankPlate()
        {
            if (rankPlate == null || !rankPlate.Showing || nameLabel == null) return;
            int lines = 1 + (StallP(stallPrefix).Length > 0 ? 1 : 0) + (TitleP.Length > 0 ? 1 : 0)
                + (ClubP(clubPrefix).Length > 0 ? 1 : 0) + (RankP.Length > 0 ? 1 : 0)
                + (protectPrefix.Length > 0 ? 1 : 0) + (streakPrefix.Length > 0 ? 1 : 0);
            float step = nameLabel.fontSize * 1.15f * nameLabel.characterSize * 0.10f;
            Vector3 lp = nameLabel.transform.localPosition;
            //The plate sits above the text lines; the backdrop only rises to fit it.
            float y = lp.y + step * lines + step * 0.14f + rankPlate.HalfHeight;
            float x = nameBackdrop != null ? nameBackdrop.localPosition.x : 0f;
            rankPlate.transform.localPosition = new Vector3(x, y, lp.z);
            if (nameBackdrop != null)
            {
                Vector3 bp = nameBackdrop.localPosition;
                Vector3 bs = nameBackdrop.localScale;
                float bottom = bp.y - bs.y * 0.5f;
                float needed = y + rankPlate.HalfHeight;
                // The backdrop grows only upward, keeping its bottom edge fixed, and widens to the
                // plate if needed.
                if (needed > bp.y + bs.y * 0.5f)
                {
                    float h = needed - bottom;
                    nameBackdrop.localScale = new Vector3(Mathf.Max(bs.x, rankPlate.Width), h, bs.z);
                    nameBackdrop.localPosition = new Vector3(bp.x, bottom + h * 0.5f, bp.z);
                }
            }
        }

        private int streakShown;

        /// <summary>
        /// Negative values count as 0, and 0 removes the streak line.
        /// </summary>
        public void SetKillStreak(int streak)
        {
            if (streak < 0) streak = 0;
            if (streak == streakShown) return;
            streakShown = streak;
            streakPrefix = streak > 0
                ? "<size=56><color=#FF8A2A>" + Tr.F("ฆ่าติดกัน {0} คน", streak) + "</color></size>\n"
                : string.Empty;
            RebuildLabel();
        }

        
        /// <summary>
        /// A null suffix becomes empty; the suffix is appended straight after the name.
        /// </summary>
        public void SetServerSuffix(string suffix)
        {
            if (suffix == null) suffix = string.Empty;
            if (suffix == serverSuffix) return;
            serverSuffix = suffix;
            RebuildLabel();
        }

        
        /// <summary>
        /// Character number 0 is ignored. A non-positive duration forgets the entry.
        /// </summary>
        public static void RememberSpawnProtect(int chaNum, float seconds)
        {
            if (chaNum == 0) return;
            if (seconds > 0f) protectByCha[chaNum] = Time.realtimeSinceStartup + seconds;
            else protectByCha.Remove(chaNum);
        }

        
        /// <summary>
        /// Expired entries are removed when read. A live one is applied with only its remaining
        /// seconds.
        /// </summary>
        public void ApplyRememberedProtect(int chaNum)
        {
            float until;
            if (!protectByCha.TryGetValue(chaNum, out until)) return;
            float left = until - Time.realtimeSinceStartup;
            if (left > 0f) SetSpawnProtect(left);
            else protectByCha.Remove(chaNum);
        }

        
        /// <summary>
        /// Zero or less clears protection. Resetting protectShown and forcing the update makes the
        /// prefix rebuild even if the seconds match.
        /// </summary>
        public void SetSpawnProtect(float seconds)
        {
            protectUntil = seconds > 0f ? Time.realtimeSinceStartup + seconds : 0f;
            protectShown = -1;
            UpdateProtectPrefix(force: true);
        }

        /// <summary>
        /// Whole seconds are rounded up, so 4.2 left shows 5. Called every frame from LateUpdate
        /// while protectUntil is positive, it rebuilds only when the shown number changes.
        /// </summary>
        private void UpdateProtectPrefix(bool force = false)
        {
            int secs = protectUntil > 0f
                ? Mathf.CeilToInt(protectUntil - Time.realtimeSinceStartup) : 0;
            if (secs < 0) secs = 0;
            if (!force && secs == protectShown) return;
            protectShown = secs;
            protectPrefix = secs > 0
                ? string.Format("<size=60><color=#FFE26A>{0} {1}</color></size>\n",
                    RanLanguage.IsThai ? "อมตะ" : "IMMUNE", secs)
                : string.Empty;
            RebuildLabel();
        }

        public void SetTitle(string title)
        {
            titlePrefix = string.IsNullOrEmpty(title) ? string.Empty
                : "<size=51><color=#9BE6FF>" + title + "</color></size>\n";
            titleTextRaw = title ?? string.Empty;
            RebuildLabel();
        }

        private bool pkRed;
        private int pkBright;

        public void SetPkState(bool red, int bright)
        {
            if (pkRed == red && pkBright == bright) return;
            pkRed = red; pkBright = bright;
            RebuildLabel();
        }

        /// <summary>
        /// Only called for negative brightness. For example, -10 gives yellow, -50 orange (1, 0.7,
        /// 0), and anything below -300 deep red.
        /// </summary>
        private static Color TierColor(int bright)
        {
            if (bright >= -20) return new Color(1f, 1f, 0f);
            if (bright >= -80) return new Color(1f, 0.7f, 0f);
            if (bright >= -160) return new Color(1f, 0.6f, 0f);
            if (bright >= -300) return new Color(1f, 0.4f, 0f);
            return new Color(0.92f, 0f, 0f);
        }

        private bool remoteVitals;

        
        /// <summary>
        /// Marks the plate as remotely fed, so LateUpdate stops copying GameSession HP. Dead means
        /// maxHp &gt; 0 and hp &lt;= 0, and dying forces hidden far text back on. 300/1200 gives
        /// 0.25; an unknown max gives an empty foot bar and a full head bar.
        /// </summary>
        public void SetRemoteVitals(int hp, int maxHp)
        {
            remoteVitals = true;
            bool dead = maxHp > 0 && hp <= 0;
            if (dead != remoteDead)
            {
                remoteDead = dead;
                if (dead && farTextHidden) SetFarTextHidden(false);
            }
            if (footFill == null) return;
            float r = maxHp > 0 ? Mathf.Clamp01(hp / (float)maxHp) : 0f;
            headRatio = maxHp > 0 ? r : 1f;
            if (headFill != null) headFill.localScale = new Vector3(headRatio, 1f, 1f);
            Vector3 cur = footFill.localScale;
            // A zero y or z scale is replaced by 1 so the fill never collapses on those axes.
            footFill.localScale = new Vector3(r, cur.y <= 0f ? 1f : cur.y, cur.z <= 0f ? 1f : cur.z);
        }

        /// <summary>
        /// The single place the visible label is rebuilt. While suspended it only marks itself
        /// dirty, and it records the options version it saw.
        /// </summary>
        private void RebuildLabel()
        {
            if (nameLabel == null) return;
            if (suspendDepth > 0) { rebuildDirty = true; return; }
            rebuildDirty = false;
            seenOptVersion = RanGameOptions.Version;
            // Compares the old flag with the new value while assigning it, so anonChange is true
            // only when HideNames flipped since the last rebuild.
            bool anonChange = anonShown != (anonShown = RanLastSurvivorClient.HideNames);
            // Anonymous mode shows only the protection and streak lines, with the trailing newline
            // trimmed, in the base colour and with every mark hidden.
            if (anonShown)
            {
                SetLabelText((protectPrefix + streakPrefix).TrimEnd('\n'));
                nameLabel.color = baseColor;
                if (nameBackdrop != null) nameBackdrop.gameObject.SetActive(false);
                if (schoolMarkQuad != null) schoolMarkQuad.gameObject.SetActive(false);
                if (clubMarkQuad != null) clubMarkQuad.gameObject.SetActive(false);
                if (partyMarkQuad != null) partyMarkQuad.gameObject.SetActive(false);
                partyMarkShown = false;
                return;
            }
            // Leaving anonymous mode restores the stall-based visibility of the name and backdrop.
            if (anonChange) ApplyStallNameHiding();
            //Some maps hide everyone's rank and title, as does the title option
            //being off.
            bool titlesNow = RanPvpClient.HideTitles
                || !RanGameOptions.TitlesFor(isLocalPlate);
            if (titlesNow != titlesHidden)
            {
                titlesHidden = titlesNow;
                if (rankPlate != null)
                {
                    if (titlesNow) rankPlate.Hide();
                    else if (plateHolder != null) rankPlate.ShowTitle(plateHolder);
                    else if (plateGuild != null) rankPlate.ShowGuild(plateGuild);
                }
            }
            // On event maps the name goes through PlainName before the server suffix is appended.
            plainShown = RanPvpClient.OnEventMap;
            string noTag = (plainShown ? RanPvpClient.PlainName(baseName) : baseName) + serverSuffix;
            // Colour priority: party mate, then spawn protection (base colour), then PK red, then
            // the negative-brightness tier, else the base colour.
            nameLabel.color = partyMate ? RanChatColor.PartyMemberName
                : protectPrefix.Length > 0 ? baseColor
                : pkRed ? new Color(1f, 0f, 0f)
                : pkBright < 0 ? TierColor(pkBright) : baseColor;
            // Prefix order top to bottom is protection, streak, rank, club, title, stall, then the
            // name. Each prefix ends in a newline and the text is anchored lower-centre, so the
            // name line stays put.
            SetLabelText(protectPrefix + streakPrefix + RankP + ClubP(clubPrefix) + TitleP + StallP(stallPrefix) + noTag);
            if (nameBackdrop != null)
            {
                int extraLines = (StallP(stallPrefix).Length > 0 ? 1 : 0)
                    + (TitleP.Length > 0 ? 1 : 0) + (ClubP(clubPrefix).Length > 0 ? 1 : 0)
                    + (RankP.Length > 0 ? 1 : 0) + (protectPrefix.Length > 0 ? 1 : 0)
                    + (streakPrefix.Length > 0 ? 1 : 0);
                // Each multiplier is a rich-text size over the label's fontSize of 64: 50/64 =
                // 0.78125 (club), 51/64 = 0.796875 (title), 56/64 = 0.875 (rank). Protection and
                // streak lines are not measured.
                float clubLineW = RanGameOptions.GuildFor(isLocalPlate)
                    ? MeasureCached(clubTextRaw, 0.78125f, ref measClubText, ref measClubW) : 0f;
                float nameLineW = MeasureCached(noTag, 1f, ref measNameText, ref measNameW);
                float lineH = nameLabel.fontSize * 1.15f * nameLabel.characterSize * 0.10f;
                float partyMarkW = UpdatePartyMark(nameLineW, lineH);
                float chosenLineW = Mathf.Max(nameLineW + partyMarkW, Mathf.Max(Mathf.Max(clubLineW,
                    titlesHidden ? 0f : MeasureCached(titleTextRaw, 0.796875f, ref measTitleText, ref measTitleW)),
                    titlesHidden ? 0f : MeasureCached(rankTextRaw, 0.875f, ref measRankText, ref measRankW)));
                UpdateClubMark(clubLineW, lineH, extraLines);
                // The width is at least the base width plus twice the party mark, keeping the name
                // centred with the mark on one side, or the widest line plus 0.8 line heights of
                // padding.
                float wantedW = Mathf.Max(backdropScale0.x + partyMarkW * 2f, chosenLineW + lineH * 0.8f);
                // Each extra line adds 0.85 base heights and raises the centre 0.42 base heights.
                // With 2 lines the height is 2.7 base heights and the centre rises 0.84, so the
                // bottom stays near -0.5 (-0.51).
                if (extraLines > 0)
                {
                    float grow = 1f + 0.85f * extraLines;
                    nameBackdrop.localScale = new Vector3(wantedW, backdropScale0.y * grow, backdropScale0.z);
                    nameBackdrop.localPosition = backdropPos0 + new Vector3(0f, backdropScale0.y * 0.42f * extraLines, 0f);
                }
                else
                {
                    nameBackdrop.localScale = new Vector3(wantedW, backdropScale0.y, backdropScale0.z);
                    nameBackdrop.localPosition = backdropPos0;
                }
            }
            // Runs last because it reads the backdrop size just set and may grow it further.
            PlaceRankPlate();
        }
        private string measNameText;

        private string measClubText;
        private string measTitleText, measRankText;
        private float measNameW, measClubW, measTitleW, measRankW;

        /// <summary>
        /// Caches one text and width per line kind. Empty text returns 0 without touching the
        /// cache.
        /// </summary>
        private float MeasureCached(string text, float mul, ref string lastText, ref float lastW)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            if (text == lastText) return lastW;
            lastW = MeasureLine(text, mul);
            lastText = text;
            return lastW;
        }

        /// <summary>
        /// While far text is hidden, the text is only stored for SetFarTextHidden. Identical text
        /// is skipped so the mesh and outlines are not regenerated.
        /// </summary>
        private void SetLabelText(string text)
        {
            if (farTextHidden) { pendingLabelText = text; return; }
            pendingLabelText = null;
            if (nameLabel.text == text) return;
            nameLabel.text = text;
            RanWorldText.SyncOutline(nameLabel);
        }

        /// <summary>
        /// Sums glyph advances at the label's font size (16 when the size is 0), requesting glyphs
        /// into the font texture first so GetCharacterInfo can find them. No advance falls back to
        /// half the size per character. Converted like a line height: an advance of 640 with mul 1
        /// and character size 0.18 gives 640 × 0.18 × 0.1 = 11.52.
        /// </summary>
        private float MeasureLine(string text, float mul)
        {
            if (string.IsNullOrEmpty(text) || nameLabel == null || nameLabel.font == null) return 0f;
            var font = nameLabel.font;
            int size = nameLabel.fontSize > 0 ? nameLabel.fontSize : EmblemW;
            font.RequestCharactersInTexture(text, size, nameLabel.fontStyle);
            float adv = 0f;
            foreach (char ch in text)
            {
                CharacterInfo ci;
                if (font.GetCharacterInfo(ch, out ci, size, nameLabel.fontStyle)) adv += ci.advance;
            }
            if (adv <= 0.01f) adv = text.Length * size * 0.5f;
            return adv * mul * nameLabel.characterSize * 0.10f;
        }

        private bool remoteDead;

        private Transform nameBackdrop;
        private Vector3 backdropScale0, backdropPos0;

        private GameObject stallSign, stallPlate, stallFrame;
        private TextMesh stallLabel, stallHeadLabel;

        private float lastCamDistance;
        private string pendingLabelText;
        private bool plainShown, anonShown, titlesHidden;
        private float nextPlainCheck;

        private Camera worldCamera;

        /// <summary>
        /// While set, LateUpdate does nothing, so the plate keeps its last pose and state.
        /// </summary>
        public bool BodyHidden;

        

        /// <summary>
        /// A frame that completes resets the fault count. On an exception, RanFrameFault.Note
        /// decides from the count whether to disable this component.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                LateUpdateFrame();
                frameFaults = 0;
            }
            catch (System.Exception ex)
            {
                if (RanFrameFault.Note("PlayerNameplate.LateUpdate", ex, ref frameFaults, false))
                    enabled = false;
            }
        }

        private int frameFaults;

        private void LateUpdateFrame()
        {
            if (BodyHidden) return;
            if (worldCamera == null) worldCamera = Camera.main;
            if (protectUntil > 0f) UpdateProtectPrefix();
            bool nameChange = RanGameOptions.Version != seenOptVersion;
            // Polled every 0.5 s of unscaled time, so the checks keep running when timeScale
            // changes. Any map, anonymity, options or title change triggers a rebuild.
            if (Time.unscaledTime >= nextPlainCheck)
            {
                nextPlainCheck = Time.unscaledTime + 0.5f;
                if ((RanPvpClient.OnEventMap != plainShown)
                    || (RanLastSurvivorClient.HideNames != anonShown)
                    || nameChange
                    || ((RanPvpClient.HideTitles || !RanGameOptions.TitlesFor(isLocalPlate)) != titlesHidden))
                    RebuildLabel();
                if (nameChange && !isLocalPlate) ApplyStallSignOption();
            }
            // Remote-only checks run at 4 Hz: the head bar, the war backdrop and the distance
            // tiers, which use the distance measured further down in an earlier frame.
            if (!isLocalPlate && Time.unscaledTime >= nextHeadCheck)
            {
                nextHeadCheck = Time.unscaledTime + 0.25f;
                UpdateHeadBar();
                UpdateWarBackdrop();
                UpdateDistanceTiers();
            }
            // The overhead shows only when the name option is on and the tag passes the screen
            // checks.
            bool nameOn = RanGameOptions.NameFor(isLocalPlate) && IsNameVisible();
            if (overhead != null && overhead.gameObject.activeSelf != nameOn)
                overhead.gameObject.SetActive(nameOn);
            if (worldCamera != null)
            {
                // The plate and foot bar share the camera's rotation, so every quad faces the
                // view.
                Quaternion camRot = worldCamera.transform.rotation;
                if (overhead != null) overhead.rotation = camRot;
                if (footPivot != null) footPivot.rotation = camRot;
                if (overhead != null)
                {
                    float dist = Vector3.Distance(worldCamera.transform.position, overhead.position);
                    lastCamDistance = dist;
                    float boost = Mathf.Clamp(dist / NameRefDistance, 1f, NameMaxGrowth);
                    overhead.localScale = overheadScale0 * boost;
                }
            }
            // Local plates follow GameSession HP, updating only when it changes.
            if (!remoteVitals && (GameSession.Hp != lastHp || GameSession.MaxHp != lastMaxHp)) ApplyHp();
        }


        
        private static bool gmHooked;

        private float plateTextSize;
        private Transform gmTag;
        private float gmTagWidth, gmTagGap;

        /// <summary>
        /// First rejects tags whose flat horizontal direction points away from the camera's flat
        /// forward. Then it requires a screen position inside margins: x in [40, width - 30] and y
        /// in [30, height - 40]. On a 1920-wide screen, x must fall between 40 and 1890.
        /// </summary>
        private bool IsNameVisible()
        {
            if (worldCamera == null || overhead == null) return true;
            Vector3 world = overhead.position;
            //Behind the camera: the projection turns backwards at mid zoom.
            Vector3 toTag = world - worldCamera.transform.position;
            toTag.y = 0f;
            Vector3 fwdFlat = worldCamera.transform.forward;
            fwdFlat.y = 0f;
            if (fwdFlat.sqrMagnitude > 0.0001f && toTag.sqrMagnitude > 0.0001f
                && Vector3.Dot(fwdFlat.normalized, toTag.normalized) < 0f)
                return false;
            Vector3 sp = worldCamera.WorldToScreenPoint(world);
            if (sp.z <= 0f) return false;
            return sp.x >= 40f && sp.x <= Screen.width - 30f && sp.y >= 30f && sp.y <= Screen.height - 40f;
        }

        private void ApplyHp()
        {
            lastHp = GameSession.Hp; lastMaxHp = GameSession.MaxHp;
            if (footFill == null) return;
            float r = lastMaxHp > 0 ? Mathf.Clamp01(lastHp / (float)lastMaxHp) : 0f;
            Vector3 cur = footFill.localScale;
            footFill.localScale = new Vector3(r, cur.y <= 0f ? 1f : cur.y, cur.z <= 0f ? 1f : cur.z);
        }

        
        /// <summary>
        /// Clamps the school into range and caches one texture per school, trying a Resources
        /// texture before cutting the atlas. A failed load leaves a null entry, so the next call
        /// tries again.
        /// </summary>
        private static Texture2D BuildEmblem(int school)
        {
            int s = Mathf.Clamp(school, 0, SchoolEmblem.Length - 1);
            if (emblemCache == null || emblemCache.Length != SchoolEmblem.Length)
                emblemCache = new Texture2D[SchoolEmblem.Length];
            if (emblemCache[s] == null)
                emblemCache[s] = Resources.Load<Texture2D>("UI/School/school_" + SchoolFile[s])
                    ?? CutAtlas(SchoolEmblem[s], EmblemW, EmblemH);
            return emblemCache[s];
        }
        private static Texture2D[] emblemCache;

        /// <summary>
        /// Prefers the RGBA atlas, and rejects an atlas that is missing, unreadable or smaller than
        /// AtlasSize, with a warning each time.
        /// </summary>
        private static Texture2D CutAtlas(Vector2Int uv, int w, int h)
        {
            var atlas = Resources.Load<Texture2D>("UI/Interface_Main_rgba")
                ?? Resources.Load<Texture2D>("UI/Interface_Main");
            if (atlas == null)
            {
                Debug.LogWarning("[Nameplate] UI/Interface_Main is missing; no school emblem.");
                return null;
            }
            if (!atlas.isReadable)
            {
                Debug.LogWarning("[Nameplate] atlas '" + atlas.name +
                    "' is not readable; no school emblem. Tick Read/Write on it, or provide UI/Interface_Main_rgba.");
                return null;
            }
            if (atlas.width < AtlasSize || atlas.height < AtlasSize)
            {
                Debug.LogWarning("[Nameplate] UI/Interface_Main is " + atlas.width + "x" + atlas.height +
                    ", expected at least " + AtlasSize + "; no school emblem.");
                return null;
            }
            // Atlas origins count rows from the top, but GetPixels32 starts at the bottom row.
            // With height 512, uv.y 474 and h 11, srcY = 27.
            int srcY = atlas.height - uv.y - h;
            var src = atlas.GetPixels32();
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pix = new Color32[w * h];
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    pix[row * w + col] = src[(srcY + row) * atlas.width + uv.x + col];

            // If every pixel is near-opaque (alpha 250 or more), the cut carries no usable alpha.
            // Pixels whose brightest channel is 12 or less become transparent and the rest opaque.
            bool keysOnAlpha = true;
            foreach (var p in pix)
                if (p.a < 250) { keysOnAlpha = false; break; }
            if (keysOnAlpha)
            {
                for (int i = 0; i < pix.Length; i++)
                {
                    var p = pix[i];
                    int luma = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                    p.a = luma <= 12 ? (byte)0 : (byte)255;
                    pix[i] = p;
                }
            }
            tex.SetPixels32(pix);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Returns the width the mark adds beside the name (mark plus gap), or 0 when not master or
        /// the texture is unavailable. The texture cut is tried only once for all plates.
        /// </summary>
        private float UpdatePartyMark(float nameLineW, float lineH)
        {
            if (!partyMaster)
            {
                if (partyMarkQuad != null) partyMarkQuad.gameObject.SetActive(false);
                partyMarkShown = false;
                return 0f;
            }
            if (partyMasterTex == null && !partyMasterTexTried)
            {
                partyMasterTexTried = true;
                partyMasterTex = CutAtlas(PartyMasterUv, PartyMarkW, PartyMarkH);
            }
            if (partyMasterTex == null || nameLabel == null)
            {
                if (partyMarkQuad != null) partyMarkQuad.gameObject.SetActive(false);
                partyMarkShown = false;
                return 0f;
            }
            if (partyMarkQuad == null)
            {
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                q.name = "PartyMark";
                Destroy(q.GetComponent<Collider>());
                q.transform.SetParent(nameLabel.transform.parent, false);
                Unlit(q, Color.white, partyMasterTex, 10);
                partyMarkQuad = q.transform;
            }
            partyMarkShown = true;
            // partyMarkShown records the wanted state, while the actual activation also respects
            // far-text hiding.
            partyMarkQuad.gameObject.SetActive(!farTextHidden);
            float h = lineH * 0.7f, w = h;
            float gap = w * 0.35f;
            Vector3 lp = nameLabel.transform.localPosition;
            // With a name width of 2 and lineH 1.3, the mark is 0.91 square with a 0.3185 gap, and
            // its centre is at lp.x + 1 + 0.3185 + 0.455.
            float x = lp.x + nameLineW * 0.5f + gap + w * 0.5f;
            float y = lp.y + lineH * 0.5f - lineH * 0.06f;
            partyMarkQuad.localPosition = new Vector3(x, y, lp.z - backdropScale0.y * 0.2f);
            partyMarkQuad.localScale = new Vector3(w, h, 1f);
            return w + gap;
        }

        /// <summary>
        /// When RanClubClient has no mark yet, a quad that already shows a texture keeps it.
        /// Otherwise the quad is hidden or, if it was never made, not created.
        /// </summary>
        private void UpdateClubMark(float clubLineW, float lineH, int extraLines)
        {
            bool wanted = clubMarkClubId != 0 && clubPrefix.Length > 0;
            Texture2D mark = wanted ? RanClubClient.MarkOf(clubMarkClubId) : null;
            if (mark == null)
            {
                if (clubMarkQuad != null && (!wanted || clubMarkRend == null || clubMarkRend.sharedMaterial == null
                    || clubMarkRend.sharedMaterial.mainTexture == null))
                    clubMarkQuad.gameObject.SetActive(false);
                if (clubMarkQuad == null || !wanted || !clubMarkQuad.gameObject.activeSelf) return;
                //Keep showing the mark already on the quad.
                mark = clubMarkRend.sharedMaterial.mainTexture as Texture2D;
                if (mark == null) return;
            }
            if (clubMarkQuad == null)
            {
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                q.name = "ClubMark";
                Destroy(q.GetComponent<Collider>());
                q.transform.SetParent(nameLabel.transform.parent, false);
                Unlit(q, Color.white, mark, 10);
                clubMarkQuad = q.transform;
                clubMarkRend = q.GetComponent<MeshRenderer>();
            }
            // Visible only while no stall sign replaces the name and the guild option is on. The
            // material changes only when the texture differs.
            clubMarkQuad.gameObject.SetActive(!StallSignOn && RanGameOptions.GuildFor(isLocalPlate));
            if (clubMarkRend.sharedMaterial == null || clubMarkRend.sharedMaterial.mainTexture != mark)
                clubMarkRend.sharedMaterial = RanPlateMaterial.Get(Color.white, mark, 10, false);
            // Height is the club line height (0.78125 of a line) × 0.95, and width follows the
            // 16:11 emblem shape.
            float h = lineH * 0.78125f * 0.95f;
            float w = h * (EmblemW / (float)EmblemH);
            clubMarkQuad.localScale = new Vector3(w, h, 1f);
            Vector3 lp = nameLabel.transform.localPosition;
            // Vertically the mark goes extraLines + 0.5 lines above the name's base, less 0.12
            // lines. Horizontally it sits left of the centred club line by 0.65 of its own width.
            float y = lp.y + lineH * (extraLines + 0.5f) - lineH * 0.12f;
            float x = lp.x - clubLineW * 0.5f - w * 0.65f;
            clubMarkQuad.localPosition = new Vector3(x, y, lp.z - backdropScale0.y * 0.2f);
        }

        /// <summary>
        /// The head bar shows only for PK-red, non-party, unprotected players inside a war field,
        /// and is built on first need.
        /// </summary>
        private void UpdateHeadBar()
        {
            bool show = pkRed && !partyMate && protectPrefix.Length == 0 && overhead != null && RanPvpClient.InWarField;
            if (show && headBar == null) BuildHeadBar();
            if (headBar != null && headBar.gameObject.activeSelf != show)
                headBar.gameObject.SetActive(show);
        }

        private bool warBackdropOn;

        private void UpdateWarBackdrop()
        {
            if (nameBackdrop == null) return;
            bool warOn = !isLocalPlate && RanPvpClient.WarActive;
            bool onWarMap = false;
            if (onWarMap != warBackdropOn)
            {
                warBackdropOn = onWarMap;
                var mr = nameBackdrop.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    if (onWarMap)
                        mr.sharedMaterial = RanPlateMaterial.Get(new Color(0f, 0f, 0f, 0.7f), null, -20, false);
                    mr.enabled = onWarMap;
                }
            }
            // During a war, an attackable remote player's backdrop gets a BoxCollider and
            // PlayerClickTarget once; later checks only toggle the collider. The 1 × 1 local size
            // follows the backdrop's scale.
            var rp = GetComponent<RemotePlayer>();
            bool clickable = warOn
                && rp != null && rp.ChaNum != 0 && RanPvpClient.CanAttack(rp);
            var col = nameBackdrop.GetComponent<BoxCollider>();
            if (clickable && col == null)
            {
                nameBackdrop.gameObject.layer = 9;
                col = nameBackdrop.gameObject.AddComponent<BoxCollider>();
                col.size = new Vector3(1f, 1f, 0.02f);
                var click = nameBackdrop.gameObject.AddComponent<PlayerClickTarget>();
                click.ChaNum = rp.ChaNum;
                click.IsPlate = true;
            }
            if (col != null && col.enabled != clickable) col.enabled = clickable;
        }

        /// <summary>
        /// The character height is recovered from the text size: 0.18 / 0.009 = 20, giving a 6 ×
        /// 0.24 bar. The fill is anchored left like the foot bar, and starts from the last known
        /// headRatio.
        /// </summary>
        private void BuildHeadBar()
        {
            float baseH = plateTextSize > 0f ? plateTextSize / NameCharacterSize : ReferenceHeight;
            float barW = baseH * 0.30f, barH = baseH * 0.012f;
            headBar = new GameObject("HeadBar").transform;
            headBar.SetParent(overhead, false);
            headBar.localPosition = new Vector3(0f, -barH * 2f, 0f);

            var bg = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bg.name = "HeadBarBg";
            Destroy(bg.GetComponent<Collider>());
            bg.transform.SetParent(headBar, false);
            bg.transform.localScale = new Vector3(barW * 1.04f, barH * 1.6f, 1f);
            Unlit(bg, new Color(0.05f, 0.05f, 0.05f, 0.9f), null, -20);

            var wrap = new GameObject("FillAnchor").transform;
            wrap.SetParent(headBar, false);
            wrap.localPosition = new Vector3(-barW * 0.5f, 0f, -barH * 0.2f);
            var fill = GameObject.CreatePrimitive(PrimitiveType.Quad);
            fill.name = "HeadBarFill";
            Destroy(fill.GetComponent<Collider>());
            fill.transform.SetParent(wrap, false);
            fill.transform.localScale = new Vector3(barW, barH, 1f);
            fill.transform.localPosition = new Vector3(barW * 0.5f, 0f, 0f);
            Unlit(fill, new Color(0.85f, 0.2f, 0.2f, 1f), null, 10);

            headFill = wrap;
            headFill.localScale = new Vector3(headRatio, 1f, 1f);
        }

        

        
        /// <summary>
        /// Applies a shared material from RanPlateMaterial for the colour, texture and queue
        /// offset, and turns off shadows. Backings pass -20 or -22; fills and marks pass 10.
        /// </summary>
        private static void Unlit(GameObject quad, Color color, Texture texture, int queueOffset = 0)
        {
            var mr = quad.GetComponent<MeshRenderer>();
            mr.sharedMaterial = RanPlateMaterial.Get(color, texture, queueOffset, false);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
    }
}
