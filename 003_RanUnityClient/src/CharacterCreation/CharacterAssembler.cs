/*
 * Builds a dressed character GameObject out of a bone-only skeleton prefab and separate piece
 * assets, one slot at a time. Assemble instantiates the skeleton, removes its meshes and indexes
 * its bones by name. It then asks path helpers such as WornPath, HeadgearPiecePath, BeltPiecePath
 * and WeaponPath which piece each slot should wear, attaches each piece as skinned or rigid, and
 * finishes with ApplyHairColor. PreloadPieces runs the same helpers in the same order with the
 * static probing flag set, so PieceExists asks the bundles whether a piece exists instead of
 * loading it. The probe fields and the warned-item sets are static and shared by every call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RanUnityClient.World;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Instantiates the skeleton prefab and dresses it with one renderer set per piece.
    /// </summary>
    public static class CharacterAssembler
    {
        /// <summary>
        /// Skeletons come from Resources, not from RanMapBundles, so a missing skeleton makes
        /// Assemble return null before any bundle is touched.
        /// </summary>
        private const string SkeletonRoot = "CharacterModels/Golden";  // skeleton-male.prefab / skeleton-female.prefab
        /// <summary>
        /// Every piece path is this prefix plus "/" plus an asset name. ResolveWeaponAsset depends
        /// on that exact shape when it strips PieceRoot.Length + 1 characters to get the bare name
        /// back.
        /// </summary>
        private const string PieceRoot = "CharacterModels/Golden/Pieces";
        /// <summary>
        /// Log every piece resolution. On by default in debug builds only.
        /// </summary>
        public static bool LogDress = UnityEngine.Debug.isDebugBuild;

        // True from PreloadPieces for the duration of its dry run: PieceExists then asks
        // RanMapBundles.PreloadAsset instead of loading the asset.
        private static bool probing;
        // A bundle whose answer is not known yet. Unknown, not absent.
        private static bool probeUnknown;
        /// <summary>
        /// The list PreloadPieces returns, filled by PieceExists during a probe. It is null outside
        /// PreloadPieces, so a real Assemble records nothing.
        /// </summary>
        private static List<string> probeOut;

        // Class-default weapon asset, keyed by class index.
        private static readonly Dictionary<int, string> ClassWeaponAsset = new() {
            { 0, "Weapon_NLN0022_m" },
            { 1, "Weapon_SDN0020_m" },
            { 2, "Weapon_BDN0023_w" },
            { 3, "Weapon_SRN0023_m" },
            { 6, "Weapon_NLN0022_w" },
            { 7, "Weapon_SDN0020_w" },
            { 8, "Weapon_BDN0023_m" },
            { 9, "Weapon_SRN0023_m" },
        };
        // Extra rotation per rigid piece, applied after its anchor-local rotation.
        private static readonly Dictionary<string, Vector3> RigidPieceRotationOverrides = new(System.StringComparer.OrdinalIgnoreCase);
        // A wearing file naming a piece the library does not have. Logged once per item.
        private static readonly HashSet<int> headgearPieceWarned = new();
        /// <summary>
        /// Uses the same key as headgearPieceWarned, packed from mid and sid (see
        /// HeadgearPiecePath). These sets are shared with dry runs, so a warning logged during
        /// PreloadPieces also counts as the one warning for that item.
        /// </summary>
        private static readonly HashSet<int> beltPieceWarned = new();
        private static readonly HashSet<int> vehiclePieceWarned = new();

        /// <summary>"None" equipped in a slot.</summary>
        public const int NoWeapon = -1;

        /// <summary>No fashion look on the weapon. Distinct from NoWeapon.</summary>
        public const int NoWeaponLook = int.MinValue;

        // 0xFFFF, the empty item id.
        public const int EmptyId = 65535;
        /// <summary>
        /// Both IDs are set with the same tint in ApplyHairColor, so the color reaches a material
        /// whichever of the two property names its shader reads.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        public const string HairDyeFixMarker = "HairDyeFix1021";

        // Base piece id per slot, resolved through RanUniformIndex.
        private const int BaseUpper = -1;
        /// <summary>
        /// The sentinels are negative. WornPath passes one to RanUniformIndex.Resolve only when the
        /// slot's mid is 0 or below, so they never share a lookup with a real positive item mid.
        /// </summary>
        private const int BaseLower = -2;
        private const int BaseFoot = -3;
        private const int BaseHand = -4;

        // Weapon asset per item mid: (male, female).
        private static readonly Dictionary<int, (string Male, string Female)> WeaponAssetByMid = new()
        {
            [28] = ("Weapon_SDN0020_m", "Weapon_SDN0020_w"),
            [29] = ("Weapon_BDN0023_m", "Weapon_BDN0023_w"),
            [75] = ("Weapon_SRN0023_m", "Weapon_SRN0023_m"),
            [82] = ("Weapon_NLN0022_m", "Weapon_NLN0022_w"),
        };

        /// <summary>
        /// Dress logs are muted during a PreloadPieces dry run, so a probe followed by the real
        /// Assemble logs each resolution once. Warnings and errors are not gated by this.
        /// </summary>
        private static bool Talk => LogDress && !probing;

        /// <summary>
        /// The single existence check behind every path helper. Its behaviour depends on the static
        /// probing flag, which is how one set of helpers serves both Assemble and PreloadPieces.
        /// </summary>
        private static bool PieceExists(string path)
        {
            // Outside a probe, existence is tested by loading the asset as a ScriptableObject, so
            // the check itself loads the piece.
            if (!probing) return RanMapBundles.Load<ScriptableObject>(path) != null;

            int state = RanMapBundles.PreloadAsset(path, typeof(ScriptableObject));
            // A negative state means the bundle cannot answer yet. The piece counts as absent for
            // the branch being taken, but probeUnknown makes PreloadPieces discard its whole
            // result.
            if (state < 0)
            {
                probeUnknown = true;
                return false;
            }
            // Positive means present. The path is recorded once even when two slots ask for it,
            // for example an aura that resolves to the same piece as another slot. Zero means
            // absent and adds nothing.
            if (state > 0 && probeOut != null && !probeOut.Contains(path)) probeOut.Add(path);
            return state > 0;
        }

        /// <summary>
        /// Dry run of Assemble: the piece paths this dress would load, asked of the bundles
        /// without loading them. Null when preloading is unavailable or an answer is unknown.
        /// </summary>
        public static List<string> PreloadPieces(int sex, int classIndex, int faceIndex, int hairIndex, int weaponMid, int upperMid, int lowerMid, int footMid, int upperSid, int lowerSid, int footSid, int weaponSid, int vehicleMid, int vehicleSid, bool riding, int headMid, int headSid, int handMid, int handSid, int lhandMid, int lhandSid, int beltMid, int beltSid, int weaponLookMid, int weaponLookSid, int auraMid, int auraSid)
        {
            // Refuses a nested call made while a probe is running, and refuses when the bundle
            // layer cannot preload. Both cases return null, the same as an unknown answer.
            if (probing || !RanMapBundles.CanPreload) return null;

            var found = new List<string>(16);
            // The probe state is set before the try block so that the finally block always clears
            // probing and probeOut, even when a helper throws.
            probing = true;
            probeUnknown = false;
            probeOut = found;
            try
            {
                // Uses the same clamp and sex tag as Assemble. The probed paths must be the exact
                // strings Assemble will later load.
                sex = Mathf.Clamp(sex, 0, 1);
                string sexTag = sex == 0 ? "m" : "w";
                PieceExists(WornPath("UPPER", upperMid, upperSid, classIndex, sex, BaseUpper, "Body_" + sexTag));
                PieceExists(WornPath("LOWER", lowerMid, lowerSid, classIndex, sex, BaseLower, "Leg_" + sexTag));
                PieceExists(WornPath("HAND", handMid, handSid, classIndex, sex, BaseHand, "Hand_" + sexTag));
                PieceExists(WornPath("FOOT", footMid, footSid, classIndex, sex, BaseFoot, "Foot_" + sexTag));
                PieceExists($"{PieceRoot}/Face_{sexTag}_{faceIndex:D2}");

                // Repeats Assemble's hair decision. Base draws the ordinary hair. New draws the
                // hat's own hair piece, and the ordinary hair only when that piece is missing or
                // unnamed. Any other HatHair value draws no hair.
                string headgearFile = HeadgearWearingFile(headMid, headSid, classIndex);
                var hatHair = RanUniformIndex.HatHairOf(headgearFile, headMid > 0 ? WornItem(headMid, headSid)?.Name : null);
                bool drawHair = hatHair == RanUniformIndex.HatHair.Base;
                if (hatHair == RanUniformIndex.HatHair.New)
                {
                    string addHair = RanUniformIndex.ResolveWearingFile(RanUniformIndex.AddHairCpsOf(headgearFile));
                    // PieceExists on the add-hair piece also records it, so a hat that supplies
                    // its own hair puts that piece, not the ordinary hair, into the list.
                    if (addHair == null || !PieceExists(PieceRoot + "/" + addHair)) drawHair = true;
                }
                if (drawHair) PieceExists($"{PieceRoot}/Hair_{sexTag}_{hairIndex:D2}");

                string headgearPath = HeadgearPiecePath(headMid, headSid, classIndex);
                if (headgearPath != null) PieceExists(headgearPath);

                string beltPath = BeltPiecePath(beltMid, beltSid, classIndex);
                if (beltPath != null) PieceExists(beltPath);

                // An aura is skipped when it is empty (0 or below, or EmptyId) or is the same mid
                // and sid as the belt. For example, belt 120/3 with aura 120/3 probes one piece,
                // while aura 120/4 probes a second.
                if (auraMid > 0 && auraMid != EmptyId && (auraMid != beltMid || auraSid != beltSid))
                {
                    string auraPath = BeltPiecePath(auraMid, auraSid, classIndex);
                    if (auraPath != null) PieceExists(auraPath);
                }

                // The fashion look replaces the weapon's model only if a look is set, a real
                // weapon is equipped, and the look names a wearing file for this class. The same
                // test appears in Assemble.
                bool wearLook = HasWeaponLook(weaponLookMid) && HasItem(weaponMid) && LookDrawable(weaponLookMid, weaponLookSid, classIndex);
                int drawnMid = wearLook ? weaponLookMid : weaponMid;
                int drawnSid = wearLook ? weaponLookSid : weaponSid;
                string weaponPath = wearLook
                    ? WearingFilePiece(drawnMid, drawnSid, classIndex, out _)
                    : WeaponPath(weaponMid, weaponSid, classIndex, sexTag);
                if (weaponPath != null) PieceExists(weaponPath);

                // The off-hand comes from the drawn item, so a worn look supplies its own _ex
                // model. It is not probed a second time when it resolves to the primary weapon's
                // path.
                string offHandPath = OffHandWeaponPath(drawnMid, drawnSid, classIndex);
                if (offHandPath != null && offHandPath != weaponPath) PieceExists(offHandPath);

                string heldPath = HeldItemPath(lhandMid, lhandSid, classIndex);
                if (heldPath != null) PieceExists(heldPath);

                // A left-hand item can carry a second model through its _ex wearing file, separate
                // from HeldItemPath's primary one.
                string heldSecondPath = lhandMid > 0 ? OffHandWeaponPath(lhandMid, lhandSid, classIndex) : null;
                if (heldSecondPath != null) PieceExists(heldSecondPath);

                if (riding && vehicleMid > 0)
                {
                    string vehiclePath = VehiclePiecePath(vehicleMid, vehicleSid, classIndex);
                    if (vehiclePath != null) PieceExists(vehiclePath);
                }
            }
            finally
            {
                probing = false;
                probeOut = null;
            }
            // If any bundle answer was unknown the whole list is dropped, so callers never receive
            // a partial list that looks complete.
            return probeUnknown ? null : found;
        }

        /// <summary>
        /// Returns a new instance that the caller owns, or null when the skeleton prefab is
        /// missing. By default a mid of 0 means an empty slot and a sid of -1 lets WornItem choose
        /// the item's sid 1 or sid 0. Note that HasItem counts 0 as an item, so a weaponMid of 0
        /// reaches ResolveWeaponAsset's class-default model.
        /// </summary>
        public static GameObject Assemble(int sex, int classIndex, int faceIndex, int hairIndex, int weaponMid = 0, int upperMid = 0, int lowerMid = 0, int footMid = 0, int hairColor = 0, int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1, int vehicleMid = 0, int vehicleSid = -1, bool riding = false, int headMid = 0, int headSid = -1, int handMid = 0, int handSid = -1, int lhandMid = 0, int lhandSid = -1, int beltMid = 0, int beltSid = -1, string[] extraPieces = null, int weaponLookMid = NoWeaponLook, int weaponLookSid = -1, int auraMid = 0, int auraSid = -1)
        {
            // Any other sex value is forced into range, so 5 becomes 1 (female, tag "w") and -3
            // becomes 0 (male, tag "m").
            sex = Mathf.Clamp(sex, 0, 1);
            string skeletonPath = SkeletonRoot + "/" + (sex == 0 ? "skeleton-male" : "skeleton-female");
            var skeletonPrefab = Resources.Load<GameObject>(skeletonPath);
            if (skeletonPrefab == null)
            {
                Debug.LogError("[CharacterAssembler] Missing skeleton prefab: " + skeletonPath + ". Run 'RAN Mobile/Build Character Piece Library' in the editor.");
                return null;
            }

            var character = Object.Instantiate(skeletonPrefab);
            character.name = "CharacterModel_Assembled";

            // The skeleton prefab's own meshes go; only its bones are kept.
            foreach (var skeletonRenderer in character.GetComponentsInChildren<Renderer>(true))
            {
                // The filter is fetched before the renderer is destroyed, because both live on the
                // same GameObject and each is removed separately.
                var skeletonFilter = skeletonRenderer.GetComponent<MeshFilter>();
                // Immediate destruction means the skeleton's own renderers are already gone when
                // later code in the same frame scans the character for renderers, such as
                // ApplyHairColor's search under the Hair piece.
                DestroyNow(skeletonRenderer);
                if (skeletonFilter != null) DestroyNow(skeletonFilter);
            }

            var transforms = character.GetComponentsInChildren<Transform>(true);
            var bonesByName = new Dictionary<string, Transform>(transforms.Length, System.StringComparer.OrdinalIgnoreCase);
            // Names are matched without regard to case. On duplicate names the first transform in
            // depth-first order wins. Pieces are added only after this map is built, so their
            // transforms are never used as bones.
            for (int transformIndex = 0; transformIndex < transforms.Length; transformIndex++)
            {
                if (!bonesByName.ContainsKey(transforms[transformIndex].name))
                    bonesByName.Add(transforms[transformIndex].name, transforms[transformIndex]);
            }

            // Skinned pieces and anchorless rigid pieces go under this container. Rigid pieces
            // with an anchor bone are parented to that bone instead.
            var piecesRoot = new GameObject("Pieces").transform;
            piecesRoot.SetParent(character.transform, false);

            string sexTag = sex == 0 ? "m" : "w";
            // All four body slots are always attached. An empty slot resolves to its base piece,
            // so the body is never missing a part.
            AttachSkinnedPiece(piecesRoot, bonesByName, WornPath("UPPER", upperMid, upperSid, classIndex, sex, BaseUpper, "Body_" + sexTag), "Body");
            AttachSkinnedPiece(piecesRoot, bonesByName, WornPath("LOWER", lowerMid, lowerSid, classIndex, sex, BaseLower, "Leg_" + sexTag), "Leg");
            AttachSkinnedPiece(piecesRoot, bonesByName, WornPath("HAND", handMid, handSid, classIndex, sex, BaseHand, "Hand_" + sexTag), "Hand");
            AttachSkinnedPiece(piecesRoot, bonesByName, WornPath("FOOT", footMid, footSid, classIndex, sex, BaseFoot, "Foot_" + sexTag), "Foot");

            // Extra pieces are bare asset names under PieceRoot, attached skinned after the body.
            // Null or empty entries are skipped.
            if (extraPieces != null)
            {
                foreach (string extra in extraPieces)
                {
                    if (!string.IsNullOrEmpty(extra))
                        AttachSkinnedPiece(piecesRoot, bonesByName, PieceRoot + "/" + extra, "GradeSuit");
                }
            }

            // The face index is padded to two digits, so faceIndex 3 for a male gives
            // ".../Face_m_03".
            AttachSkinnedPiece(piecesRoot, bonesByName, $"{PieceRoot}/Face_{sexTag}_{faceIndex:D2}", "Face");

            string headgearFile = HeadgearWearingFile(headMid, headSid, classIndex);
            var hatHair = RanUniformIndex.HatHairOf(headgearFile, headMid > 0 ? WornItem(headMid, headSid)?.Name : null);
            string hatHairPath = null;
            // A New hat brings its own hair piece, which must be in the library. If it is not, the
            // warning below downgrades hatHair to Base so the character keeps its ordinary hair
            // rather than going bald.
            if (hatHair == RanUniformIndex.HatHair.New)
            {
                string addHairCps = RanUniformIndex.AddHairCpsOf(headgearFile);
                string addHair = RanUniformIndex.ResolveWearingFile(addHairCps);
                if (addHair != null && PieceExists(PieceRoot + "/" + addHair))
                {
                    hatHairPath = PieceRoot + "/" + addHair;
                }
                else
                {
                    Debug.LogWarning($"[dress] HEADGEAR {headMid}/{headSid} is HAT_HAIR_NEW and wants "
                        + "hair piece '" + (addHairCps ?? "none") + "', which is not in the piece library; wearing the ordinary hair instead of none.");
                    hatHair = RanUniformIndex.HatHair.Base;
                }
            }

            // Base draws the ordinary hair. Every other value, including a New hat whose own hair
            // was found, leaves it off.
            if (hatHair == RanUniformIndex.HatHair.Base)
            {
                AttachSkinnedPiece(piecesRoot, bonesByName, $"{PieceRoot}/Hair_{sexTag}_{hairIndex:D2}", "Hair");
            }
            else if (Talk)
            {
                Debug.Log($"[dress] HEADGEAR {headMid}/{headSid} is {hatHair} - the ordinary hair is not drawn.");
            }
            // The hat's hair goes through AttachPiece, so it may be rigid and may bring a moving
            // half. It keeps the label "Hair", so ApplyHairColor finds it by name.
            if (hatHairPath != null) AttachPiece(piecesRoot, bonesByName, hatHairPath, "Hair");

            string headgearPath = HeadgearPiecePath(headMid, headSid, classIndex);
            if (headgearPath != null)
            {
                // The asset is loaded here only for the log line. AttachPiece loads it again to
                // attach it.
                var headgearAsset = RanMapBundles.Load<GoldenPieceAsset>(headgearPath);
                if (Talk) Debug.Log($"[dress] HEADGEAR {headMid}/{headSid} (class {classIndex}) -> {headgearPath}, anchor '"
                    + (headgearAsset?.AnchorBoneName ?? "?") + $"', rigid {headgearAsset?.IsRigid}");
                AttachPiece(piecesRoot, bonesByName, headgearPath, "Headgear");
            }

            string beltPath = BeltPiecePath(beltMid, beltSid, classIndex);
            if (beltPath != null)
            {
                if (Talk) Debug.Log($"[dress] WAISTBAND {beltMid}/{beltSid} (class {classIndex}) -> {beltPath}");
                AttachPiece(piecesRoot, bonesByName, beltPath, "Belt");
            }

            // The aura goes through BeltPiecePath and uses the Belt label, so a missing aura piece
            // logs a WAISTBAND warning. It is skipped when it duplicates the belt's mid and sid.
            if (auraMid > 0 && auraMid != EmptyId && (auraMid != beltMid || auraSid != beltSid))
            {
                string auraPath = BeltPiecePath(auraMid, auraSid, classIndex);
                if (auraPath != null)
                {
                    if (Talk) Debug.Log($"[dress] AURA {auraMid}/{auraSid} (class {classIndex}) -> {auraPath}");
                    AttachPiece(piecesRoot, bonesByName, auraPath, "Belt");
                }
            }

            // With a fashion look only the model changes. weaponMid stays the real item in the
            // logs and the stance.
            bool wearLook = HasWeaponLook(weaponLookMid) && HasItem(weaponMid) && LookDrawable(weaponLookMid, weaponLookSid, classIndex);
            if (wearLook && Talk) Debug.Log($"[dress] weapon {weaponMid}/{weaponSid} drawn as fashion {weaponLookMid}/{weaponLookSid} "
                + "(stance stays the real weapon's).");
            int drawnMid = wearLook ? weaponLookMid : weaponMid;
            int drawnSid = wearLook ? weaponLookSid : weaponSid;

            // A look uses only its primary wearing file, with no class-model fallback. A look that
            // names only an _ex file passes LookDrawable, yet weaponPath is null here, so just the
            // off-hand model below is drawn.
            string weaponPath = wearLook
                ? WearingFilePiece(drawnMid, drawnSid, classIndex, out _)
                : WeaponPath(weaponMid, weaponSid, classIndex, sexTag);
            if (weaponPath != null)
            {
                var weaponAsset = RanMapBundles.Load<GoldenPieceAsset>(weaponPath);
                if (Talk) Debug.Log($"[dress] weapon {weaponMid} (class {classIndex}, {sexTag}) -> {weaponPath}, anchor '"
                    + (weaponAsset?.AnchorBoneName ?? "?") + $"', rigid {weaponAsset?.IsRigid}");
                AttachPiece(piecesRoot, bonesByName, weaponPath, "Weapon");
            }
            else if (Talk)
            {
                Debug.Log($"[dress] weapon {weaponMid} (class {classIndex}) -> nothing in hand.");
            }

            string offHandPath = OffHandWeaponPath(drawnMid, drawnSid, classIndex);
            // A two-handed item whose _ex file resolves to the same piece as its primary would
            // otherwise be attached twice.
            if (offHandPath != null && offHandPath == weaponPath) offHandPath = null;
            if (offHandPath != null)
            {
                var offHandAsset = RanMapBundles.Load<GoldenPieceAsset>(offHandPath);
                if (Talk) Debug.Log($"[dress] weapon {weaponMid} off-hand (class {classIndex}, {sexTag}) -> {offHandPath}, anchor '"
                    + (offHandAsset?.AnchorBoneName ?? "?") + $"', rigid {offHandAsset?.IsRigid}");
                AttachPiece(piecesRoot, bonesByName, offHandPath, "Weapon");
            }

            // Held items share the Weapon label, so a rigid one that names a stow bone also gets a
            // RanWeaponCarry.
            string heldPath = HeldItemPath(lhandMid, lhandSid, classIndex);
            if (heldPath != null)
            {
                if (Talk) Debug.Log($"[dress] left hand {lhandMid}/{lhandSid} (class {classIndex}) -> {heldPath}");
                AttachPiece(piecesRoot, bonesByName, heldPath, "Weapon");
            }

            // The left-hand item's _ex model is attached in addition to its primary. There is no
            // duplicate-path check here, unlike the off-hand above.
            string heldSecondPath = lhandMid > 0 ? OffHandWeaponPath(lhandMid, lhandSid, classIndex) : null;
            if (heldSecondPath != null)
            {
                if (Talk) Debug.Log($"[dress] left hand {lhandMid}/{lhandSid} second model (class {classIndex}) -> {heldSecondPath}");
                AttachPiece(piecesRoot, bonesByName, heldSecondPath, "Weapon");
            }

            // The vehicle is only dressed while riding. RanRiderSeat receives the piece's bare
            // file name, so ".../Pieces/X" is passed as "X".
            if (riding && vehicleMid > 0)
            {
                string vehiclePath = VehiclePiecePath(vehicleMid, vehicleSid, classIndex);
                if (vehiclePath != null)
                {
                    var vehicleAsset = RanMapBundles.Load<GoldenPieceAsset>(vehiclePath);
                    if (Talk) Debug.Log($"[dress] VEHICLE {vehicleMid}/{vehicleSid} (class {classIndex}) -> {vehiclePath}, anchor '"
                        + (vehicleAsset?.AnchorBoneName ?? "?") + $"', rigid {vehicleAsset?.IsRigid}");
                    AttachPiece(piecesRoot, bonesByName, vehiclePath, "Vehicle");
                    RanRiderSeat.Attach(character, Path.GetFileName(vehiclePath), sex);
                }
            }

            // Hair color runs last because it looks for the finished piece named "Hair", which may
            // be the ordinary hair or the hat's hair.
            ApplyHairColor(character, hairColor);
            return character;
        }

        /// <summary>
        /// The raw wearing file is used only to ask RanUniformIndex how the hat treats hair. An
        /// empty head slot or an item with no file gives null.
        /// </summary>
        private static string HeadgearWearingFile(int headMid, int headSid, int classIndex)
        {
            if (headMid <= 0) return null;
            string wearingFile = WornItem(headMid, headSid)?.WearingFile(classIndex);
            return !string.IsNullOrEmpty(wearingFile) ? wearingFile : null;
        }

        private static string HeadgearPiecePath(int headMid, int headSid, int classIndex)
        {
            if (headMid <= 0) return null;
            string wearingFile = WornItem(headMid, headSid)?.WearingFile(classIndex);
            if (!string.IsNullOrEmpty(wearingFile))
            {
                // The index maps a wearing file to its built piece. When it has no entry, the file
                // name without extension is tried, so "hat01.cps" becomes ".../Pieces/hat01".
                string file = RanUniformIndex.ResolveWearingFile(wearingFile) ?? Path.GetFileNameWithoutExtension(wearingFile);
                if (PieceExists(PieceRoot + "/" + file)) return PieceRoot + "/" + file;
            }
            // The warn key packs mid into the high 16 bits and sid into the low 16. For example,
            // 12/3 gives 786435, and a sid of -1 is masked to 65535. Each item warns once per
            // session.
            if (headgearPieceWarned.Add((headMid << 16) | (headSid & EmptyId)))
            {
                Debug.LogWarning($"[dress] HEADGEAR {headMid}/{headSid} -> no piece in the library "
                    + "(wearing file '" + (wearingFile ?? "none") + "'); the character stays bare-headed. \"HEADGEAR\" is in RanAssetPipeline clothingSlots - re-run the pipeline and RAN Mobile > Build Character Piece Library.");
            }
            return null;
        }

        /// <summary>
        /// Shared by the belt and the aura slot. It returns the built piece for the class's wearing
        /// file, or null after a one-time warning.
        /// </summary>
        private static string BeltPiecePath(int beltMid, int beltSid, int classIndex)
        {
            if (beltMid <= 0) return null;
            string wearingFile = WornItem(beltMid, beltSid)?.WearingFile(classIndex);
            if (!string.IsNullOrEmpty(wearingFile))
            {
                string file = RanUniformIndex.ResolveWearingFile(wearingFile) ?? Path.GetFileNameWithoutExtension(wearingFile);
                if (PieceExists(PieceRoot + "/" + file)) return PieceRoot + "/" + file;
            }
            if (beltPieceWarned.Add((beltMid << 16) | (beltSid & EmptyId)))
            {
                Debug.LogWarning($"[dress] WAISTBAND {beltMid}/{beltSid} -> no piece in the library "
                    + "(wearing file '" + (wearingFile ?? "none") + "'); no wings are drawn. \"WAISTBAND\" is in RanAssetPipeline clothingSlots - re-run the pipeline and RAN Mobile > Build Character Piece Library.");
            }
            return null;
        }

        private static string VehiclePiecePath(int vehicleMid, int vehicleSid, int classIndex)
        {
            // Unlike the head and belt helpers this one has no mid check of its own. Both callers
            // only call it when vehicleMid is above 0, and WornItem returns null for negative
            // mids.
            string wearingFile = WornItem(vehicleMid, vehicleSid)?.WearingFile(classIndex);
            if (!string.IsNullOrEmpty(wearingFile))
            {
                string file = RanUniformIndex.ResolveWearingFile(wearingFile) ?? Path.GetFileNameWithoutExtension(wearingFile);
                if (PieceExists(PieceRoot + "/" + file)) return PieceRoot + "/" + file;
            }
            if (vehiclePieceWarned.Add((vehicleMid << 16) | (vehicleSid & EmptyId)))
            {
                Debug.LogWarning($"[dress] VEHICLE {vehicleMid}/{vehicleSid} -> no piece in the library "
                    + "(wearing file '" + (wearingFile ?? "none") + "'); the rider shows no board. Add \"VEHICLE\" to RanAssetPipeline clothingSlots and re-run the piece export.");
            }
            return null;
        }

        /// <summary>
        /// True when a fashion look is set on the weapon: not NoWeaponLook and a real item.
        /// </summary>
        public static bool HasWeaponLook(int lookMid) => lookMid != NoWeaponLook && HasItem(lookMid);

        /// <summary>
        /// A look item is drawable when it names a primary or an off-hand wearing file for the class.
        /// </summary>
        private static bool LookDrawable(int mid, int sid, int classIndex)
        {
            RanItemTable.Item weapon = WornItem(mid, sid);
            return weapon != null
                && (!string.IsNullOrEmpty(weapon.WearingFile(classIndex)) || !string.IsNullOrEmpty(weapon.WearingFileEx(classIndex)));
        }

        // true when the item slot holds a real item.
        public static bool HasItem(int mid) => mid >= 0 && mid != EmptyId && mid != NoWeapon;

        /// <summary>
        /// Hair tinting is resolved per hair model. Any stem that does not start with "Hair_m_"
        /// counts as sex 1, and the style is the stem's last two characters as a number. For
        /// example, "Hair_w_07" gives sex 1 and style 7. A stem without that digit ending gives
        /// style 0. With no tag or stem the color passes through unchanged.
        /// </summary>
        private static int ResolveForPiece(Transform hairPiece, int hairColor)
        {
            var tag = hairPiece != null ? hairPiece.GetComponent<RanPieceTag>() : null;
            if (tag == null || string.IsNullOrEmpty(tag.Stem)) return hairColor;

            int hairSex = !tag.Stem.StartsWith("Hair_m_") ? 1 : 0;
            int hairStyle = tag.Stem.Length >= 2 && int.TryParse(tag.Stem.Substring(tag.Stem.Length - 2), out int parsed) ? parsed : 0;
            return RanHairColor.Resolve(hairColor, hairSex, hairStyle);
        }

        /// <summary>
        /// Public, and it works on any character whose hair piece is named "Hair". A call with an
        /// untinted color removes an earlier tint because it sets a null property block (see the
        /// end).
        /// </summary>
        public static void ApplyHairColor(GameObject character, int hairColor)
        {
            if (character == null) return;

            Transform hair = null;
            int hairCount = 0;
            // Counts every transform named Hair but uses only the first found depth-first. The
            // count appears only in the diagnostic log.
            foreach (var child in character.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "Hair")
                {
                    hairCount++;
                    if (hair == null) hair = child;
                }
            }

            // The dye is set on the character even when no Hair piece exists. In that case
            // ResolveForPiece hands back hairColor unchanged.
            RanHairDye.Set(character, ResolveForPiece(hair, hairColor));
            if (hair == null) return;

            // This diagnostic report is not gated by LogDress or Talk. It is logged on every call
            // that finds a Hair piece.
            var report = new StringBuilder();
            report.Append($"[hair] pieces named Hair: {hairCount}; renderers under '{hair.name}':");
            foreach (var hairRenderer in hair.GetComponentsInChildren<Renderer>(true))
            {
                var mesh = hairRenderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : hairRenderer.GetComponent<MeshFilter>()?.sharedMesh;
                report.Append($" || {hairRenderer.name}: mesh={(mesh != null ? mesh.name : "null")} sub={(mesh != null ? mesh.subMeshCount : 0)}");
                foreach (var material in hairRenderer.sharedMaterials)
                {
                    var texture = material != null && material.HasProperty("_BaseMap") ? material.GetTexture("_BaseMap") : null;
                    report.Append(" | mat=" + (material != null ? material.name : "null")
                        + " shader=" + (material != null ? material.shader.name : "-")
                        + " tex=" + (texture != null ? texture.name : "NONE"));
                }
            }

            var hairTag = hair.GetComponent<RanPieceTag>();
            report.Append(" || tag: stem=" + (hairTag != null ? hairTag.Stem : "no tag") + " cps=" + (hairTag != null ? hairTag.Cps : "-"));
            foreach (var hairRenderer in hair.GetComponentsInChildren<Renderer>(true))
            {
                var mesh = hairRenderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : hairRenderer.GetComponent<MeshFilter>()?.sharedMesh;
                // Mesh.uv can only be read from meshes marked readable, so others are reported as
                // unreadable instead of read.
                if (mesh == null || !mesh.isReadable)
                {
                    report.Append(" || uv: unreadable");
                    continue;
                }
                Vector2[] uv = mesh.uv;
                report.Append($" || uv[{uv.Length}]:");
                // Only up to the first four UVs are listed, and fewer for a shorter array.
                for (int uvIndex = 0; uvIndex < Mathf.Min(4, uv.Length); uvIndex++)
                    report.Append($" ({uv[uvIndex].x:F4},{uv[uvIndex].y:F4})");
            }
            Debug.Log(report.ToString());

            var pieceTag = hair.GetComponent<RanPieceTag>();
            // If the hair's CPS file has effects in the manifest, the effect takes over coloring
            // and the method returns without setting a property block.
            var effectPiece = pieceTag != null ? RanCharEffectManifest.PieceOf(pieceTag.Cps) : null;
            if (effectPiece != null && effectPiece.Effects != null && effectPiece.Effects.Length != 0)
            {
                Color effectColor = RanHairColor.ToColor(ResolveForPiece(hair, hairColor));
                var effects = new List<RanCharEffectManifest.Effect>(effectPiece.Effects);
                RanPieceEffect.Attach(hair.gameObject, effectPiece, effects, 0, effectColor, Color.black, true, false);
                return;
            }

            MaterialPropertyBlock block = null;
            // An untinted color leaves the block null. SetPropertyBlock(null) clears any block set
            // earlier, so the materials show their own colors again.
            if (!RanHairColor.IsUntinted(hairColor))
            {
                Color tint = RanHairColor.ToColor(hairColor);
                block = new MaterialPropertyBlock();
                block.SetColor(BaseColorId, tint);
                block.SetColor(ColorId, tint);
            }
            foreach (var hairRenderer in hair.GetComponentsInChildren<Renderer>(true))
                hairRenderer.SetPropertyBlock(block);
        }

        // The item row for mid/sid, else the item's sid 1, else sid 0.
        private static RanItemTable.Item WornItem(int mid, int sid)
        {
            // A negative mid has no row. A negative sid skips the exact lookup. For example, mid
            // 30 with sid 5 tries 30/5, then 30/1, then 30/0, and returns null if none exists.
            if (mid < 0) return null;
            RanItemTable.Item item = null;
            if (sid >= 0) item = RanItemTable.Get(mid, sid);
            if (item != null) return item;
            return RanItemTable.Get(mid, 1) ?? RanItemTable.Get(mid, 0);
        }

        /// <summary>
        /// Piece path for a clothing slot: the base piece when empty, else the item's wearing file,
        /// else the item's resolved piece, else the sex fallback.
        /// </summary>
        private static string WornPath(string slot, int itemMid, int itemSid, int classIndex, int sex, int baseSentinel, string fallbackAssetName)
        {
            // An empty slot (0 or below) takes the base piece for the sex. If the index has none,
            // the fallback name is used, such as "Body_w".
            if (itemMid <= 0)
            {
                string basePiece = RanUniformIndex.Resolve(baseSentinel, sex);
                if (Talk) Debug.Log($"[dress] {slot} empty -> base piece '{basePiece ?? fallbackAssetName}'" + (basePiece == null ? " (sex fallback)" : ""));
                return PieceRoot + "/" + (basePiece ?? fallbackAssetName);
            }

            // The asset names its own slot, so a name filed under another slot is a bad id.
            string filedFor = null;
            string wearingFile = WornItem(itemMid, itemSid)?.WearingFile(classIndex);
            if (!string.IsNullOrEmpty(wearingFile))
            {
                // The slot check runs before any existence check. A mismatch goes straight to the
                // base piece even if the named piece exists.
                string filedSlot = RanUniformIndex.SlotOfWearingFile(wearingFile);
                if (filedSlot != null && !string.Equals(filedSlot, slot, System.StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogError($"[dress] {slot} {itemMid}/{itemSid} (class {classIndex}) names "
                        + $"'{wearingFile}', which the piece library files under {filedSlot}, not "
                        + $"{slot}. Refusing to wear it there and falling back to the base piece - "
                        + "the id for this slot is wrong upstream, not the piece.");
                    string basePiece = RanUniformIndex.Resolve(baseSentinel, sex);
                    return PieceRoot + "/" + (basePiece ?? fallbackAssetName);
                }
            }

            if (!string.IsNullOrEmpty(wearingFile))
            {
                filedFor = wearingFile;
                // The index name is tried first, then the bare file name, as in the other helpers.
                // Only an existing piece is returned here.
                string fileOnDisk = RanUniformIndex.ResolveWearingFile(wearingFile)
                    ?? Path.GetFileNameWithoutExtension(wearingFile);
                if (PieceExists(PieceRoot + "/" + fileOnDisk))
                {
                    if (Talk) Debug.Log($"[dress] {slot} {itemMid}/{itemSid} (class {classIndex}) -> {fileOnDisk} (from {wearingFile})");
                    return PieceRoot + "/" + fileOnDisk;
                }
            }

            // The item is not in the library under its wearing file, or names none. The index's
            // own piece for the mid is used, looked up with 1 as the second argument, and the sex
            // fallback name is used when that is null.
            string piece = RanUniformIndex.Resolve(itemMid, 1);
            if (Talk) Debug.Log($"[dress] {slot} {itemMid} (class {classIndex}) -> "
                + (piece ?? (fallbackAssetName + " (sex fallback)"))
                + (filedFor != null ? $"; its own '{filedFor}' is not in the piece library" : "; the item names no wearing file"));
            return PieceRoot + "/" + (piece ?? fallbackAssetName);
        }

        /// <summary>
        /// The weapon piece for the class: the item's own wearing file, else the class model.
        /// </summary>
        private static string WeaponPath(int weaponMid, int weaponSid, int classIndex, string sexTag)
        {
            // HasItem lets mid 0 through, so 0 is treated as an equipped item here. -1 and 65535
            // return null.
            if (!HasItem(weaponMid)) return null;
            string wanted;
            string byFile = WearingFilePiece(weaponMid, weaponSid, classIndex, out wanted);
            if (byFile != null) return byFile;
            if (wanted != null && Talk) Debug.Log($"[dress] weapon {weaponMid} wants piece '{wanted}', " + "which is not in the piece library - falling back to the class model.");
            // When the wearing file gives nothing, the class or mid tables decide. A false result
            // leaves the hand empty.
            if (!ResolveWeaponAsset(classIndex, weaponMid, sexTag, out string asset)) return null;
            return PieceRoot + "/" + asset;
        }

        /// <summary>
        /// The piece a primary wearing file names, or null. Out names the wanted piece when the
        /// file names a piece the library does not have; the caller decides how to fall back.
        /// </summary>
        private static string WearingFilePiece(int weaponMid, int weaponSid, int classIndex, out string wanted)
        {
            // wanted is cleared first, so callers see a name only when a file was named but its
            // piece is missing. The name has the form "piece (file)".
            wanted = null;
            string wearingFile = WornItem(weaponMid, weaponSid)?.WearingFile(classIndex);
            if (string.IsNullOrEmpty(wearingFile)) return null; // no per-class file — class model

            string file = RanUniformIndex.ResolveWearingFile(wearingFile) ?? Path.GetFileNameWithoutExtension(wearingFile);
            if (PieceExists(PieceRoot + "/" + file)) return PieceRoot + "/" + file;

            wanted = file + " (" + wearingFile + ")";
            return null;
        }

        /// <summary>
        /// The piece a left-hand item's wearing file names, or null. A named piece the library
        /// has not built is logged and the hand stays empty.
        /// </summary>
        private static string HeldItemPath(int itemMid, int itemSid, int classIndex)
        {
            // The first test excludes mid 0, which HasItem alone would allow. This missing-piece
            // warning is not deduplicated and repeats on every call.
            if (itemMid <= 0 || !HasItem(itemMid)) return null;
            string wearingFile = WornItem(itemMid, itemSid)?.WearingFile(classIndex);
            if (string.IsNullOrEmpty(wearingFile)) return null;
            string file = RanUniformIndex.ResolveWearingFile(wearingFile) ?? Path.GetFileNameWithoutExtension(wearingFile);
            if (!PieceExists(PieceRoot + "/" + file))
            {
                Debug.LogWarning($"[dress] item {itemMid}/{itemSid} names '{wearingFile}', which the "
                    + "piece library has not built - the hand stays empty.");
                return null;
            }
            return PieceRoot + "/" + file;
        }

        /// <summary>Off-hand twin of WearingFilePiece, from the item's _ex wearing file.
        /// Null when the item names no _ex file or the library lacks the piece.</summary>
        private static string OffHandWeaponPath(int weaponMid, int weaponSid, int classIndex)
        {
            // Draws from WearingFileEx rather than WearingFile. Any failure is logged only under
            // Talk, and the right-hand model still stands.
            if (!HasItem(weaponMid)) return null;
            string wearingFile = WornItem(weaponMid, weaponSid)?.WearingFileEx(classIndex);
            if (string.IsNullOrEmpty(wearingFile)) return null;
            string file = RanUniformIndex.ResolveWearingFile(wearingFile) ?? Path.GetFileNameWithoutExtension(wearingFile);
            if (PieceExists(PieceRoot + "/" + file)) return PieceRoot + "/" + file;
            if (Talk) Debug.Log($"[dress] weapon {weaponMid} wants off-hand piece '{file}' ({wearingFile}), " + "which is not in the piece library - re-run RanAssetPipeline and rebuild the piece library. Wielding the right hand only.");
            return null;
        }

        /// <summary>
        /// The order is: a known mid from WeaponAssetByMid with a sexed name, then the class table,
        /// then the class's starter weapon. The class table ignores sex, so class 2 always gets
        /// "Weapon_BDN0023_w". A class missing from the table, such as 4, falls through to the
        /// starter.
        /// </summary>
        private static bool ResolveWeaponAsset(int classIndex, int weaponMid, string sexTag, out string assetName)
        {
            if (HasItem(weaponMid) && WeaponAssetByMid.TryGetValue(weaponMid, out var byMid))
            {
                assetName = sexTag == "m" ? byMid.Male : byMid.Female;
                return true;
            }

            if (!HasItem(weaponMid)) { assetName = null; return false; }

            if (ClassWeaponAsset.TryGetValue(classIndex, out assetName)) return true;

            // No class entry: fall back to the class's starter weapon.
            int starter = RanUniformIndex.StarterWeaponMid(classIndex);
            // The starter is skipped when it is the weapon already tried, so the same mid is never
            // looked up twice.
            if (starter > 0 && starter != weaponMid)
            {
                if (WeaponAssetByMid.TryGetValue(starter, out var byStarter))
                {
                    assetName = sexTag == "m" ? byStarter.Male : byStarter.Female;
                    return true;
                }

                // The starter is looked up with sid 1. Its path is cut back to the bare asset name
                // because WeaponPath adds PieceRoot again.
                string starterFile = WearingFilePiece(starter, 1, classIndex, out string unresolvedStarter);
                if (starterFile != null)
                {
                    assetName = starterFile.Substring(PieceRoot.Length + 1);
                    return true;
                }
                if (unresolvedStarter != null && Talk) Debug.Log($"[dress] class {classIndex} starter weapon {starter} wants piece "
                    + $"'{unresolvedStarter}', which is not in the piece library - nothing in hand.");
            }

            assetName = null;
            return false;
        }

        /// <summary>
        /// The general attach used for headgear, belts, weapons and vehicles. The asset itself says
        /// whether it is rigid, and every attached piece is also checked for a split moving half.
        /// </summary>
        private static void AttachPiece(Transform skinnedDestination, Dictionary<string, Transform> bonesByName, string resourcePath, string label)
        {
            var asset = RanMapBundles.Load<GoldenPieceAsset>(resourcePath);
            if (asset == null)
            {
                Debug.LogWarning("[CharacterAssembler] Missing piece asset: " + resourcePath);
                return;
            }

            if (asset.IsRigid)
            {
                AttachRigidPiece(bonesByName, asset, label, skinnedDestination);
            }
            else
            {
                AttachSkinnedPiece(skinnedDestination, bonesByName, asset, label);
            }

            AttachMovingHalf(skinnedDestination, bonesByName, resourcePath, label);
        }

        /// <summary>
        /// Used for body slots, face, ordinary hair and extra pieces. Unlike AttachPiece it never
        /// looks for a moving half, and it skips rigid assets with a warning.
        /// </summary>
        private static void AttachSkinnedPiece(Transform destination, Dictionary<string, Transform> bonesByName, string resourcePath, string label)
        {
            var asset = RanMapBundles.Load<GoldenPieceAsset>(resourcePath);
            if (asset == null)
            {
                Debug.LogWarning("[CharacterAssembler] Missing piece asset: " + resourcePath);
                return;
            }
            AttachSkinnedPiece(destination, bonesByName, asset, label);
        }

        private static void AttachSkinnedPiece(Transform destination, Dictionary<string, Transform> bonesByName, GoldenPieceAsset asset, string label)
        {
            if (asset.IsRigid)
            {
                Debug.LogWarning("[CharacterAssembler] " + label + " is a rigid piece asset but was requested as skinned; skipping.");
                return;
            }

            if (asset.SubMeshes == null || asset.SubMeshes.Length == 0)
            {
                Debug.LogWarning("[CharacterAssembler] " + label + " has no sub-meshes; skipping.");
                return;
            }

            // The label names the piece's GameObject, and ApplyHairColor relies on the name
            // "Hair".
            var pieceGameObject = new GameObject(label);
            pieceGameObject.transform.SetParent(destination, false);
            TagPiece(pieceGameObject, asset, label, false);

            for (int subMeshIndex = 0; subMeshIndex < asset.SubMeshes.Length; subMeshIndex++)
            {
                var subMesh = asset.SubMeshes[subMeshIndex];

                var renderGameObject = new GameObject(string.Format("{0}_{1}", label, subMeshIndex));
                renderGameObject.transform.SetParent(pieceGameObject.transform, false);

                var skinnedRenderer = renderGameObject.AddComponent<SkinnedMeshRenderer>();
                skinnedRenderer.sharedMesh = subMesh.Mesh;
                skinnedRenderer.sharedMaterials = subMesh.Materials;
                // A bone name the skeleton lacks becomes a null entry at that index, after a
                // warning, so the bones array keeps the same length and order as the mesh's bone
                // weights.
                skinnedRenderer.bones = subMesh.BoneNames
                    .Select(boneName => ResolveBoneOrWarn(bonesByName, boneName, string.Format("{0}[{1}]", label, subMeshIndex)))
                    .ToArray();
                // A missing root bone falls back to the Pieces container, so rootBone is never
                // left null.
                skinnedRenderer.rootBone = ResolveBoneOrWarn(bonesByName, subMesh.RootBoneName, string.Format("{0}[{1}]", label, subMeshIndex))
                    ?? destination;
                // Bounds are recomputed every frame, so an animated piece is not culled when it
                // moves outside its bind-pose bounds.
                skinnedRenderer.updateWhenOffscreen = true;
            }
        }

        /// <summary>
        /// The moving half of a split piece: when an asset has a sibling "{Base}_attach" piece, dress it too.
        /// </summary>
        private static void AttachMovingHalf(Transform piecesRoot, Dictionary<string, Transform> bonesByName, string resourcePath, string label)
        {
            // A path that already ends in _attach returns here, so the recursive AttachPiece call
            // below ends after one level.
            if (resourcePath.EndsWith("_attach", System.StringComparison.Ordinal)) return;
            string attachPath = resourcePath + "_attach";
            string attachFile = attachPath.Substring(attachPath.LastIndexOf('/') + 1);
            // Files whose names contain this string are never given a moving half, whatever the
            // bundle holds.
            if (attachFile.IndexOf("mc_ks_weapon_01", System.StringComparison.OrdinalIgnoreCase) >= 0) return;
            // Existence is tested with a real load rather than PieceExists. PreloadPieces never
            // reaches this method, so moving halves are not in its list.
            if (RanMapBundles.Load<GoldenPieceAsset>(attachPath) == null) return;
            if (Talk) Debug.Log("[dress] " + label + " has a moving half -> " + attachPath);
            // Weapon, Headgear and Vehicle keep their label, so a rigid moving weapon half can
            // still get a carry component. Any other label gets "Moving" appended. For example,
            // "Belt" becomes "BeltMoving" and "Hair" becomes "HairMoving", which ApplyHairColor
            // does not find.
            AttachPiece(piecesRoot, bonesByName, attachPath, label is "Weapon" or "Headgear" or "Vehicle" ? label : label + "Moving");
        }

        /// <summary>
        /// characterRoot is whatever AttachPiece passes as its destination, which in Assemble is
        /// the Pieces container.
        /// </summary>
        private static void AttachRigidPiece(Dictionary<string, Transform> bonesByName, GoldenPieceAsset asset, string label, Transform characterRoot = null)
        {
            if (!asset.IsRigid)
            {
                Debug.LogWarning("[CharacterAssembler] " + label + " is a skinned piece asset but was requested as rigid; skipping.");
                return;
            }

            if (asset.SubMeshes == null || asset.SubMeshes.Length == 0)
            {
                Debug.LogWarning("[CharacterAssembler] " + label + " has no sub-meshes; skipping.");
                return;
            }

            Transform anchor;
            // No anchor bone: the piece is worn on the character root.
            if (string.IsNullOrEmpty(asset.AnchorBoneName))
            {
                anchor = characterRoot;
                if (anchor == null) { Debug.LogWarning("[CharacterAssembler] " + label + ": ชิ้นไร้ anchor แต่ไม่มีรากตัวละครให้เกาะ; ข้าม"); return; }
            }
            else if (!bonesByName.TryGetValue(asset.AnchorBoneName, out anchor))
            {
                // A named anchor the skeleton lacks skips the whole piece rather than wearing it
                // at the root.
                Debug.LogWarning("[CharacterAssembler] " + label + " anchor bone '" + asset.AnchorBoneName + "' not found on skeleton; skipping.");
                return;
            }

            var pieceRoot = new GameObject(label);
            pieceRoot.transform.SetParent(anchor, false);
            TagPiece(pieceRoot, asset, label, true);

            // The pose is local to the anchor bone, so the piece follows that bone's animation.
            pieceRoot.transform.localPosition = asset.AnchorLocalPosition;
            pieceRoot.transform.localRotation = asset.AnchorLocalRotation;
            pieceRoot.transform.localScale = asset.AnchorLocalScale;
            // The override is multiplied on the right, so it turns the piece about its own local
            // axes after the anchor-local rotation.
            if (RigidPieceRotationOverrides.TryGetValue(asset.name, out var rotationOverride))
                pieceRoot.transform.localRotation *= Quaternion.Euler(rotationOverride);

            // A weapon with a stow bone on this skeleton gets a carry component that moves it
            // between the hand and the stow pose.
            if (label == "Weapon" && !string.IsNullOrEmpty(asset.StowBoneName)
                && bonesByName.TryGetValue(asset.StowBoneName, out var stowBone))
            {
                var carry = pieceRoot.AddComponent<RanWeaponCarry>();
                // Without its own stow transform the weapon stows with its hand pose, only on the
                // stow bone. In that case stowRot already holds any rotation override, so the
                // override is added below only when the asset has its own stow rotation.
                Vector3 stowPos = asset.HasStowTransform ? asset.StowLocalPosition : pieceRoot.transform.localPosition;
                Quaternion stowRot = asset.HasStowTransform ? asset.StowLocalRotation : pieceRoot.transform.localRotation;
                Vector3 stowScale = asset.HasStowTransform ? asset.StowLocalScale : pieceRoot.transform.localScale;
                if (asset.HasStowTransform && RigidPieceRotationOverrides.TryGetValue(asset.name, out var stowRotationOverride))
                    stowRot *= Quaternion.Euler(stowRotationOverride);
                carry.Configure(anchor, stowBone,
                    pieceRoot.transform.localPosition, pieceRoot.transform.localRotation, pieceRoot.transform.localScale,
                    stowPos, stowRot, stowScale);
            }
            else if (!string.IsNullOrEmpty(asset.StowBoneName))
            {
                Debug.LogWarning("[CharacterAssembler] " + label + ": stow bone '" + asset.StowBoneName
                    + "' is not on this skeleton; the weapon stays in hand.");
            }

            // A piece with its own rig prefab, keyed by asset name, uses the rig instead of its sub-meshes.
            var attachRig = RanMapBundles.Load<GameObject>("CharacterModels/Golden/AttachRigs/" + asset.name);
            if (attachRig != null)
            {
                var rigInstance = Object.Instantiate(attachRig, pieceRoot.transform, false);
                RanDragonFollow.Attach(rigInstance);

                bool anyCps = false;
                for (int subMeshIndex = 0; subMeshIndex < asset.SubMeshes.Length; subMeshIndex++)
                    if (!string.IsNullOrEmpty(asset.SubMeshes[subMeshIndex].Cps)) { anyCps = true; break; }
                if (anyCps)
                {
                    // The root tag's Cps is cleared so the CPS files are carried only by
                    // per-renderer tags, not also by the root.
                    var stale = pieceRoot.GetComponent<RanPieceTag>();
                    if (stale != null) stale.Cps = null;

                    var tags = rigInstance.GetComponentsInChildren<RanPieceTag>(true);
                    if (tags.Length > 0)
                    {
                        // Tags that already exist inside the rig keep their own Cps. Only label,
                        // stem and rigid flag are overwritten, with labels "label_0", "label_1"
                        // and so on.
                        for (int t = 0; t < tags.Length; t++)
                        {
                            tags[t].Label = string.Format("{0}_{1}", label, t);
                            tags[t].Stem = asset.name;
                            tags[t].Rigid = true;
                        }
                    }
                    else
                    {
                        var renderers = rigInstance.GetComponentsInChildren<Renderer>(true);
                        // Renderers are paired with sub-meshes by position. Renderer r gets
                        // sub-mesh r's CPS, and renderers or sub-meshes past the shorter count get
                        // no tag.
                        for (int r = 0; r < renderers.Length && r < asset.SubMeshes.Length; r++)
                        {
                            if (string.IsNullOrEmpty(asset.SubMeshes[r].Cps)) continue;
                            var stamp = renderers[r].gameObject.AddComponent<RanPieceTag>();
                            stamp.Label = string.Format("{0}_{1}", label, r);
                            stamp.Stem = asset.name;
                            stamp.Rigid = true;
                            stamp.Cps = asset.SubMeshes[r].Cps;
                        }
                    }
                }
                return;
            }

            // When any sub-mesh names its own CPS, each renderer carries its own tag instead of the piece root.
            bool tagPerRenderer = false;
            for (int subMeshIndex = 0; subMeshIndex < asset.SubMeshes.Length; subMeshIndex++)
                if (!string.IsNullOrEmpty(asset.SubMeshes[subMeshIndex].Cps)) { tagPerRenderer = true; break; }
            // The root tag's Cps is cleared as in the rig branch. Here each stamped renderer is
            // labeled with the plain label, not "label_index".
            if (tagPerRenderer)
            {
                var stale = pieceRoot.GetComponent<RanPieceTag>();
                if (stale != null) stale.Cps = null;
            }

            for (int subMeshIndex = 0; subMeshIndex < asset.SubMeshes.Length; subMeshIndex++)
            {
                var subMesh = asset.SubMeshes[subMeshIndex];

                var renderGameObject = new GameObject(string.Format("{0}_{1}", label, subMeshIndex));
                renderGameObject.transform.SetParent(pieceRoot.transform, false);

                var meshFilter = renderGameObject.AddComponent<MeshFilter>();
                meshFilter.sharedMesh = subMesh.Mesh;

                var meshRenderer = renderGameObject.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterials = subMesh.Materials;

                // Only sub-meshes that name a CPS get a tag. Their siblings keep just the root
                // tag, whose Cps has been cleared.
                if (tagPerRenderer && !string.IsNullOrEmpty(subMesh.Cps)) {
                    var stamp = renderGameObject.AddComponent<RanPieceTag>();
                    stamp.Label = label;
                    stamp.Stem = asset.name;
                    stamp.Rigid = true;
                    stamp.Cps = subMesh.Cps;
                }
            }
        }

        /// <summary>
        /// Tags a piece with its label, stem and CPS file: hair pieces map to their atlas by
        /// name, every other piece through the wearing-file index.
        /// </summary>
        private static void TagPiece(GameObject piece, GoldenPieceAsset asset, string label, bool rigid)
        {
            var tag = piece.AddComponent<RanPieceTag>();
            tag.Label = label;
            tag.Stem = asset != null ? asset.name : null;
            tag.Rigid = rigid;
            // Only stems exactly of the form Hair_m_NN or Hair_w_NN map by name. For example,
            // "Hair_w_07" gives "w_hair07.cps". Any other stem, including a hat's own hair piece,
            // goes through WearingFileOfPiece.
            var hair = !string.IsNullOrEmpty(tag.Stem)
                ? Regex.Match(tag.Stem, "^Hair_([mw])_([0-9][0-9])$")
                : Match.Empty;
            tag.Cps = hair.Success
                ? hair.Groups[1].Value + "_hair" + hair.Groups[2].Value + ".cps"
                : RanUniformIndex.WearingFileOfPiece(tag.Stem);
        }

        /// <summary>
        /// Destroys an object immediately rather than at the end of the frame.
        /// </summary>
        private static void DestroyNow(Object victim)
        {
            if (victim == null) return;
            Object.DestroyImmediate(victim);
        }

        private static Transform ResolveBoneOrWarn(Dictionary<string, Transform> bonesByName, string boneName, string label)
        {
            // An empty name or a name the skeleton lacks gives null after a warning. Skinned
            // callers keep that null in the bones array or replace a null root bone.
            if (!string.IsNullOrEmpty(boneName) && bonesByName.TryGetValue(boneName, out var result))
            {
                return result;
            }

            Debug.LogWarning("[CharacterAssembler] " + label + ": bone '" + boneName + "' not found on skeleton.");
            return null;
        }
    }
}
