using System.Collections.Generic;
using System.Globalization;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// One movable piece of the in-game HUD: a control (or a cluster of controls that move as one)
    /// with a layout id and a caption for the editor. The player's own placement, an offset in
    /// design pixels and a size factor, is kept in PlayerPrefs per login id and per screen class
    /// (phone or large screen) and applied when the element registers.
    /// </summary>
    public sealed class RanHudLayoutElement : MonoBehaviour
    {
        public const float MinSize = 0.5f;
        public const float MaxSize = 2f;

        private static readonly List<RanHudLayoutElement> live = new List<RanHudLayoutElement>();

        public string Id { get; private set; }
        public string Caption { get; private set; }
        /// <summary>Design pixels to screen units, the HUD's scale when it registered.</summary>
        public float Scale { get; private set; } = 1f;
        /// <summary>Offset from the built position, in design pixels.</summary>
        public Vector2 Offset { get; private set; }
        /// <summary>Size factor on top of the built size.</summary>
        public float Size { get; private set; } = 1f;

        private readonly List<RectTransform> parts = new List<RectTransform>();
        private readonly List<Vector2> homes = new List<Vector2>();
        private readonly List<Vector3> homeScales = new List<Vector3>();

        /// <summary>Every element registered on the live HUD.</summary>
        public static IReadOnlyList<RanHudLayoutElement> All
        {
            get
            {
                live.RemoveAll(e => e == null);
                return live;
            }
        }

        /// <summary>A single control as an element.</summary>
        public static RanHudLayoutElement Register(RectTransform rt, string id, string caption, float scale)
        {
            if (rt == null || string.IsNullOrEmpty(id)) return null;
            return Wrap(id, caption, scale, rt);
        }

        /// <summary>Several controls that move and size together as one element; null parts are left out.</summary>
        public static RanHudLayoutElement Wrap(string id, string caption, float scale, params RectTransform[] members)
        {
            if (string.IsNullOrEmpty(id) || members == null) return null;
            RectTransform first = null;
            foreach (RectTransform m in members)
                if (m != null) { first = m; break; }
            if (first == null) return null;

            live.RemoveAll(e => e == null || e.Id == id);
            var el = first.gameObject.TryGetComponent(out RanHudLayoutElement existingEl) ? existingEl : first.gameObject.AddComponent<RanHudLayoutElement>();
            el.Id = id;
            el.Caption = caption;
            el.Scale = scale > 0f ? scale : 1f;
            el.parts.Clear();
            el.homes.Clear();
            el.homeScales.Clear();
            foreach (RectTransform m in members)
            {
                if (m == null || el.parts.Contains(m)) continue;
                el.parts.Add(m);
                el.homes.Add(m.anchoredPosition);
                el.homeScales.Add(m.localScale);
            }
            el.LoadSaved();
            el.Apply();
            live.Add(el);
            return el;
        }

        /// <summary>The editor's live move and resize; not kept until <see cref="Save"/>.</summary>
        public void Set(Vector2 offset, float size)
        {
            Offset = offset;
            Size = Mathf.Clamp(size, MinSize, MaxSize);
            Apply();
        }

        public void Save()
        {
            string v = string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.###}", Offset.x, Offset.y, Size);
            PlayerPrefs.SetString(PrefKey(Id), v);
        }

        /// <summary>Back to the last saved placement.</summary>
        public void Rollback()
        {
            LoadSaved();
            Apply();
        }

        /// <summary>Back to the built placement, forgetting the saved one.</summary>
        public void ResetToDefault()
        {
            PlayerPrefs.DeleteKey(PrefKey(Id));
            Offset = Vector2.zero;
            Size = 1f;
            Apply();
        }

        private void LoadSaved()
        {
            Offset = Vector2.zero;
            Size = 1f;
            string v = PlayerPrefs.GetString(PrefKey(Id), string.Empty);
            if (string.IsNullOrEmpty(v)) return;
            string[] p = v.Split(',');
            if (p.Length < 2) return;
            if (float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                Offset = new Vector2(x, y);
            if (p.Length >= 3 && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float s))
                Size = Mathf.Clamp(s, MinSize, MaxSize);
        }

        private void Apply()
        {
            for (int i = 0; i < parts.Count; i++)
            {
                RectTransform rt = parts[i];
                if (rt == null) continue;
                rt.anchoredPosition = homes[i] + Offset * Scale;
                rt.localScale = homeScales[i] * Size;
            }
        }

        /// <summary>Placements are kept apart per login id and per screen class.</summary>
        private static string PrefKey(string id)
        {
            string screen = RanPcSkillBar.UsesPcLayout ? "pc" : "mobile";
            string who = string.IsNullOrEmpty(GameSession.Account) ? "-" : GameSession.Account;
            return "Ran_HudLayout." + screen + "." + who + "." + id;
        }
    }
}
