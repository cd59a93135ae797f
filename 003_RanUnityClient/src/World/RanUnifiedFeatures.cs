/*
 * Keeps the client side of map transport. RanTransportClient.Handle takes incoming network
 * messages and decodes move results, the last-call point, and the bus and taxi station lists into
 * static state, then raises events for the UI. Its sender methods run local limit checks before
 * writing request packets through NetworkManager. Bus and taxi lists are parsed in full before
 * LastBus or LastTaxi is replaced, so a cut-off payload leaves the previous list in place and
 * raises no event. RanTravelPass scans GameSession.Bag for the pass with the most time left,
 * RanTwinCoinIcon1122 adds one icon entry to a caller's table, and RanUnfocusedThrottle lowers
 * targetFrameRate on desktop while the window lacks focus.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;
namespace RanUnityClient.World
{
/// <summary>
/// RanTransportClient — ระบบเคลื่อนย้ายระหว่างแมพ
/// ครบ 4 รายการ:
///   1. NET_MSG_MOVEMAP_RESULT_FB (ENMOVEMAP_TYPE × ENMOVEMAP_FB) — ผล teleport/recall/bus/taxi
///   2. NET_MSG_LASTCALL_UPDATE (MapID + Position) — ตำแหน่ง last-call
///   3. NET_MSG_BUS_STATIONS → NPC gaeaId + รายการ village/stop ของรถบัส
///   4. NET_MSG_TAXI_STATIONS → cardid/basicCharge/map+station table
/// </summary>
public static class RanTransportClient
{
    // ENMOVEMAP_TYPE
    public const int MoveTeleport = 0, MoveRecall = 1, MoveBus = 2, MoveTaxi = 3;

    // ENMOVEMAP_FB
    public const int MoveFbOk = 0, MoveFbFail = 1, MoveFbItem = 2, MoveFbCondition = 3,
                     MoveFbNotLastCall = 4, MoveFbPkLevel = 5, MoveFbJoinCon = 6,
                     MoveFbImmovable = 7, MoveFbInstantMap = 8;

    // ENEMBUS_TAKE_FB
    public const int BusFail = 0, BusOk = 1, BusTicket = 2, BusCondition = 3, BusPkLevel = 4;
    // ENEMTAXI_TAKE_FB
    public const int TaxiFail = 0, TaxiOk = 1, TaxiTicket = 2, TaxiMoney = 3, TaxiCondition = 4,
                     TaxiMapFail = 5, TaxiStationFail = 6, TaxiNpcFail = 7;
    public const int DrugCallSchool = 8, DrugCallRegen = 9, DrugCallLastCall = 10, DrugCallTeleport = 14;

    /// <summary>(MoveType ENMOVEMAP_TYPE, Fb ENMOVEMAP_FB) — สถานะ map-transport ครั้งล่าสุด</summary>
    public static event Action<int, int> MoveResult;
    /// <summary>พิกัด/แมพของ last-call point เปลี่ยน</summary>
    public static event Action LastCallChanged;

    /// <summary>
    /// Starts at -1, so HasLastCall stays false until a well-formed NET_MSG_LASTCALL_UPDATE
    /// arrives; a negative map id sent by the server also reads as no last-call point.
    /// </summary>
    public static int LastCallMap { get; private set; } = -1;
    public static Vector3 LastCallPos { get; private set; }
    public static bool HasLastCall { get { return LastCallMap >= 0; } }

    // ---- BusStationList ----
    public sealed class BusStop { public int StationId; public string Name = ""; }
    public sealed class BusVillage
    {
        public int MapId;               // map id ของ village
        public string MapName = "";     // ชื่อ map
        public List<BusStop> Stops = new List<BusStop>();
    }
    public sealed class BusList
    {
        public int NpcGaeaId;           // gaeaId ของ NPC รถบัส
        public List<BusVillage> Villages = new List<BusVillage>();
    }
    /// <summary>รายการรถบัสล่าสุดจาก NPC ที่คุย</summary>
    public static event Action<BusList> BusStationsReceived;
    /// <summary>
    /// Null until the first bus payload that parses completely; each later complete payload
    /// replaces it whole rather than merging into it.
    /// </summary>
    public static BusList LastBus { get; private set; }

    // ---- TaxiStationList ----
    public sealed class TaxiStation
    {
        public int StationIdx;          // m_wStationID
        public int MapCharge;           // GetMapCharge()
        public string Name = "";        // GetName()
        public int NpcMid, NpcSid;      // GetNpcMID/GetNpcSID
    }
    /// <summary>
    /// MapIdx and MapId are read as two separate ints; TaxiReq takes an index argument, not a map
    /// id.
    /// </summary>
    public sealed class TaxiMap            { public int MapIdx, MapId; public string MapName = ""; public List<TaxiStation> Stations = new List<TaxiStation>(); }
    public sealed class TaxiList           { public long CardGuid; public int BasicCharge; public List<TaxiMap> Maps = new List<TaxiMap>(); }
    /// <summary>รายการ taxi stops/map ล่าสุด (NET_MSG_TAXI_STATIONS)</summary>
    public static event Action<TaxiList> TaxiStationsReceived;
    /// <summary>
    /// Null until the first complete taxi payload; CardGuid here is the value the server sent back,
    /// read as 8 bytes.
    /// </summary>
    public static TaxiList LastTaxi { get; private set; }

    /// <summary>
    /// Returns true for all four transport message types even when the payload is too short or
    /// malformed, so the caller counts them as consumed; it returns false only for other types,
    /// which leaves them to other handlers.
    /// </summary>
    public static bool Handle(uint msgType, byte[] payload)
    {
        switch ((NetMsgType)msgType)
        {
            case NetMsgType.NET_MSG_MOVEMAP_RESULT_FB:
                // The two leading bytes are widened to int as move type and feedback code;
                // ResultText reads the second against the bus or taxi codes when the first is
                // MoveBus or MoveTaxi.
                if (payload != null && payload.Length >= 2)
                    MoveResult?.Invoke(payload[0], payload[1]);
                return true;
            case NetMsgType.NET_MSG_LASTCALL_UPDATE:
                HandleLastCall(payload);
                return true;
            case NetMsgType.NET_MSG_BUS_STATIONS:
                HandleBus(payload);
                return true;
            case NetMsgType.NET_MSG_TAXI_STATIONS:
                HandleTaxi(payload);
                return true;
            default:
                return false;
        }
    }

    private static void HandleLastCall(byte[] p)
    {
        // Needs 16 bytes: an int map id at 0 and three floats at 4, 8 and 12. Bytes past 16 are
        // ignored, and a shorter payload keeps the old point and raises no event.
        if (p == null || p.Length < 16) return;   // int MapID + Vector3
        LastCallMap = BitConverter.ToInt32(p, 0);
        LastCallPos = new Vector3(BitConverter.ToSingle(p, 4), BitConverter.ToSingle(p, 8), BitConverter.ToSingle(p, 12));
        LastCallChanged?.Invoke();
    }

    private static void HandleBus(byte[] p)
    {
        int o = 0;
        var list = new BusList();
        // Offset o advances through the Read helpers, and any read past the end returns at once,
        // dropping the partial list. The layout is an int gaeaId and an int village count; each
        // village then has an int map id, a string name and an int stop count, and each stop an
        // int id and a string name.
        if (!ReadInt(p, ref o, out list.NpcGaeaId) || !ReadInt(p, ref o, out int n)) return;
        // A zero or negative count gives an empty village list; a count larger than the data only
        // makes a later read fail and return.
        for (int i = 0; i < n; i++)
        {
            var v = new BusVillage();
            if (!ReadInt(p, ref o, out v.MapId) || !ReadStr(p, ref o, out v.MapName) || !ReadInt(p, ref o, out int m)) return;
            for (int j = 0; j < m; j++)
            {
                var s = new BusStop();
                if (!ReadInt(p, ref o, out s.StationId) || !ReadStr(p, ref o, out s.Name)) return;
                v.Stops.Add(s);
            }
            list.Villages.Add(v);
        }
        // Published only after every village and stop has been read, so listeners never see a
        // half-built list.
        LastBus = list;
        BusStationsReceived?.Invoke(list);
    }

    private static void HandleTaxi(byte[] p)
    {
        int o = 0;
        var list = new TaxiList();
        // The layout is an 8-byte card guid, an int basic charge and an int map count. Each map
        // then holds an int index, an int map id, a string name and an int station count, and each
        // station an int index, an int charge, a string name and two NPC ints. Any short read
        // abandons the whole list.
        if (!ReadLong(p, ref o, out list.CardGuid) || !ReadInt(p, ref o, out list.BasicCharge) || !ReadInt(p, ref o, out int maps)) return;
        for (int i = 0; i < maps; i++)
        {
            var m = new TaxiMap();
            if (!ReadInt(p, ref o, out m.MapIdx) || !ReadInt(p, ref o, out m.MapId) || !ReadStr(p, ref o, out m.MapName) || !ReadInt(p, ref o, out int stations)) return;
            for (int j = 0; j < stations; j++)
            {
                var s = new TaxiStation();
                if (!ReadInt(p, ref o, out s.StationIdx) || !ReadInt(p, ref o, out s.MapCharge) || !ReadStr(p, ref o, out s.Name) || !ReadInt(p, ref o, out s.NpcMid) || !ReadInt(p, ref o, out s.NpcSid)) return;
                m.Stations.Add(s);
            }
            list.Maps.Add(m);
        }
        // As with the bus list, LastTaxi and the event change only after a complete parse.
        LastTaxi = list;
        TaxiStationsReceived?.Invoke(list);
    }

    // ---------- senders ----------

    /// <summary>NET_MSG_INVEN_TELEPORT_REQ — การ์ดเคลื่อนย้าย</summary>
    public static void Teleport(long cardGuid)
    {
        // ItemLimited shows its own notice, so a blocked teleport sends nothing and returns to the
        // caller without any other signal.
        if (ItemLimited(51)) return;
        Send(NetMsgType.NET_MSG_INVEN_TELEPORT_REQ, new RanVehicleClient.Writer().Long(cardGuid).ToArray());
    }

    /// <summary>NET_MSG_INVEN_RECALL_REQ — สกรอลล์ย้อนความทรงจำ</summary>
    public static void Recall(long scrollGuid)
    {
        if (ItemLimited(4)) return;
        Send(NetMsgType.NET_MSG_INVEN_RECALL_REQ, new RanVehicleClient.Writer().Long(scrollGuid).ToArray());
    }

    /// <summary>
    /// Checks run in a fixed order: the map's block list for this item type, then the battlefield
    /// flag, then the stun timer. The first check that applies shows one notice and returns true,
    /// so the player sees a single notice.
    /// </summary>
    private static bool ItemLimited(int itemTypeId)
    {
        if (RanMapCatalog.IsBlockDrugItem(GameSession.MapId, itemTypeId))
        {
            RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเท็มนี้ใช้ไม่ได้ในพื้นที่นี้"));
            return true;
        }
        if (RanCtfWarClient.InBattleField)
        {
            RanHudMobile.Instance?.ShowNotice(
                Tr.T("School War: ในสนามรบห้ามใช้การ์ด/ม้วนเคลื่อนย้าย"));
            return true;
        }
        // Mathf.CeilToInt rounds up, so 2.3 seconds left shows as 3 and 0.1 shows as 1; zero or
        // negative means no stun.
        float stun = RanBuffClient.StunSecondsLeft;
        if (stun > 0f)
        {
            RanHudMobile.Instance?.ShowNotice(
                Tr.F("ติดสตั้นจากสกิล ใช้การ์ด/ม้วนเคลื่อนย้ายไม่ได้อีก {0} วินาที",
                     Mathf.CeilToInt(stun)));
            return true;
        }
        return false;
    }

    /// <summary>
    /// NET_MSG_TRAVEL_PASS_USE — ตั๋วเดินทาง:
    ///   1=INSTANT_START
    ///   2=INSTANT_LASTPOS
    ///   3=INSTANT_FRIEND
    ///   4=INSTANT_TAXICENTER
    ///   5=INSTANT_LOCKERCENTER
    /// </summary>
    public static void TravelPassUse(long passGuid, byte mode)
    {
        // Modes 1 and 2 get the same checks as Recall, and mode 4 the same as TaxiOpen and
        // TaxiReq; modes 3 and 5 and any other byte skip the local checks and are sent as given.
        if (mode == 1 || mode == 2)
        {
            if (ItemLimited(4)) return;
        }
        if (mode == 4 && ItemLimited(54)) return;
        Send(NetMsgType.NET_MSG_TRAVEL_PASS_USE,
             new RanVehicleClient.Writer().Long(passGuid).Byte(mode).ToArray());
    }

    /// <summary>NET_MSG_BUS_REQ — เลือกจุดลงรถบัส; npcGaeaId มาจาก server event (LastBus)</summary>
    public static void BusReq(int npcGaeaId, int stationId)
    {
        // Unlike the teleport, recall and taxi senders, this one runs no ItemLimited checks before
        // sending.
        Send(NetMsgType.NET_MSG_BUS_REQ,
             new RanVehicleClient.Writer().Int(npcGaeaId).Int(stationId).ToArray());
    }

    /// <summary>NET_MSG_TAXI_OPEN — เปิดหน้าต่าง taxi; server ตอบ NET_MSG_TAXI_STATIONS</summary>
    public static void TaxiOpen(long cardGuid)
    {
        if (ItemLimited(54)) return;
        Send(NetMsgType.NET_MSG_TAXI_OPEN, new RanVehicleClient.Writer().Long(cardGuid).ToArray());
    }

    /// <summary>NET_MSG_TAXI_REQ — เลือกจุดลงมอเตอร์ไซค์ (mapIdx/stationIdx 0-based)</summary>
    public static void TaxiReq(long cardGuid, int mapIdx, int stationIdx)
    {
        // The checks run again here as well as in TaxiOpen, so a stun or battlefield entry that
        // starts after the window opens still blocks the request.
        if (ItemLimited(54)) return;
        Send(NetMsgType.NET_MSG_TAXI_REQ,
             new RanVehicleClient.Writer().Long(cardGuid).Int(mapIdx).Int(stationIdx).ToArray());
    }

    /// <summary>
    /// With no NetworkManager instance the request is dropped without a notice or an error.
    /// </summary>
    private static void Send(NetMsgType type, byte[] body)
    {
        var nm = NetworkManager.Instance;
        if (nm == null) return;
        nm.SendData(PacketHandler.CreatePacket((uint)type, body));
    }

    /// <summary>ข้อความผลการเคลื่อนย้าย (ENMOVEMAP_FB / bus / taxi)</summary>
    public static string ResultText(int moveType, int fb)
    {
        // Bus and taxi use their own code tables, where 1 means success and 0 failure. The default
        // branch covers teleport, recall and any unknown move type and uses the ENMOVEMAP codes,
        // where 0 is success. Example: (MoveBus, 1) gives the EMBUS_TAKE_OK text, but
        // (MoveTeleport, 1) is MoveFbFail and falls to the generic failure text.
        switch (moveType)
        {
            case MoveBus:
                switch (fb)
                {
                    case BusOk:        return RanGameText.Get("EMBUS_TAKE_OK");
                    case BusTicket:    return RanGameText.Get("EMBUS_TAKE_TICKET");
                    case BusCondition: return RanGameText.Get("EMBUS_TAKE_CONDITION");
                    case BusPkLevel:   return RanGameText.Get("EMBUS_TAKE_PK_LEVEL");
                    default:           return RanGameText.Get("EMBUS_TAKE_FAIL");
                }
            case MoveTaxi:
                switch (fb)
                {
                    case TaxiOk:         return RanGameText.Get("EMTAXI_TAKE_OK");
                    case TaxiTicket:     return RanGameText.Get("EMTAXI_TAKE_TICKET");
                    case TaxiMoney:      return RanGameText.Get("EMTAXI_TAKE_MONEY");
                    case TaxiCondition:  return RanGameText.Get("EMTAXI_TAKE_CONDITION");
                    case TaxiMapFail:    return RanGameText.Get("EMTAXI_TAKE_MAPFAIL");
                    case TaxiStationFail:return RanGameText.Get("EMTAXI_TAKE_STATIONFAIL");
                    case TaxiNpcFail:    return RanGameText.Get("EMTAXI_TAKE_NPCFAIL");
                    default:             return RanGameText.Get("EMTAXI_TAKE_FAIL");
                }
            default:
                switch (fb)
                {
                    // Success yields an empty string rather than a message.
                    case MoveFbOk:            return "";   // สำเร็จ
                    case MoveFbItem:          return Tr.T("ไม่พบไอเท็ม");
                    case MoveFbCondition:     return Tr.T("ไม่สามารถใช้ได้ในสถานะนี้");
                    case MoveFbNotLastCall:   return Tr.T("ยังไม่มีตำแหน่งสำหรับการย้อนกลับ");
                    case MoveFbPkLevel:       return Tr.T("ค่า PK สูงเกินไป");
                    case MoveFbJoinCon:       return Tr.T("ไม่ผ่านเงื่อนไขของแมพปลายทาง");
                    case MoveFbImmovable:     return Tr.T("แมพนี้ไม่อนุญาตให้ย้อนกลับ");
                    case MoveFbInstantMap:    return Tr.T("ตำแหน่งย้อนกลับอยู่ในแมพที่ไม่มีอยู่แล้ว");
                    default:                  return Tr.T("ไม่สามารถเคลื่อนย้ายได้");
                }
        }
    }

    /// <summary>
    /// The bounds check comes before BitConverter so a short payload returns false instead of
    /// throwing; on failure v is 0 and at is unchanged. BitConverter reads in host byte order.
    /// </summary>
    private static bool ReadInt(byte[] p, ref int at, out int v)
    {
        v = 0;
        if (p == null || at + 4 > p.Length) return false;
        v = BitConverter.ToInt32(p, at); at += 4; return true;
    }

    private static bool ReadLong(byte[] p, ref int at, out long v)
    {
        v = 0;
        // Same rule as ReadInt with 8 bytes; at moves only on success.
        if (p == null || at + 8 > p.Length) return false;
        v = BitConverter.ToInt64(p, at); at += 8; return true;
    }

    /// <summary>สตริง uint16 length-prefixed UTF-8</summary>
    private static bool ReadStr(byte[] p, ref int at, out string v)
    {
        v = string.Empty;
        if (p == null || at + 2 > p.Length) return false;
        // Example: bytes 03 00 61 62 63 at offset 0 give len 3 on a little-endian host, v "abc"
        // and at 5. A length that runs past the end returns false with at already moved by 2; the
        // callers abandon the parse on false.
        int len = BitConverter.ToUInt16(p, at); at += 2;
        if (at + len > p.Length) return false;
        // A zero length leaves v empty and consumes only the 2 prefix bytes.
        if (len > 0) { v = System.Text.Encoding.UTF8.GetString(p, at, len); at += len; }
        return true;
    }
}

/// <summary>
/// ตั๋วเดินทาง: ตรวจว่าเป็น pass และเวลาที่เหลือ
/// </summary>
public static class RanTravelPass
{
    public const byte ModeStart = 1;
    public const byte ModeLastCall = 2;
    public const byte ModeFriend = 3;
    public const byte ModeTaxi = 4;
    public const byte ModeLocker = 5;

    public static bool IsPass(GameSession.OwnedItem it) => RanItemTable.IsTravelPassId(it.MainId, it.SubId);

    public static long RemainingSeconds(GameSession.OwnedItem it)
    {
        // Items that aren't passes, or that have no birth time, report 0 and so never count as
        // valid in FindValid.
        if (!IsPass(it) || it.BornTime <= 0) return 0;
        RanItemTable.Item def = RanItemTable.Get(it.MainId, it.SubId);
        if (def == null || !def.IsTimeLimit || def.TimeLimitSec <= 0) return 0;
        // Expiry is birth time plus the item's limit plus any extension, all in Unix seconds
        // because it is compared with UtcNow. Example: born 1000, limit 3600 and extension 600
        // give end 5200; at now 5000 the method returns 200, and at 5300 it returns 0.
        long end = it.BornTime + def.TimeLimitSec + it.PeriodEx;
        long left = end - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return left > 0 ? left : 0;
    }

    /// <summary>
    /// Returns the bag item with the most seconds left. Because best starts at 0, expired and
    /// non-pass items never win; ties keep the earlier item, and null means no usable pass.
    /// </summary>
    public static GameSession.OwnedItem? FindValid()
    {
        GameSession.OwnedItem? found = null;
        long best = 0;
        foreach (GameSession.OwnedItem it in GameSession.Bag)
        {
            long r = RemainingSeconds(it);
            if (r > best)
            {
                best = r;
                found = it;
            }
        }

        return found;
    }
}

/// <summary>
/// ไอคอน Twin Coin (item 1122) สำหรับ RanIconCache
/// </summary>
public static class RanTwinCoinIcon1122
{
    public const string TwinCoin = "UI/ItemIcons/c1122_twin_coin";

    /// <summary>twin_coin.png (base64)</summary>
    private const string TwinCoinPng = "iVBORw0KGgoAAAANSUhEUgAAACMAAAAjCAYAAAAe2bNZAAANMElEQVR42s2YeXRUVbbGf7eGJJWqSqUyVuaJEDCBEGRGIIQwySgyOTYooqI4PAGhbVucFcGnDEI7gWKjvAgyaIsEGggQGQMmDJKQhAQyk7EqNd973h8VTF73/2/1XWuvc4d11/nWt7/z7bOPBAj+Qy4NwJR7/sqaD1ai1crIQoNQy3g9Cl5FIAR43NDp9CBpPQgh43EpKC4ZGS8eyYukeEGW8coCkEEoeGUQQiAhIysqhKIgSQqKEHi8Ehq1gkqRcSsaNq79GxfKvkECxKVCwf0PjCImxQ9Jkv4NsRDij/FOKIryx/iv93dCluV/e/ev3zQqC39etZEnlwz3MaM3uohJ8WPalNlIksqHQAKVSg1CxuGWCLLY8LSYcDgdENKIrUIhwm8sGcOjyf/lLEtWjOLMbiNvbZ9NfHobibpcAqLsOBpDaa6343Jc51p5OU6PRKhBRUCAEVNIBEXFp/GTHN1psrpkJElClhVUalCpVIBAKDI6vYmQeCun8utYOHEph04cp7FKxiBieezVcfz3R3u5WFjPByuPsHrFY7R3fkqIJYDSAoV/bD9LR/RqoqNlJPddjBgyElkViF9gAIEBAWi1ARQVn8bmaO0G025zI0mSL4SE1+MiKDgMXUQrJwp/ZrrpGbKzRnLq4hH0/hEMjZuEOSyQQwdKmTllBA8tzEXn1vPNzgLikkxUl7hJzjKw+ZH7+GxLFIdLdjPu/kqGZvXjt1NtCFQoisDlsgHg8HR2g5E9zj/0ISseQsNjaXAU0/qri2DHYH4tvExsTDJW2pj7YDrxKTGo/cHR7KXTDjaXFXOSiodfHIjHZqdxSC178n5Brkgle1QfyhuGkJ9/nfLKH5g5Pperv7l96VZ1SaJr1AC4vT6EQvYQkayjrPo4NcW3iQ6ajJ9Wh9Zfzdx5YzDHQ21lBx++uYffzjhQvH7YnQ6alBrkoEsE2eIYNTyTBxbmsHLZYxQWlqHT2pkzPYLKqqXknz3IuxXbWbrwfuqvG2jr8M3rslm7wTidPmZUWj1HTh0mPjCO6UPfY+f+n1i8tD/DhmXQ0mrlzSe+57eKb5BJZ+zd40lINBAVHkVS8kTOFDRQfP0sh46dZ/fpwzzSfylPv9oPp+ShX/9eLJyzjgdz7qWkuQ9vfbiCWTOHIRwp1NXV4XLJPZiRXQA4/a6z7KF3uHTIzKlTRSx/aTJZuXG4muHRl14AWxXPPrGa++aPAuBSfju9h5hQ6TupuBjFmk0LEQpcLGjCKxT2bi1FHxTIqFlRfPb1S+TcvRwvocTHrKb+1n7CQ5sRQuDxuHuAcXoQQlB5q5Z4cxJ7qw+hS6gkKzeH80fr+fy1cqaPnce4mUnE6lIBKLl4hQt1N7h8qgWzOwp3bxunfjdQdt7OIw9No6mmjU6nm+zJvVky/Uc+2TeV0w0fIPln8LA4QWdzf66OnuWTh6T4MgPg6LQjhGD+6OeYu3g8umgXjy94kNYWGwc+b6TvYInnVk8gLTWVnQeP8/af11JX387UsSPJTpxHZq9xDAmfgMHTl4R0I6s3vUHRr2VEmRO4eK6ST/ZN5S+LDgKw7tUXKTE9z2XnDvrpHgPAq/RIk7WjAyEEO/J+IDP2T8yYMAVTRCcHv6one0IvEnNa+WWrA0PcJWxtp3l03jJMemgsBW0QaDUgnDoiVTpijdFYBg6moOFLdDYtO99uZtORJJ5dOYE3lhcwc+Ikin4KxpBowmm76hOwy9MDjM2nalv7DRJThmKJgbYWD7evw7AlEtGxMTQn29j64xGemf0StmYoLrlFlCWUtkoXna0eAowOGq2NlFxo5rlZE0msW8LR2jW889ULnD9Swd1jkxk8PBKNJojJQ+7n4Y1DQTnTVW96pMnp9dUVS1w8EfESTgVuV0HvQUaKrpynqQz2ndxPlMjG1aSm4FgJfiY7MaE6KsqruC1OIasbae1oZNUrY5i28HOi4hVy057jiv0w32+5ycmD1WSPTKO12UOfHOhlSUCluWNu7m4wqN0IIdAH6ogJS8TldmFrkvEz2NE4QyjIb+dGRQdjhg+hor4ZCTWO+hg6WqG28zSWxFgaLmQiSibSdFNi3cezQaWlrUHPjjWlzFncl7Q+MRRfrsbGdUL1EG/MJbV/PAAm/e0ezHTaURQFtUpDXJwFr0NFq9WK06Vl0vy7GJitItqoJtwCBosGs8mMVtFQWJtPoCGEQeYsNH6tXL9ZxXvP3KCpLBC1E1ShCi2VfgwcF0FYvJqKa63YPSq8EoSYdGi0BgBqm/TdYBSPkxMnTlBWVkp5WQ0alYrg4DAunqwDxUtoRADldU1UX7MTqJjQG7TcKLZTf+2fDEu/B3cLZI0N4enXEsidlMaZwmuUtF0jQlHhFyFz+WQTO9dfJTzan8zkLG5UN6I36ZHafVrxej3dYCKCG+7sGgixBNLc1EzvfgYkvZuD+3+l4BsPbc0GDp87T0o0eHQ1lF/pxNU0kX6pFr49fpENW/KovKLGGnkMdeI5BkSncexHhdCYMs4fu82FX51Exmppvd2Mtc2J2aym0Wr/Y95uZroe9p78ivqaegoO1hOWAsHhOm6UaBg6Rc3zL45h644deG0QE5yJqu85+g2Lo/QS6EU4Zr9+HDh6EDmgjXETJ6HtgB3nPmLgoMHMe7ovI+fINFULXLKLqro6nK4O3HKLT79yD2Yau3K24fVtrFt5jO83XaWtzsGU2enUNbZCeA0DYjMYO24giTmPE9wMyx6aSURICm1KC6lJMUzMzmDi5BxmpM4gzRvFfSvXk5pVgLp6GloDpGeZSIhK4PjJImI1Q7l4qgmH22cpilfuBuPxAaOfZRbfnVjCa7tiWTT5OyLi/Rl7bx+2rblMfv5vbP36CWZPH0D/hXNYteokzUcgpj4EswdiVGCxafjw3euMeGQVsenn2L5zD0n9/Vj/wQGKfnbQ2eIkNMjE2YYfCetVw5fvHvVpRla6Tc/u9G1uhsyMZNeqFu57fSRBX1r45JWjLHk7m/oqK16vht9vXuL1v8xmwYKpLFn8BoWlh4kISEFu0NKpdhAa4qJJXcSkB5KZkPwM1VdgyL0Gfr8STku9nUpDNZdrzvLRlysAqLYe8KXp/5heFzUDhqUw45UA8pZ7qT7iz5j5vdj71VnmPplJUKhg9/p6UgZFMfSeUPbvfo81W2bhb67jvjcVchc1E5Wh4kLZFj7/dAXDR8Wi9pcxSaOorb7NoHGxREYZGRP9FLtmCN6cLiguvgKAR+7ulsS8uc8KQET3iRILHnxYCCHEnk/LxLvP/yR2bigV69fsFEIIceDbGjFn0ssib8t5ochCCCFE0V4hhGwXQghRVeQWQgjh7hDi2SfWC9RJ4q/PvSuO5V8SeRuLRO0hIRyNQrjahLgr7gFhiU8QgJg57XEBCJ8hq300TR3zMJ9+uRmdtJZPvllG0vEQPt+wk5S0RJY9tY4/LZjOvPlzOX78n/zPvjxS+6SQ2DuMmr9nUFPXgKxq48wblVSXV3HXAAN7tv2A0AZx4Pt8Fs1czHcHjvJ4fDYjchZz5da3jM+dSn11FQFadbdmvB4fmM62RhY8tIjN21YQFGRm0MDRbMhbwusv/I3hGfPZvTuP9D6pjJ84ktrbjVw4V8rNn+rIyjBz/eZFohOCGDE+nBkz0gg0mDhx5hqlxVYyMozMXb6Q85e28V8fhYCwM2TgQPz1PgeWe3aUstunGZdHRijNPLb0Abb/vI73Ny9iwxs/E2WOZ+N3y/n4nR2sXbuJ338/x+YvljNt/AyMfnCzzMa1hkhModDeEMTHa78mc7SB7HsyGZ86i2eXv0xJ+zYMhhBsnTZSU2Iwh8WiQd1leqIbzJ1uWygCtxDIdTA0425uJQVSULKPvLzNZPedQ1Uh9EkawYP3prD/09PExiUxLCcBe62Bop897Nr/I/PmZPPW6pWUn4cPnzzAVSmL6SOf4NbRLJxKCRl3pRIZ2Qt/rQ6ly+xsnT2aOFmSu5xQQaPRIMsKkuIhyZxBo62YYEsyg0aPZs/l5WzftQmP083Gp5q4WnGao+cOUFXazuBJgRz8YRWxE9J4c1cpk7Nepv+gSRScqOGLfzxP39RBWKJHExAQjDrUidIhUHe10kLdg5nQQOudjQWyrCCECrVajcftITIwmQmjevP3Ix9QV+om0BCOwSi4EfgFH362GhQ3aAIp/KKdEJOeQLWOTivsK3gflfZ9esVmYgqKx2g0ExwciVfxoGr3A5XvEABAEj3AaNRd2RISICFJAqWrYHncMl7h5p70bNrjW7Hb25FMMrv3bSWtVyZCfRMdIdgcLl5d8zjp/e7GEp6DtcOJ22XFaDQTHh6LLAQoHtSSCtSgKBJ0gbhTDvCt80dFeGSc6FLP/2sYDREid+wcAQgJEGFh6QzI7INayHhRE+xvo91tRFEEkkqgUanQa610uIwoXXVEUqkw6tqxOo1dPTooXoFAAo2EpPYtCGSQJAmh3PlPQlJLqAGdvxVJEZwoqqGp/rLvfOY/5eTqfwEgV17fIe7qnAAAAABJRU5ErkJggg==";

    /// <summary>RanIconCache resolve key → PNG base64</summary>
    public static void AddTo(Dictionary<string, string> table)
    {
        // The indexer overwrites an existing key instead of throwing, so calling AddTo twice still
        // leaves one entry.
        table[TwinCoin] = TwinCoinPng;
    }
}

/// <summary>
/// ลด FPS เมื่อหน้าต่างเสียโฟกัส (desktop) และคืนค่าเดิมเมื่อกลับมาโฟกัส
/// </summary>
public sealed class RanUnfocusedThrottle : UnityEngine.MonoBehaviour
{
    public const int UnfocusedFps = 5;   // FPS ขณะหน้าต่างไม่โฟกัส

    public static RanUnfocusedThrottle Instance { get; private set; }
    public static bool IsThrottled { get; private set; }

    /// <summary>
    /// Creates at most one throttle object, kept across scene loads; on mobile platforms nothing is
    /// created and this class never changes the frame rate.
    /// </summary>
    public static void Ensure()
    {
        if (Instance != null) return;
        // mobile handles background suspend itself
        if (UnityEngine.Application.isMobilePlatform) return;
        var go = new UnityEngine.GameObject("RanUnfocusedThrottle");
        UnityEngine.Object.DontDestroyOnLoad(go);
        Instance = go.AddComponent<RanUnfocusedThrottle>();
    }

    /// <summary>
    /// The cap to return to on refocus; only Awake, Throttle and Restore read or write it.
    /// </summary>
    int focusedFps = 60;

    /// <summary>
    /// Awake runs inside AddComponent, so Instance is set before Ensure assigns it again. An
    /// uncapped rate (-1 or 0) at start is remembered as 60.
    /// </summary>
    void Awake()
    {
        Instance = this;
        focusedFps = UnityEngine.Application.targetFrameRate > 0
            ? UnityEngine.Application.targetFrameRate : 60;
    }

    /// <summary>
    /// Unity calls this with false when the window loses focus and with true when it regains it.
    /// </summary>
    void OnApplicationFocus(bool focused)
    {
        if (focused) { Restore(); return; }
        Throttle();
    }

    void Throttle()
    {
        // The guard stops a second unfocus from recording 5 as the focused cap.
        if (IsThrottled) return;
        int current = UnityEngine.Application.targetFrameRate;               // -1 Unlimited, 30, 60...
        // An uncapped current rate of -1 is not recorded, so focusedFps keeps its earlier value.
        // Example: starting uncapped stores 60 in Awake, and refocusing then sets 60 rather than
        // -1.
        if (current > 0 && current != UnfocusedFps) focusedFps = current;   // capture last focused cap
        UnityEngine.Application.targetFrameRate = UnfocusedFps;
        IsThrottled = true;
    }

    void Restore()
    {
        if (!IsThrottled) return;
        IsThrottled = false;
        // battery saver owns the frame-rate cap while dimmed
        if (RanBatterySaver.IsDimmed) return;
        // The fallback to 60 covers a focusedFps that is not positive.
        UnityEngine.Application.targetFrameRate = focusedFps > 0 ? focusedFps : 60;
    }
}
}
