using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace RanUnityClient.World
{
    public static class RanPatchClient
    {
        public const string DefaultBundleDir = "https://cdn.bundles.example/pc/bundles-pc/";
        public const string PrefsBundleBase = "gardevan.bundleBasePc";

        private const string ManifestLeaf = "patch-manifest.json";

        public static bool Ready { get; private set; }
        public static long TotalBytes { get; private set; }

        // Which build the manifest was cut from (empty until a manifest applied).
        public static string Build { get; private set; } = string.Empty;

        // Bytes of bundle files from patch-manifest.json (name to size).
        private static readonly Dictionary<string, long> sizeOf = new Dictionary<string, long>();

        [Serializable] private sealed class Manifest { public long totalBytes; public List<Row> files = new List<Row>(); public string build = ""; }
        [Serializable] private sealed class Row   { public string n = ""; public long s; }

        /// <summary>
        /// Unknown names and names listed with size 0 both give 0.
        /// </summary>
        public static long SizeOf(string name)
            => sizeOf.TryGetValue(name, out long s) ? s : 0;

        // Where bundles come from (a prefs override, else the CDN), always with a trailing '/'.
        public static string BundleDir
        {
            get
            {
            string o = PlayerPrefs.GetString(PrefsBundleBase, string.Empty).Trim();
            string b = o.Length > 0 ? o : DefaultBundleDir;
            return b.EndsWith("/") ? b : b + "/";
            }
        }

        // The last manifest that applied is kept in persistent data as a fallback for when the remote is down.
        private static string CacheDir  => Path.Combine(Application.persistentDataPath, "patch");
        private static string CachePath => Path.Combine(CacheDir, ManifestLeaf);

        public static IEnumerator Fetch()
        {
            // Ready is never cleared here, so the fetch runs at most once per process.
            if (Ready) yield break;

            // The timestamp query changes the URL every second, so a cache keyed on the URL cannot
            // return an older manifest.
            string url = BundleDir + ManifestLeaf + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 8;
                yield return req.SendWebRequest();
                // Only a body that Apply accepts is saved, so a failed or non-manifest response
                // never overwrites the cached copy.
                if (req.result == UnityWebRequest.Result.Success && Apply(req.downloadHandler.text, "เว็บ"))
                {
                    try { Directory.CreateDirectory(CacheDir); File.WriteAllText(CachePath, req.downloadHandler.text); }
                    catch (Exception ex) { Debug.LogWarning("[patch] เก็บ manifest ลงเครื่องไม่ได้: " + ex.Message); }
                    Ready = true;   // decided against the manifest the server just sent
                    yield break;
                }
                Debug.LogWarning($"[patch] โหลด {ManifestLeaf} ไม่ได้ ({req.result} {req.error}) - ลองใช้ตัวที่แคชไว้");
            }
            try
            {
                if (File.Exists(CachePath)) Apply(File.ReadAllText(CachePath), "แคช");
            }
            catch (Exception ex) { Debug.LogWarning("[patch] อ่าน manifest แคชไม่ได้: " + ex.Message); }

            // Set even when the cache is missing or unreadable, so one failed attempt still ends
            // the fetch.
            Ready = true;   // remember we tried, so we don't keep retrying the same result until quit
        }

        // True only for a manifest that actually described the build.
        private static bool Apply(string json, string source)
        {
            try
            {
                var m = JsonUtility.FromJson<Manifest>(json);
                // A rejected body leaves Build, TotalBytes and the size table as they were; only a
                // manifest naming a build replaces them.
                if (m == null || string.IsNullOrEmpty(m.build)) return false;   // not a patch manifest at all
                Build = m.build.Trim();
                TotalBytes = m.totalBytes;
                sizeOf.Clear();
                if (m.files != null) foreach (var row in m.files) if (!string.IsNullOrEmpty(row.n)) sizeOf[row.n] = row.s;
                Debug.Log($"[patch] manifest ({source}) build={Build} รวม {TotalBytes / 1048576f:N0} MB จาก {BundleDir}");
                return true;
            }
            catch { return false; }
        }
    }
}
