/*
 * Decodes broadcast frames about remote players and passes them on. A spawn frame goes through
 * ParseSpawnLook into a SpawnLook value. Each optional block it found then updates a per-character
 * registry (club, vehicle, stall, title, GM set, staff tag), while grades, weapon look and aura
 * are always stored. The player is then spawned or queued through RemotePlayerManager. Move,
 * attack and gesture frames look up an existing player by character number and are dropped if the
 * frame is too short or the player is unknown. Despawn removes the character from the manager and
 * from each per-character client it notifies.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.Player;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Reads the world's broadcast frames for remote players: spawn and look,
    /// moves, attacks, gestures and despawn.
    /// </summary>
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// <summary>
        /// Grouped string pairs: a count byte, then that many group/key
        /// string pairs.
        /// </summary>
        internal static bool ReadStringPairs(byte[] p, ref int at, List<(string, string)> into)
        {
            // Reads a one-byte count n, then 2·n strings through ReadMeterStr. For example, a
            // count of 2 reads group, key, group, key. A missing count byte or a null string
            // returns false, but pairs already added stay in the list and the cursor stays where
            // reading stopped.
            if (p.Length < at + 1) return false;
            int n = p[at];
            at += 1;
            for (int i = 0; i < n; i++)
            {
                string grp = ReadMeterStr(p, ref at);
                string key = ReadMeterStr(p, ref at);
                if (grp == null || key == null) return false;
                into.Add((grp, key));
            }
            return true;
        }

        /// <summary>
        /// Forwards to GameSession.LookAt and returns its (main, sub) pair unchanged.
        /// </summary>
        internal static (int main, int sub) SlotLook(int slot) =>
            GameSession.LookAt(slot);

        /// <summary>
        /// The Animator parameter hash is computed once in a static field, so the "Speed" string is
        /// not rehashed on each use.
        /// </summary>
        readonly Dictionary<int, MobView> mobs = new Dictionary<int, MobView>();
        static readonly int MobSpeedHash = Animator.StringToHash("Speed");

        float unitScale = 20f;
        readonly HashSet<string> missingModelWarned = new HashSet<string>();
        readonly HashSet<string> mobAnimAudited = new HashSet<string>();
        readonly List<PendingSpawn> pendingSpawns = new List<PendingSpawn>();
        readonly Dictionary<int, PendingMove> pendingMoves = new Dictionary<int, PendingMove>();
        float nextSkillRequest = 1f;
        float nextItemRequest = 1f;
        readonly int[] vitalLossCarry = new int[3];
        readonly float[] vitalLossNextPop = new float[3];
        readonly HashSet<int> awaitingModel = new HashSet<int>();
        readonly List<int> awaitingScratch = new List<int>();
        /// <summary>
        /// These two dictionaries are static, so all WorldNet instances share them and they outlive
        /// any single component.
        /// </summary>
        static readonly Dictionary<int, CrowLabel> crowNames = new Dictionary<int, CrowLabel>();
        static readonly Dictionary<int, int> crowLevels = new Dictionary<int, int>();

        static int nameColorLevel = -1;
        static float skillRefusedNoticeAt = -10f;

        /// <summary>
        /// The constructor takes its arguments as gaeaId, crowId, level, pos, rotY, hp, maxHp,
        /// scale, flags. That is not the field declaration order, so match arguments by name when
        /// editing a call.
        /// </summary>
        readonly struct PendingSpawn
        {
            public readonly int GaeaId, CrowId, Level, Hp, MaxHp, Flags;
            public readonly Vector3 Pos;
            public readonly float RotY, Scale;
            public PendingSpawn(int gaeaId, int crowId, int level, Vector3 pos,
                float rotY, int hp, int maxHp, float scale, int flags)
            {
                GaeaId = gaeaId; CrowId = crowId; Level = level; Pos = pos;
                RotY = rotY; Hp = hp; MaxHp = maxHp; Scale = scale; Flags = flags;
            }
        }

        /// <summary>
        /// The constructor order is destination, speed, then current position, which differs from
        /// how the fields read left to right.
        /// </summary>
        readonly struct PendingMove
        {
            public readonly float DestX, DestZ, Speed, CurX, CurZ;
            public PendingMove(float destX, float destZ, float speed, float curX, float curZ)
            {
                DestX = destX; DestZ = destZ; Speed = speed; CurX = curX; CurZ = curZ;
            }
        }

        static readonly Color NameColorScenery = Color.white;
        static readonly Color NameColorNpc = Color.white;

        static readonly Color NameColorAlly = new Color(0.55f, 0.9f, 1f);

        /// <summary>
        /// A static cache keyed by int and shared across instances, so entries live until the
        /// process ends.
        /// </summary>
        static readonly Dictionary<int, Sprite> pillarFillCache =
            new Dictionary<int, Sprite>();
        /// <summary>
        /// Three animator state names held in one array.
        /// </summary>
        static readonly string[] PlayerReactions = { "Hit", "Die", "Revive" };
        static readonly int SelfDieStateHash = Animator.StringToHash("Die");
        /// <summary>
        /// Four delay values: 0, 30, 90, 300. bundleRequests below stores an attempt count and a
        /// next-allowed time for each string key.
        /// </summary>
        static readonly float[] BundleRequestBackoff =
            { 0f, 30f, 90f, 300f };
        static readonly Dictionary<string, (int attempts, float nextAllowed)>
            bundleRequests = new Dictionary<string, (int, float)>();
        static readonly HashSet<int> pinnedMobs = new HashSet<int>();

        /// <summary>
        /// MobView is a class, not a struct, so a view fetched from the mobs dictionary can be
        /// changed in place without writing it back. NameVisible and Sighted start true and
        /// PoseSpeed starts at 1; every other field starts at its default.
        /// </summary>
        sealed class MobView
        {
            public int GaeaId, CrowId, Hp, MaxHp, Level;
            public GameObject Root;
            public bool IsNpc, IsAlly, HideName;
            public bool NameVisible = true, Sighted = true;
            public float SkillPoseUntil, PushUntil;
            public float PoseSpeedUntil;
            public float PoseSpeed = 1f;
            public Transform BarFill, BarPivot;
            public GameObject BarRoot;
            public float EngagedUntil;
            public bool BarShown;
            public Vector3 PlateScale0;
            public float NextSightCheck;
            public TextMesh NameLabel;
            public Transform NameBackdrop;
            public SpriteRenderer Marker;
            public Transform PillarBadge;
            public SpriteRenderer[] PillarFill;
            public TextMesh[] PillarPct;
            public int[] PillarShownPct;
            public byte MarkerKind;
            public float BodyHeight;
            public Animator Anim;
            public Vector3 Dest;
            public float MoveSpeed;
            public bool Dead;
            public float GroundY;
            public float NextGroundProbe;
            public float SpawnScale;
            public string AwaitingModel;
            public GameObject Capsule;
            public float CapsuleSince;
        }

        /// <summary>
        /// A plain component that stores one GaeaId on whatever GameObject it is attached to.
        /// </summary>
        public sealed class MobClickTarget : MonoBehaviour
        {
            public int GaeaId;
        }

        public struct NpcShopItem
        {
            public int MainId;
            public int SubId;
            public int TurnNum;
            public long Price;
            public byte ExType;
            public int GiveCount;
            public ExchangeNeed[] Needs;
            public int PosX;
            public int PosY;
            /// <summary>
            /// Any non-zero ExType counts as an exchange, not only one particular value.
            /// </summary>
            public bool IsExchange => ExType != 0;
        }

        public struct ExchangeNeed
        {
            public int MainId;
            public int SubId;
            public int Count;
        }

        public struct RebuyItem
        {
            public long Price;
            public GameSession.OwnedItem Item;
        }

        public struct MobListEntry
        {
            public int GaeaId;
            public int CrowId;
            public int Level;
            public int Hp;
            public int MaxHp;
            public string Name;
            public float Sqr;
        }

        /// <summary>
        /// Nothing is the first member, so a default PickKind is Nothing.
        /// </summary>
        public enum PickKind { Nothing, Mob, Npc, Player }

        struct CrowLabel { public string Name; public byte Kind; }

        /// <summary>
        /// Filled by ParseSpawnLook. Each Has flag records whether its optional block was present
        /// in the frame. When their blocks are absent, the Sid fields stay -1 and the look and aura
        /// ids stay 0xFFFF, not the struct default 0.
        /// </summary>
        public struct SpawnLook
        {
            public int ChaNum;
            public int ClassIndex;
            public int School;
            public int Sex;
            public int Face;
            public int Hair;
            public int HairColor;
            public int Level;
            public int Hp;
            public int MaxHp;
            public float X;
            public float Y;
            public float Z;
            public float RotY;
            public string Name;
            public int UpperMid;
            public int LowerMid;
            public int FootMid;
            public int WeaponMid;
            public int UpperSid;
            public int LowerSid;
            public int FootSid;
            public int WeaponSid;
            public int HeadMid;
            public int HeadSid;
            public int HandMid;
            public int HandSid;
            public int LHandMid;
            public int LHandSid;
            public int BeltMid;
            public int BeltSid;
            public int LookMid;
            public int LookSid;
            public int AuraMid;
            public int AuraSid;
            public RanGradeGlow.GradePack Grades;
            public bool HasClub;
            public int ClubId;
            public string ClubName;
            public string ClubNick;
            public bool HasVehicle;
            public int VehMid;
            public int VehSid;
            public bool Riding;
            public byte VehType;
            public bool HasStall;
            public string StallTitle;
            public bool StallPremium;
            public bool HasTitle;
            public string Title;
            public bool HasGm;
            public bool Gm;
            public bool HasStaffTag;
            public string StaffText;
            public Color StaffColor;
        }

        /// <summary>
        /// One static 32-entry hit array reused rather than allocated per query; it can hold at
        /// most 32 hits at a time.
        /// </summary>
        static readonly RaycastHit[] pickHits = new RaycastHit[32];
        static readonly PickDistanceOrder pickOrder = new PickDistanceOrder();
        static int lastPickFrame = -1;

        /// <summary>
        /// Sorts hits by ascending distance, so the nearest hit comes first.
        /// </summary>
        sealed class PickDistanceOrder : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b) =>
                a.distance.CompareTo(b.distance);
        }

        /// <summary>
        /// Both collections are keyed by character number and changed by HandlePlayerSpawn only
        /// when the frame carries a GM block.
        /// </summary>
        public static readonly HashSet<int> GmChaNums = new HashSet<int>();
        public static readonly Dictionary<int, (string text, Color color)>
            StaffTagOf = new Dictionary<int, (string, Color)>();

        /// <summary>
        /// A remote player's spawn frame: the fixed header and name, then the
        /// optional trailing blocks - club, vehicle, stall, head, title, hands,
        /// grades, belt, GM flag, look, staff tag and aura - each read only
        /// when the frame is long enough to hold it.
        /// </summary>
        public static bool ParseSpawnLook(byte[] payload, out SpawnLook l)
        {
            l = default;
            // The fixed header is 72 bytes: seventeen 4-byte fields at offsets 0 to 64, then the
            // name length at 68.
            if (payload == null || payload.Length < 72) return false;
            l.ChaNum = BitConverter.ToInt32(payload, 0);
            l.ClassIndex = BitConverter.ToInt32(payload, 4);
            l.School = BitConverter.ToInt32(payload, 8);
            l.Sex = BitConverter.ToInt32(payload, 12);
            l.Face = BitConverter.ToInt32(payload, 16);
            l.Hair = BitConverter.ToInt32(payload, 20);
            l.UpperMid = BitConverter.ToInt32(payload, 24);
            l.LowerMid = BitConverter.ToInt32(payload, 28);
            l.FootMid = BitConverter.ToInt32(payload, 32);
            l.WeaponMid = BitConverter.ToInt32(payload, 36);
            l.X = BitConverter.ToSingle(payload, 40);
            l.Y = BitConverter.ToSingle(payload, 44);
            l.Z = BitConverter.ToSingle(payload, 48);
            l.RotY = BitConverter.ToSingle(payload, 52);
            l.Hp = BitConverter.ToInt32(payload, 56);
            l.MaxHp = BitConverter.ToInt32(payload, 60);
            l.Level = BitConverter.ToInt32(payload, 64);
            int nameLen = BitConverter.ToInt32(payload, 68);
            l.Name = "Player";
            // The name bytes start at 72. For example, nameLen 5 needs at least 77 bytes;
            // otherwise, or when nameLen is not positive, the name stays "Player".
            if (payload.Length >= 72 + nameLen && nameLen > 0)
                l.Name = System.Text.Encoding.UTF8.GetString(payload, 72, nameLen);
            // Hair colour is the 4-byte int right after the name and stays 0 if the frame ends at
            // the name.
            if (payload.Length >= 76 + nameLen)
                l.HairColor = BitConverter.ToInt32(payload, 72 + nameLen);
            // The Sid fields are set to -1 before the length check, so a frame without the Sid
            // block reports -1, not 0.
            l.UpperSid = -1; l.LowerSid = -1; l.FootSid = -1; l.WeaponSid = -1;
            // Four Sid ints occupy 76+nameLen through 91+nameLen, so 92+nameLen bytes are needed.
            if (payload.Length >= 92 + nameLen)
            {
                l.UpperSid = BitConverter.ToInt32(payload, 76 + nameLen);
                l.LowerSid = BitConverter.ToInt32(payload, 80 + nameLen);
                l.FootSid = BitConverter.ToInt32(payload, 84 + nameLen);
                l.WeaponSid = BitConverter.ToInt32(payload, 88 + nameLen);
            }
            l.HeadSid = -1; l.HandSid = -1; l.LHandSid = -1; l.BeltSid = -1;
            l.LookMid = 0xFFFF; l.LookSid = 0xFFFF;
            l.AuraMid = 0xFFFF; l.AuraSid = 0xFFFF;
            // From here a moving cursor walks the optional blocks in a fixed order. Each length
            // check returns true early, leaving the later fields at their defaults and their Has
            // flags false.
            int at = 92 + nameLen;
            if (payload.Length < at + 4) return true;
            // HasClub is set once the 4-byte id fits. A truncated name or nick still counts,
            // because ReadSpawnStr then returns an empty string.
            l.HasClub = true;
            l.ClubId = BitConverter.ToInt32(payload, at);
            at += 4;
            l.ClubName = ReadSpawnStr(payload, ref at);
            l.ClubNick = ReadSpawnStr(payload, ref at);
            // The vehicle block is 10 bytes: two ints, a riding byte and a type byte.
            if (payload.Length < at + 10) return true;
            l.HasVehicle = true;
            l.VehMid = BitConverter.ToInt32(payload, at);
            l.VehSid = BitConverter.ToInt32(payload, at + 4);
            l.Riding = payload[at + 8] != 0;
            l.VehType = payload[at + 9];
            at += 10;
            // Three bytes is the smallest stall block: a 2-byte string length plus the premium
            // byte. If the premium byte is cut off it reads as false, but the cursor still moves
            // past it.
            if (payload.Length < at + 3) return true;
            l.HasStall = true;
            l.StallTitle = ReadSpawnStr(payload, ref at);
            l.StallPremium = at < payload.Length && payload[at] != 0;
            at += 1;
            // Head has no Has flag. Without this block HeadMid stays 0 and HeadSid stays -1.
            if (payload.Length < at + 8) return true;
            l.HeadMid = BitConverter.ToInt32(payload, at);
            l.HeadSid = BitConverter.ToInt32(payload, at + 4);
            at += 8;
            // The title needs at least its 2-byte length prefix.
            if (payload.Length < at + 2) return true;
            l.HasTitle = true;
            l.Title = ReadSpawnStr(payload, ref at);
            // Four ints for the right and left hand, 16 bytes.
            if (payload.Length < at + 16) return true;
            l.HandMid = BitConverter.ToInt32(payload, at);
            l.HandSid = BitConverter.ToInt32(payload, at + 4);
            l.LHandMid = BitConverter.ToInt32(payload, at + 8);
            l.LHandSid = BitConverter.ToInt32(payload, at + 12);
            at += 16;
            // The grade pack is read at the cursor, and the cursor then moves a fixed 5 bytes.
            l.Grades = RanGradeGlow.GradePack.Read(payload, at); at += 5;
            if (payload.Length < at + 8) return true;
            l.BeltMid = BitConverter.ToInt32(payload, at);
            l.BeltSid = BitConverter.ToInt32(payload, at + 4);
            at += 8;
            if (payload.Length < at + 1) return true;
            l.HasGm = true;
            l.Gm = payload[at] != 0;
            at += 1;
            // When this block is absent, LookMid and LookSid keep 0xFFFF.
            if (payload.Length < at + 8) return true;
            l.LookMid = BitConverter.ToInt32(payload, at);
            l.LookSid = BitConverter.ToInt32(payload, at + 4);
            at += 8;
            // ReadStaffTag reads at the cursor but does not move it, so the aura step below skips
            // over the tag itself.
            if (RanOuterState.ReadStaffTag(payload, at, out string staffText,
                out Color staffColor))
            {
                l.HasStaffTag = true;
                l.StaffText = staffText;
                l.StaffColor = staffColor;
            }
            if (payload.Length >= at + 1)
            {
                // The first byte sets how far the aura ids sit from the cursor: 0 means one byte
                // further, otherwise 1 + len + 3. For example, len 4 puts the aura ids 8 bytes
                // after the cursor.
                int auraLen = payload[at];
                int auraAt = at + (auraLen == 0 ? 1 : 1 + auraLen + 3);
                if (payload.Length >= auraAt + 8)
                {
                    l.AuraMid = BitConverter.ToInt32(payload, auraAt);
                    l.AuraSid = BitConverter.ToInt32(payload, auraAt + 4);
                    // The second grade read starts after the two aura ints, at auraAt + 8.
                    l.Grades.ReadReal(payload, auraAt + 8);
                }
            }
            // Any frame that passed the 72-byte header check returns true, however many optional
            // blocks it held.
            return true;
        }

        void HandlePlayerSpawn(byte[] payload)
        {
            // A frame that fails the header check is dropped, and no registry is touched.
            if (!ParseSpawnLook(payload, out var l)) return;
            int cha = l.ChaNum;
            if (l.HasClub) RanClubClient.SetTag(cha, l.ClubId, l.ClubName, l.ClubNick);
            if (l.HasVehicle) RanVehicleClient.SetRemote(cha, l.VehMid, l.VehSid, l.Riding, l.VehType);
            if (l.HasStall) RanMarketClient.SetRemoteStall(cha, l.StallTitle, l.StallPremium);
            if (l.HasTitle) RanTitleClient.SetRemote(cha, l.Title);
            // Without a GM block, the GM set and staff tag are left as they were. With one, the
            // old tag is always removed first, so a GM block with no tag clears any stale tag.
            if (l.HasGm)
            {
                if (l.Gm) GmChaNums.Add(cha);
                else GmChaNums.Remove(cha);
                StaffTagOf.Remove(cha);
                if (l.HasStaffTag) StaffTagOf[cha] = (l.StaffText, l.StaffColor);
            }
            // Grades, weapon look and aura are stored on every spawn. Absent blocks pass their
            // defaults (0xFFFF ids), which overwrite any earlier values for this character.
            RanGradeGlow.Remember(cha, l.Grades);
            RanRemoteWeaponLook.Set(cha, l.LookMid, l.LookSid);
            RanRemoteAura.Set(cha, l.AuraMid, l.AuraSid);
            RemotePlayerManager.SpawnOrQueue(
                cha, l.Name, l.ClassIndex, l.School, l.Sex, l.Face, l.Hair,
                l.UpperMid, l.LowerMid, l.FootMid, l.WeaponMid,
                new Vector3(l.X, l.Y, l.Z), l.RotY, l.Hp, l.MaxHp, l.Level, l.HairColor,
                l.UpperSid, l.LowerSid, l.FootSid, l.WeaponSid,
                l.HeadMid, l.HeadSid, l.HandMid, l.HandSid,
                l.LHandMid, l.LHandSid, l.BeltMid, l.BeltSid);
        }

        /// <summary>
        /// Reads a 2-byte length, then that many UTF-8 bytes. For example, 03 00 'a' 'b' 'c' gives
        /// "abc" and moves the cursor 5. If the prefix does not fit, the cursor does not move. A
        /// zero length, or a length past the end, moves the cursor past the prefix only and returns
        /// an empty string.
        /// </summary>
        static string ReadSpawnStr(byte[] p, ref int at)
        {
            if (at + 2 > p.Length) return string.Empty;
            int len = BitConverter.ToUInt16(p, at);
            at += 2;
            if (len == 0 || at + len > p.Length) return string.Empty;
            string s = System.Text.Encoding.UTF8.GetString(p, at, len);
            at += len;
            return s;
        }

        void HandleGestureBrd(byte[] payload)
        {
            // An 8-byte frame holds the character number and the gesture id. The frame is dropped
            // if no manager exists or the player is unknown.
            if (payload.Length < 8) return;
            int cha = BitConverter.ToInt32(payload, 0);
            int gesture = BitConverter.ToInt32(payload, 4);
            var player = RemotePlayerManager.Instance?.GetPlayer(cha);
            if (player == null) return;
            RanGestureAnimation.Play(player.gameObject, player.Sex, gesture);
        }

        void HandlePlayerDespawn(byte[] payload)
        {
            // Only the 4-byte character number is needed. The manager is told first, then each
            // per-character client forgets or stops tracking this character.
            if (payload.Length < 4) return;
            int cha = BitConverter.ToInt32(payload, 0);
            RemotePlayerManager.DespawnOrCancel(cha);
            RanVehicleClient.ForgetRemote(cha);
            RanTitleClient.ForgetRemote(cha);
            RanTransformClient.ForgetRemote(cha);
            RanBuffClient.ForgetRemote(cha);
            RanStateBlowVisual.Forget(cha);
            RanSkillEffects.OnCasterGone(cha);
            RanDominateClient.OnTargetGone(0, cha);
        }

        void HandlePlayerMoveBrd(byte[] payload)
        {
            // The first 16 bytes hold the character number and x, y, z. Speed at 16 and the flags
            // byte at 20 are optional, and -1 is passed for each when absent. For example, a
            // 20-byte frame gives a real speed with flags -1.
            if (payload.Length < 16) return;
            int cha = BitConverter.ToInt32(payload, 0);
            float x = BitConverter.ToSingle(payload, 4);
            float y = BitConverter.ToSingle(payload, 8);
            float z = BitConverter.ToSingle(payload, 12);
            float speed = payload.Length >= 20 ? BitConverter.ToSingle(payload, 16) : -1f;
            int flags = payload.Length >= 21 ? payload[20] : -1;
            if (RemotePlayerManager.Instance != null)
            {
                var p = RemotePlayerManager.Instance.GetPlayer(cha);
                if (p != null) p.MoveTo(new Vector3(x, y, z), speed, flags);
            }
        }

        void HandlePlayerAttackBrd(byte[] payload)
        {
            // The first 12 bytes hold the attacker's character number, the target id and the
            // animation selector.
            if (payload.Length < 12) return;
            int cha = BitConverter.ToInt32(payload, 0);
            int targetId = BitConverter.ToInt32(payload, 4);
            int aniSel = BitConverter.ToInt32(payload, 8);
            // Shorter frames fall back to target kind 2 (a mob) and speed 1. The speed float sits
            // at 13, right after the target kind byte, so it needs 17 bytes.
            int targetCrow = payload.Length >= 13 ? payload[12] : 2;
            float speed = payload.Length >= 17 ? BitConverter.ToSingle(payload, 13) : 1f;
            if (RemotePlayerManager.Instance != null)
            {
                var p = RemotePlayerManager.Instance.GetPlayer(cha);
                if (p != null) p.PlayAttack(targetId, aniSel, targetCrow, speed);
            }
        }

        static readonly UnityEngine.Color NameColorHostile =
            new UnityEngine.Color(1f, 0f, 0f);
        static readonly UnityEngine.Color NameColorNoExp =
            new UnityEngine.Color(0.72156864f, 0.72156864f, 0.72156864f);
    }
}
