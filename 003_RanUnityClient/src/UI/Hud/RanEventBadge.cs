/*
 * Two server messages are parsed into shared static state: a list of timed event entries, plus the
 * current quiz question with its points and kind. Each successful 9890 parse, and every 9988
 * message, raises the static Changed event. Each badge made by Create subscribes Repaint to that
 * event and unsubscribes when destroyed. Repaint drops expired entries, fills a growing pool of
 * text rows, and resizes the plate. While any entry exists, Update repaints every half second so
 * the countdowns keep moving between messages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;
using Exception = System.Exception;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Top-center stack of running server event countdowns plus the
    /// current quiz question.
    /// - 9890: nameLen:WORD, name (UTF-8), startSec:INT, durationSec:INT;
    ///   a duration of zero or less removes the event
    /// - 9988: questionLen:WORD, question (UTF-8), optional reward
    ///   points:INT, optional kind:BYTE; an empty question hides it
    /// </summary>
    public sealed class RanEventBadge : MonoBehaviour
    {
        const string SchoolWarName = "School War";

        public const uint MsgEventCountdown = 9890u;
        public const uint MsgQuizState = 9988u;

        static int quizPoints;
        static byte quizKind;
        class Entry
        {
            public string Name;
            public float StartRealtime;
            public float EndRealtime; // absolute, Time.realtimeSinceStartup scale
        }

        static readonly List<Entry> entries = new List<Entry>();
        // Quiz question shown on the first row; cleared by an empty push.
        static string quizQuestion = string.Empty;

        static event Action Changed;

        /// <summary>
        /// Returns false only for other message types, so a caller can try other handlers. Both
        /// known types return true, even when the payload fails to parse.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType == MsgQuizState)
            {
                try
                {
                    // A payload shorter than 2 bytes, or a length past the buffer end, throws and
                    // is caught below. The length checks that follow never throw. With len = 5,
                    // points are read only when p.Length >= 11, and kind only when it is >= 12.
                    ushort len = BitConverter.ToUInt16(p, 0);
                    quizQuestion = Encoding.UTF8.GetString(p, 2, len);
                    // Reward points trail the question; an absent tail is
                    // no reward.
                    quizPoints = p.Length >= 2 + len + 4
                        ? BitConverter.ToInt32(p, 2 + len) : 0;
                    // 0 math (answerless), 1 title-guess (typed)
                    quizKind = p.Length >= 2 + len + 5
                        ? p[2 + len + 4] : (byte)0;
                }
                catch (Exception ex)
                {
                    quizQuestion = string.Empty;
                    Debug.LogWarning("[eventbadge] bad 9988: " + ex.Message);
                }
                // Fires even after a parse failure, so a cleared question also removes its row.
                Changed?.Invoke();
                return true;
            }
            if (msgType != MsgEventCountdown) return false;
            try
            {
                int o = 0;
                // Fields are read back to back. With nameLen = 10, the name spans bytes 2 to 11,
                // startSec sits at 12 and durationSec at 16, so 20 bytes are needed. A shorter
                // buffer throws before any entry is changed.
                ushort nameLen = BitConverter.ToUInt16(p, o); o += 2;
                string name = Encoding.UTF8.GetString(p, o, nameLen); o += nameLen;
                int startSec = BitConverter.ToInt32(p, o); o += 4;
                int durationSec = BitConverter.ToInt32(p, o);

                // Removing by name first means a resent event replaces its old entry, and two
                // entries never share a name. A duration of zero or less only removes.
                entries.RemoveAll(e => e.Name == name);
                if (durationSec > 0)
                {
                    // Times become absolute on receipt. With now = 100, startSec = 30 and
                    // durationSec = 600, the entry starts at 130 and ends at 730. A negative
                    // startSec means the event is already running.
                    float now = Time.realtimeSinceStartup;
                    entries.Add(new Entry
                    {
                        Name = name,
                        StartRealtime = now + startSec,
                        EndRealtime = now + startSec + durationSec,
                    });
                }
                Changed?.Invoke();
            }
            catch (Exception ex) { Debug.LogWarning("[eventbadge] bad 9890: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Build must run before the first Repaint can do anything, because Repaint returns early
        /// while root is null.
        /// </summary>
        public static RanEventBadge Create(RectTransform parent)
        {
            var go = new GameObject("RanEventBadge", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var badge = go.AddComponent<RanEventBadge>();
            badge.Build(go.GetComponent<RectTransform>());
            return badge;
        }

        RectTransform root;
        Image back;
        readonly List<Text> lines = new List<Text>();
        Font font;

        static readonly Color PlateBack = new Color(0.05f, 0.055f, 0.07f, 0.88f);
        static readonly Color PlateEdge = new Color(0.55f, 0.57f, 0.62f, 1f);
        static readonly Color NameInk = new Color(1f, 0.84f, 0.42f);
        static readonly Color TimeInk = new Color(0.88f, 0.92f, 0.97f);
        // Pip color of a running event.
        static readonly Color LiveInk = new Color(0.98f, 0.45f, 0.4f);

        void Build(RectTransform rt)
        {
            root = rt;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -8f);
            rt.sizeDelta = new Vector2(320f, 38f);

            font = RanFont.Main
                ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            var bgGo = new GameObject("Back", typeof(RectTransform), typeof(Image));
            bgGo.transform.SetParent(rt, false);
            var bgRt = bgGo.GetComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero; bgRt.offsetMax = Vector2.zero;
            back = bgGo.GetComponent<Image>();
            back.color = PlateBack;
            back.raycastTarget = false;
            RanPartyWindowParts.Outline(bgRt, PlateEdge);

            // The plate starts hidden. Repaint shows it only when there is at least one row.
            rt.gameObject.SetActive(false);
            Changed += Repaint;
            Repaint();
        }

        /// <summary>
        /// Without this, the static event would keep calling Repaint on a destroyed badge.
        /// </summary>
        void OnDestroy() => Changed -= Repaint;

        void Update()
        {
            if (entries.Count == 0) return;
            // A countdown ticks even when no message arrives - repaint
            // every half-second so seconds roll visibly.
            const float tick = 0.5f;
            // nextPaint starts at zero, so the first Update with entries repaints at once.
            if (Time.realtimeSinceStartup < nextPaint) return;
            nextPaint = Time.realtimeSinceStartup + tick;
            Repaint();
        }
        float nextPaint;

        /// <summary>
        /// A reused scratch list. It is filled and read within a single Repaint, so sharing it
        /// between instances is harmless.
        /// </summary>
        static readonly List<Entry> shown = new List<Entry>();

        void Repaint()
        {
            if (root == null) return;
            float now = Time.realtimeSinceStartup;
            // Apart from Handle, this is the only place entries leave the list, so an expired
            // event lingers until the next repaint.
            entries.RemoveAll(e => now >= e.EndRealtime);

            // The School War countdown is not shown on map 222.
            shown.Clear();
            bool school = GameSession.MapId == 222;
            foreach (var entry in entries)
                if (!school || entry.Name != SchoolWarName) shown.Add(entry);

            // The quiz question occupies the first row.
            bool quiz = !string.IsNullOrEmpty(quizQuestion);
            int total = shown.Count + (quiz ? 1 : 0);

            bool show = total > 0;
            if (root.gameObject.activeSelf != show)
                root.gameObject.SetActive(show);
            if (!show) return;

            while (lines.Count < total) lines.Add(MakeLine(lines.Count));
            for (int i = 0; i < lines.Count; i++)
            {
                bool used = i < total;
                lines[i].gameObject.SetActive(used);
                if (!used) continue;
                if (quiz && i == 0)
                {
                    // Kind 1 gets the typed-answer label. Any other kind gets the math label, and
                    // the question gets " = ?" appended. Points appear only when above zero.
                    bool title = quizKind == 1;
                    lines[i].text = "<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(NameInk) + ">" + (title ? Tr.T("ตอบคำถาม") : Tr.T("คณิตคิดไว")) + "</color>  " + quizQuestion + (title ? string.Empty : " = ?") + (quizPoints > 0 ? Tr.F("  ({0:N0} พ้อย)", quizPoints) : string.Empty);
                    lines[i].color = TimeInk;
                    continue;
                }
                // When the quiz takes row 0, row i shows shown[i - 1].
                var entry = shown[quiz ? i - 1 : i];
                if (now < entry.StartRealtime)
                {
                    // The cast truncates, so 125.7 seconds gives 125, shown as 2:05. Mathf.Max
                    // keeps a late frame from going negative.
                    int wait = Mathf.Max(0, (int)(entry.StartRealtime - now));
                    lines[i].text = "<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(NameInk) + ">" + Tr.Server(entry.Name) + "</color>" +
                                    Tr.F("  เริ่มใน {0}:{1:00}", wait / 60, wait % 60);
                    lines[i].color = TimeInk;
                }
                else
                {
                    // Counts down to EndRealtime the same way once the start time has passed, and
                    // adds the live pip.
                    int remain = Mathf.Max(0, (int)(entry.EndRealtime - now));
                    lines[i].text = "<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(LiveInk) + ">●</color> " +
                                    "<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(NameInk) + ">" + Tr.Server(entry.Name) + "</color>" +
                                    Tr.F("  เหลือ {0}:{1:00}", remain / 60, remain % 60);
                    lines[i].color = TimeInk;
                }
            }

            // A quiz question widens the plate with its length, up to a cap.
            float want = quiz ? Mathf.Max(Width, 40f + quizQuestion.Length * 11f) : Width;
            // Height is 26 per row plus 12, the padding on top and bottom. Two rows give 64.
            root.sizeDelta = new Vector2(Mathf.Min(want, 760f), total * RowH + 12f);
            foreach (UnityEngine.UI.Text l in lines)
                l.rectTransform.sizeDelta = new Vector2(root.sizeDelta.x - 12f, RowH);
        }

        const float Width = 320f, RowH = 26f, Pad = 6f;

        Text MakeLine(int index)
        {
            var go = new GameObject("Line" + index, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(root, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Row i sits 6 + 26 × i below the plate's top edge, 6 in from the left.
            rt.anchoredPosition = new Vector2(Pad, -(Pad + index * RowH));
            rt.sizeDelta = new Vector2(Width - Pad * 2f, RowH);

            var text = go.GetComponent<Text>();
            text.font = font;
            text.fontSize = 18;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = TimeInk;
            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            // A short, hard drop shadow keeps the text readable.
            var back = go.AddComponent<Shadow>();
            back.effectColor = new Color(0f, 0f, 0f, 0.9f);
            back.effectDistance = new Vector2(1.2f, -1.2f);
            return text;
        }
    }
}
