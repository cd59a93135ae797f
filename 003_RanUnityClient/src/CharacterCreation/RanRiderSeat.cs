using System.Collections.Generic;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Seats a rider on its vehicle: the skeleton's root bone is lifted by the seat offset of
    /// the vehicle piece after animation each frame, while the vehicle piece itself stays put.
    /// Seat offsets come from CharacterModels/Golden/rider-seats (vehicle piece file, per sex);
    /// a vehicle without a row is ridden standing, as on a board.
    /// </summary>
    public sealed class RanRiderSeat : MonoBehaviour
    {
        private const string SeatTable = "CharacterModels/Golden/rider-seats";

        private static Dictionary<string, Vector3[]> seats;

        private Transform rootBone;
        private Vector3 offset;

        public static void Attach(GameObject character, string vehicleFile, int sex)
        {
            if (character == null || string.IsNullOrEmpty(vehicleFile)) return;
            var old = character.GetComponent<RanRiderSeat>();
            if (!SeatOf(vehicleFile, sex, out Vector3 seat))
            {
                if (old != null) Destroy(old);
                return;
            }
            Transform bone = RootBoneOf(character.transform);
            if (bone == null) return;
            var rider = old != null ? old : character.AddComponent<RanRiderSeat>();
            // A new seat on the same bone takes the old lift off first.
            if (rider.hasLifted && rider.rootBone == bone && bone.localPosition == rider.lifted)
                bone.localPosition -= rider.offset;
            rider.hasLifted = false;
            rider.rootBone = bone;
            rider.offset = seat;
            rider.LateUpdate();
        }

        private void LateUpdate()
        {
            // The animator writes the root bone every frame; the lift goes on top of its pose.
            // A position still equal to the last lifted one was not rewritten since, so it is
            // not lifted twice.
            if (rootBone == null) return;
            if (hasLifted && rootBone.localPosition == lifted) return;
            lifted = rootBone.localPosition + offset;
            rootBone.localPosition = lifted;
            hasLifted = true;
        }

        private Vector3 lifted;
        private bool hasLifted;

        /// <summary>The first child of the character that is a bone, not the Pieces holder.</summary>
        private static Transform RootBoneOf(Transform character)
        {
            for (int i = 0; i < character.childCount; i++)
            {
                var child = character.GetChild(i);
                if (child.name != "Pieces" && child.childCount > 0) return child;
            }
            return null;
        }

        private static bool SeatOf(string vehicleFile, int sex, out Vector3 seat)
        {
            seat = Vector3.zero;
            if (seats == null)
            {
                seats = new Dictionary<string, Vector3[]>(System.StringComparer.OrdinalIgnoreCase);
                var asset = Resources.Load<TextAsset>(SeatTable);
                var root = asset != null ? RanJson.Obj(RanJson.Parse(asset.text)) : null;
                if (root != null)
                {
                    foreach (var kv in root)
                    {
                        var row = RanJson.Obj(kv.Value);
                        if (row == null) continue;
                        var m = RanJson.Floats(row, "m", 3, 0f);
                        var w = RanJson.Floats(row, "w", 3, 0f);
                        seats[kv.Key] = new[]
                        {
                            m != null ? new Vector3(m[0], m[1], m[2]) : Vector3.zero,
                            w != null ? new Vector3(w[0], w[1], w[2]) : (m != null ? new Vector3(m[0], m[1], m[2]) : Vector3.zero),
                        };
                    }
                }
            }
            string key = System.IO.Path.GetFileNameWithoutExtension(vehicleFile);
            if (!seats.TryGetValue(key, out var bySex)) return false;
            seat = bySex[Mathf.Clamp(sex, 0, 1)];
            return true;
        }
    }
}
