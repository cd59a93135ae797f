/*
 * Shows short-lived floating numbers for HP, MP and SP changes, each pinned to the world point
 * where the change happened. Pop creates one shared host on first use, under the root canvas with
 * the highest sorting order. It then hands the change to Push, which reuses a pooled entry or
 * builds a new one. LateUpdate ages every live entry, reprojects its world point through the main
 * camera each frame, lifts it and fades it. Entries that fade out, go behind the camera or cannot
 * be mapped are retired to the idle stack for reuse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The floating "+/- HP|MP|SP" numbers: the signed change is formatted as
    /// text and drifted upward off the world position that moved.
    /// </summary>
    /// <remarks>
    /// - <see cref="ClearAll"/> drops every live pop back into the pool.
    /// - HP, MP and SP drift on distinct lanes instead of stacking.
    /// - Each pop holds for 0.5 s, then rises with a growing speed while it fades.
    /// </remarks>
    public sealed class RanVitalPop : MonoBehaviour
    {
        /// <summary>
        /// The pop holds still for MovingDelay seconds. Then its upward speed starts at Velocity
        /// and grows by Accel per second. FadeTime is the age at which alpha reaches 0.
        /// </summary>
        private const float MovingDelay = 0.5f;
        private const float Velocity = 20f;
        private const float Accel = 30f;
        private const float FadeTime = 1.4f;

        /// <summary>
        /// Drift is measured in units for a 600-high canvas. LateUpdate multiplies it by the canvas
        /// height over this value, so a 1200-high canvas doubles it.
        /// </summary>
        private const float ReferenceHeight = 600f;

        private static readonly Color HpColor = new Color(1f, 0.42f, 0.38f);
        private static readonly Color MpColor = new Color(0.46f, 0.66f, 1f);
        private static readonly Color SpColor = new Color(0.50f, 0.95f, 0.50f);

        /// <summary>
        /// Created lazily by Pop. It stays null while no root canvas exists, and in that case pops
        /// are dropped.
        /// </summary>
        private static RanVitalPop instance;

        private RectTransform root;
        private Camera view;
        /// <summary>
        /// live holds the entries being animated. idle holds retired entries whose objects are
        /// deactivated and ready for reuse.
        /// </summary>
        private readonly List<Entry> live = new List<Entry>();
        private readonly Stack<Entry> idle = new Stack<Entry>();

        /// <summary>
        /// Any value other than Hp and Mp is treated as SP, both here and in NameOf.
        /// </summary>
        private static Color ColorOf(Pool pool)
        {
            if (pool == Pool.Hp)
            {
                return HpColor;
            }
            return pool == Pool.Mp ? MpColor : SpColor;
        }

        private static string NameOf(Pool pool)
        {
            if (pool == Pool.Hp)
            {
                return "HP";
            }
            return pool == Pool.Mp ? "MP" : "SP";
        }

        public static void Pop(Pool pool, int delta, Vector3 worldPos)
        {
            if (delta == 0)
            {
                return;
            }
            if (instance == null)
            {
                instance = Create();
                if (instance == null)
                {
                    return;
                }
            }
            instance.Push(pool, delta, worldPos);
        }

        public static void ClearAll()
        {
            if (instance == null)
            {
                return;
            }
            // Each live entry is deactivated and pushed to idle, then the list is emptied in one
            // step.
            for (int i = instance.live.Count - 1; i >= 0; i--)
            {
                instance.Retire(instance.live[i]);
            }
            instance.live.Clear();
        }

        private static RanVitalPop Create()
        {
            // Hosted first under the highest-sorted root canvas: the pops stay
            // over the terrain and under that canvas's windows.
            Canvas rootCanvas = null;
            Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (Canvas candidate in canvases)
            {
                // Only root canvases compete, and on equal sorting order the first one found is
                // kept. SetAsFirstSibling below puts the host before that canvas's other children,
                // so they draw over it.
                if (candidate != null && candidate.isRootCanvas &&
                    (rootCanvas == null || candidate.sortingOrder > rootCanvas.sortingOrder))
                {
                    rootCanvas = candidate;
                }
            }
            if (rootCanvas == null)
            {
                return null;
            }
            GameObject go = new GameObject("VitalPops", typeof(RectTransform));
            go.transform.SetParent(rootCanvas.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            // Stretched over the whole canvas so screen points map into the same area the pops are
            // placed in.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.SetAsFirstSibling();

            RanVitalPop host = go.AddComponent<RanVitalPop>();
            host.root = rt;
            return host;
        }

        private void Push(Pool pool, int delta, Vector3 worldPos)
        {
            // An idle entry whose object was destroyed is dropped, and a new one is built in its
            // place.
            Entry entry = idle.Count > 0 ? idle.Pop() : null;
            if (entry == null || entry.Rt == null)
            {
                entry = Build();
            }
            if (entry == null)
            {
                return;
            }

            float scale = RanUiScale.HudScale(Screen.width);
            entry.Anchor = worldPos;
            entry.Age = 0f;
            entry.Length = 0f;
            entry.Speed = Velocity;
            // Lane offsets keep the three kinds apart: SP sits 52 units right, MP 52 left and HP
            // centred, all scaled by the HUD scale.
            entry.LaneX = (pool == Pool.Sp ? 52f : (pool == Pool.Mp ? -52f : 0f)) * scale;
            entry.Tint = ColorOf(pool);
            // A positive change gets an explicit plus, and a negative int already prints its
            // minus. So 35 shows as "+35 HP" and -12 as "-12 MP".
            entry.Label.text = delta > 0 ? "+" + delta + " " + NameOf(pool) : delta + " " + NameOf(pool);
            entry.Label.fontSize = Mathf.Max(10, Mathf.RoundToInt(15f * scale));
            entry.Label.color = entry.Tint;
            entry.Rt.gameObject.SetActive(true);
            live.Add(entry);
        }

        /// <summary>
        /// Returns null when the host has no root, which makes Push skip the pop. The text may
        /// overflow both ways, and rich text and raycasts are off.
        /// </summary>
        private Entry Build()
        {
            if (root == null)
            {
                return null;
            }
            GameObject go = new GameObject("pop", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(root, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(220f, 26f);

            Text text = go.GetComponent<Text>();
            text.font = RanFont.Main;
            text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1.4f, -1.4f);

            return new Entry { Rt = rt, Label = text, Edge = outline };
        }

        private void Retire(Entry entry)
        {
            if (entry.Rt != null)
            {
                entry.Rt.gameObject.SetActive(false);
            }
            idle.Push(entry);
        }

        private void LateUpdate()
        {
            if (live.Count == 0)
            {
                return;
            }
            if (view == null)
            {
                view = Camera.main;
            }
            if (view == null)
            {
                ClearAll();
                return;
            }
            // The drift scales with the canvas height against a reference height.
            float design = root.rect.height;
            float factor = design > 1f ? design / ReferenceHeight : 1f;
            float dt = Time.deltaTime;
            Canvas canvas = root.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases map screen points with a null camera; other render
            // modes use the canvas's own camera.
            Camera worldCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;

            for (int i = live.Count - 1; i >= 0; i--)
            {
                Entry entry = live[i];
                entry.Age += dt;
                // Speed is raised before it is applied. By age 1.0 s the pop has risen about
                // 20*0.5 + 30*0.5*0.5/2 ≈ 13.75 reference units, and its alpha is 1 - 1.0/1.4 ≈
                // 0.29. At 1.4 s it is retired.
                if (entry.Age > MovingDelay)
                {
                    entry.Speed += Accel * dt;
                    entry.Length += entry.Speed * dt;
                }

                Vector3 screen = view.WorldToScreenPoint(entry.Anchor);
                // A depth of zero or less means the anchor is behind the camera.
                bool behind = screen.z <= 0f;
                float alpha = 1f - Mathf.Clamp01(entry.Age / FadeTime);
                if (behind || alpha <= 0f)
                {
                    live.RemoveAt(i);
                    Retire(entry);
                    continue;
                }

                Vector2 local;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, worldCamera, out local))
                {
                    live.RemoveAt(i);
                    Retire(entry);
                    continue;
                }

                // The position is recomputed from the anchor every frame so the number follows the
                // camera, with the lane offset and scaled drift added on top.
                entry.Rt.anchoredPosition = new Vector2(
                    local.x + entry.LaneX,
                    local.y + entry.Length * factor);
                Color colour = entry.Tint;
                colour.a = alpha;
                entry.Label.color = colour;
                Color edge = entry.Edge.effectColor;
                edge.a = 0.95f * alpha;
                entry.Edge.effectColor = edge;
            }
        }

        public enum Pool
        {
            Hp,
            Mp,
            Sp
        }

        /// <summary>
        /// Anchor is the world point and Age the seconds since Push. Length is the unscaled drift
        /// so far, Speed its current rate, LaneX the scaled horizontal offset and Tint the
        /// full-alpha colour.
        /// </summary>
        private sealed class Entry
        {
            public RectTransform Rt;
            public Text Label;
            public Outline Edge;
            public Vector3 Anchor;
            public float Age;
            public float Length;
            public float Speed;
            public float LaneX;
            public Color Tint;
        }
    }
}
