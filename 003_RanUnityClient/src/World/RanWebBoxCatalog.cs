using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Item-mall RANDOMITEM records are WEB boxes: the local item row carries
    /// no draw table, so the client asks the server (9880 -> 9881) for the
    /// catalog view of the box: real name, icon donor, draw count and every
    /// reward entry.
    /// </summary>
    public static class RanWebBoxCatalog
    {
        // Main_ID shared by all mall-backed boxes
        public const int WebBoxMainId = 2000;

        private const uint MsgInfoReq = 9880;
        private const uint MsgInfoFb = 9881;

        public static event Action<int> InfoReceived;     // fires with the Sub_ID refreshed

        /// <summary>
        /// Placeholder definition for a webbox row, registered on first sight
        /// and updated in place when the catalog answer lands - every UI that kept
        /// the reference (inventory panel, detail popup, tooltip) then
        /// sees the content without re-resolving.
        /// </summary>
        internal static RanItemTable.Item Resolve(int mainId, int subId)
        {
            // Registered before asking, because the reply handler returns early when
            // RanItemTable.Get finds no row and would then drop the content.
            var marker = new RanItemTable.Item
            {
                MainId = mainId, SubId = subId, TypeId = 22,
                Name = Tr.T("กล่องสุ่ม (กำลังโหลด...)"),
                Description = Tr.T("กล่องสุ่มจากไอเทมมอลล์ - กดใช้เพื่อสุ่มรับไอเทม"),
                Type = "RANDOMITEM", RandomBoxCount = 1, PileMax = 1,
            };
            RanItemTable.Register(marker);
            if (productRandom.ContainsKey(subId))
            {
                // an answer already landed while no row existed; ask again for this row
                askedAt.Remove(subId);
            }
            Ask(subId);
            return marker;
        }

        // productId (== Sub_ID) -> whether the server found it in the catalog,
        // for every webbox row the client has actually asked about.
        private static readonly Dictionary<int, bool> productRandom = new Dictionary<int, bool>();

        // the 9880 ask dedupe: webbox rows repeat across a cart
        // and refresh every frame, so a row is asked about at most once
        // per cooldown. The stamp expires, so a lost answer is asked for again later.
        private static readonly Dictionary<int, float> askedAt = new Dictionary<int, float>();

        /// <summary>Is this product a catalog random box? Null until a 9881 for that product has arrived.</summary>
		public static bool? IsRandomProduct(int productId)
        {
            // A stored answer is returned without asking again. Until a reply arrives, each call
            // asks, throttled by the cooldown.
            if (productRandom.TryGetValue(productId, out bool r))
            {
                return r;
            }
            Ask(productId);
            return null;
        }

        // refresh mode: ask again (subject to the same cooldown).
        // Subsequent UI reads see the updated record.
        internal static void RefreshInfo(int subId)
        {
            Ask(subId);
        }

        private static void Ask(int subId)
        {
            // The cooldown is 8 seconds of unscaled time, so pause or slow motion does not stretch
            // it. Example: an ask at 10.0 blocks calls until 18.0.
            if (askedAt.TryGetValue(subId, out float last) && Time.unscaledTime - last < 8f)
            {
                return;
            }
            // The stamp is written before the network check, so an ask made with no NetworkManager
            // still counts and is retried only after the cooldown.
            askedAt[subId] = Time.unscaledTime;
            if (NetworkManager.Instance == null)
            {
                return;
            }
            // The 8-byte request holds mainId at offset 0 and subId at offset 4, in BitConverter
            // host byte order.
            byte[] p = new byte[8];
            BitConverter.GetBytes(WebBoxMainId).CopyTo(p, 0);
            BitConverter.GetBytes(subId).CopyTo(p, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgInfoReq, p));
        }

        /// <summary>
        /// Returns true only for 9881, so the caller can offer other message types elsewhere.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            if (msgType != MsgInfoFb)
            {
                return false;
            }
            HandleInfoFb(payload);
            return true;
        }

        // little-endian, no padding:
        //   int32 mainId | int32 subId | uint8 found | [uint16 nameLen | utf8 name |
        //   int32 iconMain | int32 iconSub | int32 drawCount | uint16 entryCount |
        //   entries x (int32 mainId | int32 subId | int32 count | float rate)]
        private static void HandleInfoFb(byte[] p)
        {
            // 9 bytes is two int32 fields plus the found flag. A shorter reply is ignored, and the
            // product stays unknown to IsRandomProduct.
            if (p == null || p.Length < 9)
            {
                return;
            }
            int mainId = BitConverter.ToInt32(p, 0);
            int subId = BitConverter.ToInt32(p, 4);
            byte found = p[8];

            if (mainId != WebBoxMainId)
            {
                return;
            }

            // Recorded before the row lookup, so IsRandomProduct gets an answer even for products
            // that have no registered row.
            productRandom[subId] = found != 0;

            RanItemTable.Item item = RanItemTable.Get(mainId, subId);
            if (item == null)
            {
                return;
            }

            // On not-found, only the name changes. The row keeps its entries, icon and draw count.
            if (found == 0)
            {
                // definition gone from the catalog - keep the row
                item.Name = Tr.T("กล่องสุ่ม (สินค้าเลิกขายแล้ว)");
                InfoReceived?.Invoke(subId);
                return;
            }

            int idx = 9;
            // If the name or icon fields are truncated, the row is left untouched and no event
            // fires. The product is still marked found.
            if (idx + 2 > p.Length)
            {
                return;
            }
            int nameLen = BitConverter.ToUInt16(p, idx); idx += 2;
            if (idx + nameLen > p.Length)
            {
                return;
            }
            string name = Encoding.UTF8.GetString(p, idx, nameLen); idx += nameLen;
            if (idx + 8 > p.Length)
            {
                return;
            }
            int iconMain = BitConverter.ToInt32(p, idx); idx += 4;
            int iconSub = BitConverter.ToInt32(p, idx); idx += 4;

            // drawCount + entries are optional; a shorter reply stops here
            // and the entry table is left as it was
            if (idx + 6 <= p.Length)
            {
                int drawCount = BitConverter.ToInt32(p, idx); idx += 4;
                int entryCount = BitConverter.ToUInt16(p, idx); idx += 2;
                var entries = new List<RanItemTable.Item.RandomBoxEntry>(entryCount);
                // Stops at entryCount or at the end of the buffer, whichever comes first, so only
                // whole 16-byte entries are kept. Example: entryCount 3 with 40 bytes left gives 2
                // entries.
                for (int i = 0; i < entryCount && idx + 16 <= p.Length; i++, idx += 16)
                {
                    entries.Add(new RanItemTable.Item.RandomBoxEntry
                    {
                        MainId = BitConverter.ToInt32(p, idx),
                        SubId = BitConverter.ToInt32(p, idx + 4),
                        Count = BitConverter.ToInt32(p, idx + 8),
                        Rate = BitConverter.ToSingle(p, idx + 12),
                    });
                }
                // A draw count of zero or below becomes 1.
                item.DrawCount = Math.Max(1, drawCount);
                item.RandomBox = entries.ToArray();
                // An empty reply table clears RandomBox but leaves RandomBoxCount at its previous
                // value.
                if (entries.Count > 0)
                {
                    item.RandomBoxCount = entries.Count;
                }
            }

            item.Name = string.IsNullOrEmpty(name) ? Tr.T("กล่องสุ่ม") : name;
            item.Description = Tr.F("กล่องสุ่มจากไอเทมมอลล์ \"{0}\" - กดใช้เพื่อสุ่มรับไอเทม", item.Name);

            // the icon donor may be unknown to the client table, or be
            // another webbox row, which provides no icon. In that case fall
            // back to the first reward with a loadable icon, then to the generic crate.
            RanItemTable.Item iconItem = iconMain != WebBoxMainId ? RanItemTable.Get(iconMain, iconSub) : null;
            string iconRes = iconItem != null && iconItem.Icon != null ? iconItem.IconResource : null;

            if (iconRes == null)
            {
                Debug.LogWarning($"[webbox] {mainId}/{subId} icon donor {iconMain}/{iconSub} has no loadable icon " +
                    $"(known={iconItem != null}, res='{iconItem?.IconResource}') - trying other rewards");

                if (item.RandomBox != null)
                {
                    foreach (RanItemTable.Item.RandomBoxEntry e in item.RandomBox)
                    {
                        RanItemTable.Item rewardItem = e.MainId != WebBoxMainId ? RanItemTable.Get(e.MainId, e.SubId) : null;
                        // As with the icon donor above, a reward can name
                        // another webbox row — skip those rows.
                        if (rewardItem != null && rewardItem.Icon != null)
                        {
                            iconRes = rewardItem.IconResource;
                            break;
                        }
                    }
                }

                if (iconRes == null)
                {
                    iconRes = GenericBoxIcon;
                }
            }

            // An empty resource name from a donor leaves the existing icon in place.
            if (!string.IsNullOrEmpty(iconRes))
            {
                item.SetIconResource(iconRes);
            }

            // Fires on every full parse, including repeated answers after RefreshInfo.
            InfoReceived?.Invoke(subId);
        }

        // generic crate, used when no donor resolves
        private const string GenericBoxIcon = "UI/ItemIcons/commercialset04_5_2";
    }
}
