namespace RanUnityClient.UI
{
    /// <summary>
    /// A plain struct copied by value. default(CharacterListEntry) has every Sid at 0 and School at
    /// 0, not the -1 "unset" that the constructor uses, and a null DisplayName.
    /// </summary>
    public struct CharacterListEntry
    {
        public int DbNum;
        public string DisplayName;
        public int ClassIndex;
        public int Sex;
        public int Face;
        public int Hair;
        public int HairColor;
        public int Level;
        // Equipped-item MIDs for the selection preview (same field order as CharacterDetailData's PartMid0..3,
        // so the preview reuses CharacterPreview's partMid0..3 channels unchanged).
        public int UpperMid; // chest/armor
        public int LowerMid; // pants
        public int FootMid;  // shoes/boots
        public int WeaponMid;
        // Which enum slot (CharacterPieceSlot: 3 upper / 4 lower / 5 foot / 0 primary-weapon)
        // each MID was read from. The selection preview rebuilds an entry per CHARACTER, so without
        // this the preview team defaulted to body/compressed (CharacterPreview.Apply defaults 0/1)
        // while the in-world team honored the C1008 slots — the exact characters 3304-style sprite-2
        // never-built mismatch (diagnostics/15). -1 = not carried by the C1003 list (falls back to
        // the prefab ArmorSid table / 0).
        public int UpperSid;
        public int LowerSid;
        public int FootSid;
        public int WeaponSid;
        // 1 ctor's 5-piece costume (the list's sp_face/sp_hair ints carry the StaticPair ids; a SID
        // <<16 is a valid name, so MID must gate the pair) + academy id (-1 = unset).
        public int HeadMid;
        public int HeadSid;
        // Costume belt + join-time equipped gloves (gamestart carries both; the survey/preview AI
        // items don't feed these, so always fully materialized). 0/-1 = absent = vanilla path.
        public int BeltMid;
        public int BeltSid;
        public int HandMid;
        public int HandSid;
        /// <summary>
        /// -1 when unset, which is the constructor default.
        /// </summary>
        public int School;

        // Craft grades from the same item_set, carried per character. The legacy selection
        // preview synthesized every item at grade 0, so "+N" never showed while actually
        // playing; the preview now paints them straight from the roster.
        public byte WeaponGrade;
        /// <summary>
        /// Stored as a byte, so a grade ranges over 0..255.
        /// </summary>
        public byte UpperGrade;
        public byte LowerGrade;
        public byte HandGrade;
        public byte FootGrade;

        /// <summary>
        /// Belt, hand and grade fields are not parameters. They start absent (Mid 0, Sid -1, grade
        /// 0) and must be assigned after construction.
        /// </summary>
        public CharacterListEntry(int dbNum, string displayName, int classIndex, int sex, int face, int hair,
            int level = 1, int upperMid = 0, int lowerMid = 0, int footMid = 0, int weaponMid = 0,
            int hairColor = 0,
            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
            int headMid = 0, int headSid = -1, int school = -1)
        {
            HeadMid = headMid; BeltMid = 0; BeltSid = -1;
            WeaponGrade = UpperGrade = LowerGrade = HandGrade = FootGrade = 0;
            HandMid = 0; HandSid = -1;
            HeadSid = headSid; School = school;
            DbNum = dbNum; DisplayName = displayName; ClassIndex = classIndex; Sex = sex;
            Face = face; Hair = hair; HairColor = hairColor; Level = level;
            UpperMid = upperMid; LowerMid = lowerMid; FootMid = footMid; WeaponMid = weaponMid;
            UpperSid = upperSid; LowerSid = lowerSid; FootSid = footSid; WeaponSid = weaponSid;
        }
    }
}
