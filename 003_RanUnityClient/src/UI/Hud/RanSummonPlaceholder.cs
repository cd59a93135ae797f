using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Hired summons. Hiring is asked of an NPC talk entry; the server's answer goes to HireFb.
    /// Summons in view are shown as placeholder figures (named "Summon {id}") that walk to the
    /// places the server moves them to, until they are despawned.
    ///
    /// Wire layouts (little-endian):
    ///   HIRE_SUMMON_REQ    int npcGaeaId, int talkId
    ///   HIRE_SUMMON_FB     int fb, int crowMid, int crowSid
    ///   SUMMON_SPAWN_BRD   int summonId, int ownerChaNum, int crowMid, int crowSid, float x, float y, float z
    ///   SUMMON_MOVE_BRD    int summonId, float x, float y, float z
    ///   SUMMON_DESPAWN_BRD int summonId
    ///   SUMMON_INFO        int summonId, int hp, int maxHp
    /// </summary>
    public static class RanSummonPlaceholder
    {
        public const int FbOk = 0;
        public const int FbNoMoney = 1;
        public const int FbAlreadyHired = 2;
        public const int FbNotAllowed = 3;

        /// <summary>Walking pace of a summon figure, units a second.</summary>
        private const float Pace = 40f;

        /// <summary>The hire answer: result, and the hired crow's ids.</summary>
        public static event Action<int, int, int> HireFb;

        private sealed class Summon
        {
            public int Owner;
            public int CrowMid, CrowSid;
            public int Hp, MaxHp;
            public GameObject Figure;
        }

        private static readonly Dictionary<int, Summon> summons = new Dictionary<int, Summon>();

        public static void SendHire(int npcGaeaId, int talkId)
        {
            if (NetworkManager.Instance == null) return;
            var body = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(0), npcGaeaId);
            BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(4), talkId);
            RanWire.Send(NetMsgType.NET_MSG_HIRE_SUMMON_REQ, body);
        }

        /// <returns>true when the message belongs to the summons.</returns>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_HIRE_SUMMON_FB:
                    if (payload != null && payload.Length >= 12)
                        HireFb?.Invoke(I(payload, 0), I(payload, 4), I(payload, 8));
                    return true;
                case NetMsgType.NET_MSG_SUMMON_SPAWN_BRD:
                    if (payload != null && payload.Length >= 28)
                        Spawn(I(payload, 0), I(payload, 4), I(payload, 8), I(payload, 12), V(payload, 16));
                    return true;
                case NetMsgType.NET_MSG_SUMMON_MOVE_BRD:
                    if (payload != null && payload.Length >= 16 && summons.TryGetValue(I(payload, 0), out var moving) && moving.Figure != null)
                    {
                        var walker = moving.Figure.GetComponent<Walker>();
                        if (walker != null) walker.Target = V(payload, 4);
                    }
                    return true;
                case NetMsgType.NET_MSG_SUMMON_DESPAWN_BRD:
                    if (payload != null && payload.Length >= 4) Despawn(I(payload, 0));
                    return true;
                case NetMsgType.NET_MSG_SUMMON_INFO:
                    if (payload != null && payload.Length >= 12 && summons.TryGetValue(I(payload, 0), out var info))
                    {
                        info.Hp = I(payload, 4);
                        info.MaxHp = I(payload, 8);
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The text of a hire answer.</summary>
        public static string FbText(int fb, int crowMid, int crowSid)
        {
            switch (fb)
            {
                case FbOk: return Tr.F("จ้างผู้ติดตาม {0}/{1} แล้ว", crowMid, crowSid);
                case FbNoMoney: return Tr.T("เงินไม่พอสำหรับจ้างผู้ติดตาม");
                case FbAlreadyHired: return Tr.T("มีผู้ติดตามอยู่แล้ว");
                case FbNotAllowed: return Tr.T("จ้างผู้ติดตามที่นี่ไม่ได้");
                default: return Tr.F("จ้างผู้ติดตามไม่สำเร็จ ({0})", fb);
            }
        }

        /// <summary>Forgets every summon (the world is torn down).</summary>
        public static void ResetState()
        {
            foreach (var s in summons.Values)
                if (s.Figure != null) UnityEngine.Object.Destroy(s.Figure);
            summons.Clear();
        }

        private static void Spawn(int id, int owner, int crowMid, int crowSid, Vector3 at)
        {
            Despawn(id);
            var figure = new GameObject("Summon " + id);
            figure.transform.position = at;
            var walker = figure.AddComponent<Walker>();
            walker.Target = at;
            summons[id] = new Summon { Owner = owner, CrowMid = crowMid, CrowSid = crowSid, Figure = figure };
        }

        private static void Despawn(int id)
        {
            if (!summons.TryGetValue(id, out var s)) return;
            if (s.Figure != null) UnityEngine.Object.Destroy(s.Figure);
            summons.Remove(id);
        }

        private static int I(byte[] p, int at) => BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(at));

        private static Vector3 V(byte[] p, int at) =>
            new Vector3(BitConverter.ToSingle(p, at), BitConverter.ToSingle(p, at + 4), BitConverter.ToSingle(p, at + 8));

        /// <summary>Walks the figure to the last place the server named.</summary>
        private sealed class Walker : MonoBehaviour
        {
            public Vector3 Target;

            private void Update()
            {
                Vector3 p = transform.position;
                if ((p - Target).sqrMagnitude < 0.0001f) return;
                Vector3 flat = Target - p;
                flat.y = 0f;
                if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
                transform.position = Vector3.MoveTowards(p, Target, Pace * Time.deltaTime);
            }
        }
    }
}
