/*
 * Keeps the client's copy of the activity list and its progress in a static list. Each sync from
 * the server replaces the list entirely, and a completion message patches one entry. Handle routes
 * the two activity messages, and both handlers raise Changed so listeners redraw from All.
 * RequestSync asks for a fresh list with an empty payload.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// The activity list (long-running goals: kill so many, reach a level, ...) with each one's
    /// progress, as the server syncs it, and the notice when one is completed.
    /// </summary>
    public static class RanActivityClient
    {
        public sealed class Activity
        {
            public int Id;
            public string Title;
            public int Value;
            public int Target;
            public bool Done;
        }

        /// <summary>
        /// Cleared and refilled in place, never reassigned, so code holding this reference sees
        /// each sync. The order is the order the server sent.
        /// </summary>
        public static readonly List<Activity> All = new List<Activity>();

        public static event Action Changed;

        public static void RequestSync()
        {
            RanWire.Send(NetMsgType.NET_MSG_ACTIVITY_SYNC_REQ, Array.Empty<byte>());
        }

        public static Activity Find(int id) => All.Find(a => a.Id == id);

        /// <summary>
        /// Returns false for message types it doesn't own, so the caller can pass them to other
        /// handlers.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_ACTIVITY_SYNC: OnSync(p); return true;
                case NetMsgType.NET_MSG_ACTIVITY_COMPLETED: OnCompleted(p); return true;
                default: return false;
            }
        }

        /// <summary>[n u16] then [id i32][value i32][target i32][done u8][title str].</summary>
        private static void OnSync(byte[] p)
        {
            // A packet too short to hold the count leaves the old list untouched. Otherwise the
            // list is cleared before reading.
            if (p == null || p.Length < 2) return;
            All.Clear();
            int n = BitConverter.ToUInt16(p, 0), o = 2;
            // Reading stops after n entries, or when fewer than the 13 fixed bytes remain. A
            // truncated packet therefore keeps the entries read so far.
            for (int i = 0; i < n && o + 13 <= p.Length; i++)
            {
                var a = new Activity
                {
                    Id = BitConverter.ToInt32(p, o),
                    Value = BitConverter.ToInt32(p, o + 4),
                    Target = BitConverter.ToInt32(p, o + 8),
                    Done = p[o + 12] != 0,
                };
                o += 13;
                a.Title = RanWire.ReadStrOrEnd(p, ref o);
                All.Add(a);
            }
            Changed?.Invoke();
        }

        /// <summary>[id i32].</summary>
        private static void OnCompleted(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            Activity a = Find(BitConverter.ToInt32(p, 0));
            if (a != null)
            {
                a.Done = true;
                // Raises Value to at least Target so the progress shows full. For example, 7/10
                // becomes 10/10, while 12/10 stays 12/10.
                a.Value = Math.Max(a.Value, a.Target);
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("กิจกรรมสำเร็จ: {0}", a.Title));
            }
            // Changed fires even when the id is unknown and nothing was changed.
            Changed?.Invoke();
        }
    }
}
