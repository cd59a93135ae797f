using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Networking;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// In-app purchase of points via StoreKit (the EP9Store native plugin).
    ///
    /// Flow:
    ///   1. Buy: EP9Store.Buy sends the product id and the account token; the
    ///      native layer runs the purchase and keeps the transaction unfinished.
    ///   2. We poll for the transaction and POST its JWS to the verify endpoint.
    ///   3. The server checks it and credits the points. Only on that answer do
    ///      we tell the store to finish the transaction.
    ///
    /// Two rules make this safe:
    ///   - A transaction is NEVER finished before the server has answered.
    ///   - A transaction that cannot reach the server is kept in a queue and
    ///     retried later while the player is logged in.
    ///
    /// The points shown per product are parsed from its id; the server decides
    /// what is actually credited.
    /// </summary>
    public sealed class RanAppleIap : MonoBehaviour
    {
        public const string ProductPrefix = "com.ep9online.game.p";
        const string VerifyUrl = "https://iap.example/api/iap/apple/verify";

        static RanAppleIap instance;
        static int available = -1;
        static readonly List<Product> products = new List<Product>();
        static float loadStartedAt;
        static long[] lastPackages;            // so we can re-ask after a timeout
        static int autoRetries;
        static string[] requestedIds = new string[0];  // what we asked Apple for
        static float autoRetryAt = -1f;                // unscaledTime to retry at
        static readonly Guid TokenNamespace = new Guid("6f8e2f6b-3c47-4f0b-9a52-0a1b7c3d9e21");
        readonly Queue<Ev> pendingTx = new Queue<Ev>();
        readonly HashSet<string> inFlight = new HashSet<string>();
        [Serializable] sealed class Ev { public string e; public string id; public string product; public string jws; public string src; public string message; public Item[] items; }
        [Serializable] sealed class Item { public string id; public string title; public string price; public double value; }
        [Serializable] sealed class Reply { public bool ok; public bool finish; public string code; public long points; public long bonus; public string message; }

        /// <summary>Points per product, parsed from the id (server re-checks anyway).</summary>
        public sealed class Product
        {
            public string Id;
            public string Title;
            public string Price;
            public long Points;
        }

        public static bool Available
        {
            get
            {
                if (Application.platform != RuntimePlatform.IPhonePlayer) return false;
                if (available < 0)
                {
                    try { available = EP9Store_Available(); }
                    catch (Exception) { available = 0; }
                }
                return available == 1;
            }
        }
        public static IReadOnlyList<Product> Products { get { return products; } }
        public static bool Busy { get; private set; }
        public static bool Loading { get; private set; }
        public static string LoadError { get; private set; }

        public static event Action ProductsChanged;
        public static event Action<string, bool> Message;

        public static void Ensure()
        {
            if (!Available || instance != null) return;
            var go = new GameObject("RanAppleIap");
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<RanAppleIap>();
            EP9Store_Start();
        }

        /// <summary>Ask the App Store for the local prices of these packages.</summary>
        public static void LoadProducts(long[] packages)
        {
            Ensure();
            if (instance == null || packages == null || packages.Length == 0) return;
            var ids = new List<string>();
            for (int i = 0; i < packages.Length; i++)
            {
                if (packages[i] > 0) ids.Add(ProductPrefix + packages[i].ToString());
            }
            requestedIds = ids.ToArray();
            lastPackages = packages;
            Loading = true;
            LoadError = null;
            loadStartedAt = Time.unscaledTime;
            EP9Store_Load(string.Join(",", ids));
        }

        /// <summary>Start the native StoreKit purchase for one package.</summary>
        public static void Buy(string productId)
        {
            Ensure();
            if (instance == null) return;
            if (string.IsNullOrEmpty(GameSession.Account))
            {
                Message?.Invoke(Tr.T("เข้าเกมก่อนแล้วค่อยซื้อพอยต์"), false);
                return;
            }
            Busy = true;
            Message?.Invoke(Tr.T("กำลังเปิดหน้าชำระเงินของ App Store..."), true);
            EP9Store_Buy(productId, TokenOf(GameSession.Account).ToString());
        }

        // ------------------------------------------------------- events

        void Update()
        {
            for (int n = 0; n < 20; n++)
            {
                string json;
                try { json = EP9Store_Poll(); }
                catch (Exception) { return; }
                if (string.IsNullOrEmpty(json)) break;
                Ev ev;
                try { ev = JsonUtility.FromJson<Ev>(json); } catch (Exception) { continue; }
                if (ev != null) OnEvent(ev);
            }

            // Apple's product list is fetched asynchronously and the request
            // can hang. Without this the shop would wait on the prices forever.
            if (Loading && Time.unscaledTime - loadStartedAt > 25)
            {
                Loading = false;
                LoadError = "timeout";
                Debug.LogWarning("[iap] products: App Store did not answer in 25 s");
                ScheduleAutoRetry();
                ProductsChanged?.Invoke();
            }

            // Time-based retry after an empty/timeout/error result.
            if (autoRetryAt >= 0 && Time.unscaledTime >= autoRetryAt && !Loading)
            {
                autoRetryAt = -1f;
                if (lastPackages != null)
                {
                    Debug.Log("[iap] products: auto retry " + autoRetries);
                    LoadProducts(lastPackages);
                    ProductsChanged?.Invoke();
                }
            }

            // Retry pending transactions once the player is logged in.
            if (pendingTx.Count > 0 && Time.unscaledTime >= nextRetryAt
                && !string.IsNullOrEmpty(GameSession.Account))
            {
                nextRetryAt = Time.unscaledTime + 30;
                for (int n = pendingTx.Count, i = 0; i < n; i++) Submit(pendingTx.Dequeue());
            }
        }

        void OnEvent(Ev ev)
        {
            switch (ev.e)
            {
                case "products":
                    Loading = false;
                    products.Clear();
                    if (ev.items != null)
                    {
                        foreach (var it in ev.items)
                        {
                            long pts = 0;
                            if (it.id != null && it.id.StartsWith(ProductPrefix, StringComparison.Ordinal)
                                && long.TryParse(it.id.Substring(ProductPrefix.Length), out pts)) { }
                            products.Add(new Product { Id = it.id, Title = it.title, Price = it.price, Points = pts });
                        }
                    }
                    var missing = new List<string>(requestedIds);
                    foreach (var pr in products) missing.Remove(pr.Id);
                    if (missing.Count > 0)
                        Debug.LogWarning("[iap] App Store did not return: " + string.Join(",", missing));
                    LoadError = products.Count == 0 ? "empty" : null;
                    if (LoadError != null) ScheduleAutoRetry(); else autoRetries = 0;
                    ProductsChanged?.Invoke();
                    break;

                case "products_error":
                    Loading = false;
                    LoadError = string.IsNullOrEmpty(ev.message) ? "error" : ev.message;
                    ScheduleAutoRetry();
                    Debug.LogWarning("[iap] products: " + ev.message);
                    ProductsChanged?.Invoke();
                    break;

                case "tx":
                    Message?.Invoke(Tr.T("ชำระเงินแล้ว กำลังเติมพอยต์..."), true);
                    if (string.IsNullOrEmpty(GameSession.Account))
                    {
                        // Not logged in right now: keep it. A transaction must
                        // never be finished before the server has seen it.
                        pendingTx.Enqueue(ev);
                        break;
                    }
                    Submit(ev);
                    break;

                case "buy_cancelled":
                    Busy = false;
                    Message?.Invoke(Tr.T("ยกเลิกการซื้อ"), false);
                    break;
                case "buy_pending":
                    // Ask-to-Buy / SCA: the charge is not settled yet. Apple
                    // will deliver it as a transaction once it is approved.
                    Busy = false;
                    Message?.Invoke(Tr.T("รายการรออนุมัติ (เช่น ขออนุญาตผู้ปกครอง) พอยต์จะเข้าเมื่ออนุมัติแล้ว"), true);
                    break;
                case "buy_error":
                    Busy = false;
                    Message?.Invoke(Tr.T("ซื้อไม่สำเร็จ ลองใหม่อีกครั้ง"), false);
                    Debug.LogWarning("[iap] buy: " + ev.message);
                    break;
            }
        }

        // ------------------------------------------------------- verify

        void Submit(Ev ev)
        {
            if (ev == null || string.IsNullOrEmpty(ev.id)) return;
            if (!inFlight.Add(ev.id)) return;       // already posting this one
            StartCoroutine(Post(ev));
        }

        IEnumerator Post(Ev ev)
        {
            string acct = GameSession.Account;
            string body = "{\"account\":\"" + Escape(acct) + "\",\"jws\":\"" + Escape(ev.jws) + "\"}";
            using (var req = new UnityWebRequest(VerifyUrl, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 30;
                yield return req.SendWebRequest();

                inFlight.Remove(ev.id);
                Busy = false;

                Reply reply = null;
                try
                {
                    if (!string.IsNullOrEmpty(req.downloadHandler.text))
                        reply = JsonUtility.FromJson<Reply>(req.downloadHandler.text);
                }
                catch (Exception) { }

                if (reply == null)
                {
                    // Could not reach or read the server: keep the transaction
                    // and try again. It is NOT finished, so nothing is lost.
                    pendingTx.Enqueue(ev);
                    nextRetryAt = Time.unscaledTime + 30;
                    Message?.Invoke(Tr.T("ชำระเงินแล้ว แต่ยังติดต่อระบบเติมพอยต์ไม่ได้ ระบบจะลองใหม่อัตโนมัติ พอยต์ไม่หาย"), false);
                    yield break;
                }

                if (reply.finish)
                {
                    // The server accepted (or has already credited) it: safe to
                    // tell StoreKit it is done. Only now.
                    EP9Store_Finish(ev.id);
                }
                else if (reply.code == "Error" || reply.code == "UnknownProduct")
                {
                    // Server-side hiccup: leave it unfinished so it comes back.
                    pendingTx.Enqueue(ev);
                    nextRetryAt = Time.unscaledTime + 60;
                }

                if (!string.IsNullOrEmpty(reply.message))
                    Message?.Invoke(ShownMessage(reply), reply.ok);

                // Refresh the balance shown in the shop after a credit.
                if (reply.ok) RanItemMallClient.SendBalanceReq();
            }
        }

        static string ShownMessage(Reply r)
        {
            if (Tr.IsThai) return r.message;
            switch (r.code)
            {
                case "Credited":
                    return r.bonus > 0 ? Tr.F("เติมสำเร็จ {0:N0} พอยต์ + โบนัส {1:N0}", r.points, r.bonus)
                                       : Tr.F("เติมสำเร็จ {0:N0} พอยต์", r.points);
                case "Sandbox":
                    return Tr.F("รายการทดสอบ: ได้พ้อยล็อค {0:N0} (ไม่ใช่เงินจริง)", r.points);
                default:
                    return Tr.Server(r.message);
            }
        }

        static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new System.Text.StringBuilder(s.Length + 8);
            foreach (var ch in s)
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        // Name-based (v5-style) UUID of "gardevan:<account>" under TokenNamespace,
        // passed to the store as the purchase's account token.
        public static Guid TokenOf(string account)
        {
            var ns = TokenNamespace.ToByteArray();
            Swap(ns);
            var name = System.Text.Encoding.UTF8.GetBytes("gardevan:" + (account ?? string.Empty).Trim().ToLowerInvariant());
            var buf = new byte[ns.Length + name.Length];
            Buffer.BlockCopy(ns, 0, buf, 0, ns.Length);
            Buffer.BlockCopy(name, 0, buf, ns.Length, name.Length);
            byte[] hash;
            using (var sha1 = System.Security.Cryptography.SHA1.Create()) hash = sha1.ComputeHash(buf);
            var b = new byte[16];
            Array.Copy(hash, b, 16);
            b[6] = (byte)((b[6] & 0x0f) | 0x50);
            b[8] = (byte)((b[8] & 0x3f) | 0x80);
            Swap(b);
            return new Guid(b);
        }

        static void Swap(byte[] b)
        {
            var t = b[0]; b[0] = b[3]; b[3] = t;
            t = b[1]; b[1] = b[2]; b[2] = t;
            t = b[4]; b[4] = b[5]; b[5] = t;
            t = b[6]; b[6] = b[7]; b[7] = t;
        }

        static void ScheduleAutoRetry()
        {
            if (autoRetries >= 3) return;          // then leave it to the user
            autoRetries++;
            autoRetryAt = Time.unscaledTime + 4;
        }

        /// <summary>The player-facing retry: starts the backoff from zero.</summary>
        public static void RetryLoad(long[] packages)
        {
            autoRetries = 0;
            autoRetryAt = -1f;
            LoadProducts(packages);
        }

        float nextRetryAt;

        #region native

#if UNITY_IOS && !UNITY_EDITOR
        [DllImport("__Internal")] static extern int EP9Store_Available();
        [DllImport("__Internal")] static extern void EP9Store_Start();
        [DllImport("__Internal")] static extern void EP9Store_Load(string csv);
        [DllImport("__Internal")] static extern void EP9Store_Buy(string id, string token);
        [DllImport("__Internal")] static extern void EP9Store_Finish(string id);
        [DllImport("__Internal")] static extern string EP9Store_Poll();
#else
        static int EP9Store_Available() { return 0; }
        static void EP9Store_Start() { }
        static void EP9Store_Load(string csv) { }
        static void EP9Store_Buy(string id, string token) { }
        static void EP9Store_Finish(string id) { }
        static string EP9Store_Poll() { return null; }
#endif

        #endregion
    }
}
