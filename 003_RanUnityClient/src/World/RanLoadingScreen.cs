using System;
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// The full-screen loading cover shown while a world or the character stage is put together.
    /// A run shows the cover, does its work, waits until its ready test passes (or
    /// <see cref="MaxWaitSeconds"/> runs out), calls its done action and drops the cover. Stages
    /// report their progress through <see cref="Report"/>. A newer run takes over from an older
    /// one; the older one's done action is then never called.
    /// </summary>
    public sealed class RanLoadingScreen : MonoBehaviour
    {
        /// <summary>A ready test that has not passed after this long is given up on, so the cover never sticks.</summary>
        public static float MaxWaitSeconds = 60f;

        private static RanLoadingScreen host;
        private static int runId;

        private GameObject cover;
        private Text titleText;
        private Text stageText;
        private RectTransform barFill;
        private float shownFraction;

        /// <summary>True while the cover is up.</summary>
        public static bool IsShowing => host != null && host.cover != null && host.cover.activeSelf;

        /// <summary>Show the cover for <paramref name="title"/>, run <paramref name="atShow"/>, then wait for <paramref name="readyWhen"/>.</summary>
        public static void Run(string title, Action atShow, Func<bool> readyWhen, Action done)
            => RunAfter(null, title, atShow, readyWhen, done);

        /// <summary>Like <see cref="Run"/>, with <paramref name="first"/> run to its end before <paramref name="then"/>.</summary>
        public static void RunAfter(IEnumerator first, string title, Action then, Func<bool> readyWhen, Action done)
        {
            var h = Ensure();
            int id = Begin(h, title);
            h.StartCoroutine(h.Drive(id, first, then, readyWhen, done));
        }

        /// <summary>The cover over the character stage: its content first, then <paramref name="done"/>.</summary>
        public static void RunContent(bool stage, Action done) => RunContent(stage, null, done);

        /// <summary>
        /// The cover over the character stage. <paramref name="collect"/> lists the content the
        /// page needs; this build ships all of it locally, so the list is only reported.
        /// </summary>
        public static void RunContent(bool stage, Func<List<string>, IEnumerator> collect, Action done)
        {
            var h = Ensure();
            int id = Begin(h, Tr.T("กำลังโหลด"));
            h.StartCoroutine(h.DriveContent(id, stage, collect, done));
        }

        /// <summary>A task that runs alongside the cover and may outlive it.</summary>
        public static void StartExtra(IEnumerator task)
        {
            if (task == null) return;
            Ensure().StartCoroutine(task);
        }

        /// <summary>Progress of the current run, 0..1, with the stage being built.</summary>
        public static void Report(float fraction, string stage)
        {
            if (host == null || host.cover == null) return;
            host.shownFraction = Mathf.Clamp01(fraction);
            if (host.barFill != null) host.barFill.anchorMax = new Vector2(host.shownFraction, 1f);
            if (host.stageText != null) host.stageText.text = stage ?? string.Empty;
        }

        /// <summary>Drop the cover and any run still waiting, without calling its done action.</summary>
        public static void Release()
        {
            runId++;
            if (host == null) return;
            host.StopAllCoroutines();
            if (host.cover != null) host.cover.SetActive(false);
        }

        private static RanLoadingScreen Ensure()
        {
            if (host != null) return host;
            var go = new GameObject("RanLoadingScreen");
            DontDestroyOnLoad(go);
            host = go.AddComponent<RanLoadingScreen>();
            host.Build();
            return host;
        }

        private static int Begin(RanLoadingScreen h, string title)
        {
            runId++;
            h.titleText.text = string.IsNullOrEmpty(title) ? Tr.T("กำลังโหลด") : title;
            h.shownFraction = 0f;
            Report(0f, string.Empty);
            h.cover.SetActive(true);
            return runId;
        }

        private IEnumerator Drive(int id, IEnumerator first, Action then, Func<bool> readyWhen, Action done)
        {
            // One frame with the cover up before any work, so it is on screen while the work runs.
            yield return null;
            if (first != null) yield return first;
            if (id != runId) yield break;
            if (then != null && !Call(then, "work")) { Finish(id); yield break; }
            yield return Wait(id, readyWhen);
            if (id != runId) yield break;
            Report(1f, string.Empty);
            if (done != null) Call(done, "done");
            Finish(id);
        }

        private IEnumerator DriveContent(int id, bool stage, Func<List<string>, IEnumerator> collect, Action done)
        {
            yield return null;
            if (stage) yield return RanMapBundles.EnsureStage();
            if (collect != null)
            {
                var required = new List<string>();
                yield return collect(required);
                if (required.Count > 0)
                    Debug.Log($"[Loading] the page names {required.Count} content part(s); all are local.");
            }
            if (id != runId) yield break;
            Report(1f, string.Empty);
            if (done != null) Call(done, "done");
            Finish(id);
        }

        private IEnumerator Wait(int id, Func<bool> readyWhen)
        {
            if (readyWhen == null) yield break;
            float started = Time.realtimeSinceStartup;
            while (id == runId)
            {
                bool ready;
                try { ready = readyWhen(); }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Loading] the ready test failed; the cover drops now.\n{e}");
                    yield break;
                }
                if (ready) yield break;
                if (Time.realtimeSinceStartup - started > MaxWaitSeconds)
                {
                    Debug.LogWarning($"[Loading] still not ready after {MaxWaitSeconds:F0} s; the cover drops anyway.");
                    yield break;
                }
                yield return null;
            }
        }

        private static bool Call(Action action, string what)
        {
            try { action(); return true; }
            catch (Exception e)
            {
                Debug.LogError($"[Loading] the run's {what} step threw; the cover drops.\n{e}");
                return false;
            }
        }

        private void Finish(int id)
        {
            if (id != runId) return;
            if (cover != null) cover.SetActive(false);
        }

        private void Build()
        {
            cover = new GameObject("LoadingCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            cover.transform.SetParent(transform, false);
            var canvas = cover.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the world HUD (100) and every window.
            canvas.sortingOrder = 32000;
            var scaler = cover.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 845f);
            scaler.matchWidthOrHeight = 1f;

            var back = NewRect("Backdrop", cover.transform, typeof(Image));
            Stretch(back);
            back.GetComponent<Image>().color = new Color(0.04f, 0.05f, 0.08f, 1f);

            titleText = NewText("Title", cover.transform, 40, new Vector2(0f, 60f), new Vector2(1400f, 70f));
            stageText = NewText("Stage", cover.transform, 22, new Vector2(0f, -70f), new Vector2(1400f, 40f));
            stageText.color = new Color(0.75f, 0.78f, 0.85f);

            var bar = NewRect("Bar", cover.transform, typeof(Image));
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 0.5f);
            bar.sizeDelta = new Vector2(900f, 14f);
            bar.anchoredPosition = new Vector2(0f, -30f);
            bar.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.12f);

            barFill = NewRect("Fill", bar, typeof(Image));
            barFill.anchorMin = Vector2.zero;
            barFill.anchorMax = new Vector2(0f, 1f);
            barFill.offsetMin = barFill.offsetMax = Vector2.zero;
            barFill.GetComponent<Image>().color = new Color(0.98f, 0.78f, 0.3f, 1f);

            cover.SetActive(false);
        }

        private static RectTransform NewRect(string name, Transform parent, Type graphic)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), graphic);
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private static Text NewText(string name, Transform parent, int size, Vector2 pos, Vector2 box)
        {
            var rt = NewRect(name, parent, typeof(Text));
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = box;
            rt.anchoredPosition = pos;
            var t = rt.GetComponent<Text>();
            t.font = RanFont.Main;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.raycastTarget = false;
            return t;
        }
    }
}
