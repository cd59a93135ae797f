/*
 * Draws a square map plate in the window body: the map texture stretched over it, a player marker
 * with a small facing nub, and pooled dots for party and school members. Callers push state into
 * it after BuildContent has run, because every setter writes to the plate, picture or marker made
 * there. Each position arrives as a UV and becomes an anchored offset from the plate's bottom-left
 * corner. A tap goes the other way: the Tap component on the plate hands the screen point to
 * Clicked, which turns it back into a UV and raises MapClicked only when the point lies on the
 * plate.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The large map: the map's minimap picture with the player's marker and facing, party and
    /// ally dots, and the grid coordinates. A tap on the picture reports its UV (0..1 from the
    /// bottom-left), which RanHudWindows turns into a walk.
    /// </summary>
    public sealed class RanLargeMapWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in design units, multiplied by Scale when applied; Map is the side of the square
        /// plate.
        /// </summary>
        private static class Design
        {
            public const float Width = 520f;
            public const float Height = 470f;
            public const float Pad = 10f;
            public const float Map = 420f;
            public const float Dot = 10f;
            public const float Marker = 16f;
        }

        private static readonly Color MapBack = new Color(0.06f, 0.065f, 0.075f, 1f);
        private static readonly Color MapEdge = new Color(0.45f, 0.47f, 0.52f, 1f);
        private static readonly Color PlayerColour = new Color(1f, 0.86f, 0.36f, 1f);
        private static readonly Color PartyColour = new Color(0.45f, 0.85f, 1f, 1f);
        private static readonly Color MasterColour = new Color(0.50f, 0.90f, 0.52f, 1f);
        private static readonly Color SchoolColour = new Color(0.95f, 0.55f, 0.95f, 1f);

        /// <summary>A tap on the map, as a UV of the picture.</summary>
        public event Action<Vector2> MapClicked;

        private RectTransform mapRt;
        private RawImage picture;
        private RectTransform marker;
        private Text coords;
        private Text mapName;
        private readonly List<Image> partyDots = new List<Image>();
        private readonly List<Image> schoolDots = new List<Image>();

        protected override string Title => Tr.T("แผนที่ใหญ่");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.86f;

        protected override void BuildContent()
        {
            // Centres the plate across the body: (520 - 420) / 2 = 50 units on each side.
            float x = (Design.Width - Design.Map) * 0.5f;
            // Both labels get the same strip above the plate; the name is aligned left and the
            // coordinates right, so they share the row.
            mapName = TextAt(Body, "MapName", new Vector4(Design.Pad, 4f, Design.Width - Design.Pad * 2f, 22f),
                string.Empty, TextAnchor.MiddleLeft, Color.white);
            coords = TextAt(Body, "Coords", new Vector4(Design.Pad, 4f, Design.Width - Design.Pad * 2f, 22f),
                string.Empty, TextAnchor.MiddleRight, Color.white);

            // The plate starts at 34, just below the 22-unit text strip.
            mapRt = Place(Body, "Map", new Vector4(x, 34f, Design.Map, Design.Map));
            Image back = mapRt.gameObject.AddComponent<Image>();
            back.color = MapBack;
            // The plate's own Image is the graphic that takes the pointer for Tap; the picture,
            // marker and dots all have raycasting off.
            back.raycastTarget = true;
            RanPartyWindowParts.Outline(mapRt, MapEdge);
            var pictureGo = new GameObject("Picture", typeof(RectTransform), typeof(RawImage));
            pictureGo.transform.SetParent(mapRt, false);
            var pictureRt = pictureGo.GetComponent<RectTransform>();
            pictureRt.anchorMin = Vector2.zero;
            pictureRt.anchorMax = Vector2.one;
            // Zero offsets against full anchors make the picture cover the plate exactly.
            pictureRt.offsetMin = pictureRt.offsetMax = Vector2.zero;
            picture = pictureGo.GetComponent<RawImage>();
            picture.raycastTarget = false;
            mapRt.gameObject.AddComponent<Tap>().Owner = this;

            // Dot anchors at the parent's bottom-left, so the anchoredPosition that PlaceAt sets
            // is an offset from the plate's corner.
            marker = Dot(mapRt, "Player", PlayerColour, Design.Marker).rectTransform;
            // The nub is a child of the marker, so SetPlayerFacing's rotation carries it round;
            // pinned to the marker's top centre and lifted 16 * 0.3 = 4.8 units, it shows which
            // way the player faces.
            var nose = Dot(marker, "Facing", PlayerColour, Design.Marker * 0.45f).rectTransform;
            nose.anchorMin = nose.anchorMax = new Vector2(0.5f, 1f);
            nose.anchoredPosition = new Vector2(0f, Design.Marker * 0.3f * Scale);
        }

        /// <summary>Shows a map's picture; a missing picture leaves the plain plate.</summary>
        public void SetMap(int mapId, Texture2D texture)
        {
            picture.texture = texture;
            // A null texture gets a fully transparent tint, so the dark plate colour shows through
            // instead of a white square.
            picture.color = texture != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            // An id with no resolved name leaves the label empty.
            mapName.text = RanMapNames.Resolve(mapId) ?? string.Empty;
        }

        public void SetPlayerUv(Vector2 uv) => PlaceAt(marker, uv);

        public void SetCoords(int x, int y) => coords.text = string.Format("{0}, {1}", x, y);

        /// <summary>Turns the marker to the player's yaw (degrees, 0 facing up the map).</summary>
        public void SetPlayerFacing(float yaw) => marker.localEulerAngles = new Vector3(0f, 0f, -yaw);

        /// <summary>
        /// The pool only grows. Entries past the list's count are hidden, and a null list hides
        /// them all. For example, three dots followed by a list of one leaves a pool of three with
        /// the last two deactivated.
        /// </summary>
        public void SetPartyUvs(List<(Vector2 uv, bool isMaster)> dots)
        {
            int n = dots != null ? dots.Count : 0;
            Grow(partyDots, "Party", PartyColour, n);
            for (int i = 0; i < partyDots.Count; i++)
            {
                bool on = i < n;
                partyDots[i].gameObject.SetActive(on);
                if (!on) continue;
                // The colour is set on every call because a pooled dot may have been a master's
                // dot last time.
                partyDots[i].color = dots[i].isMaster ? MasterColour : PartyColour;
                PlaceAt(partyDots[i].rectTransform, dots[i].uv);
            }
        }

        public void SetSchoolUvs(List<Vector2> dots)
        {
            int n = dots != null ? dots.Count : 0;
            Grow(schoolDots, "School", SchoolColour, n);
            for (int i = 0; i < schoolDots.Count; i++)
            {
                bool on = i < n;
                schoolDots[i].gameObject.SetActive(on);
                if (on) PlaceAt(schoolDots[i].rectTransform, dots[i]);
            }
        }

        /// <summary>
        /// New dots are named after their index in the pool, such as Party0 and Party1; each one is
        /// added as the plate's last child, which would draw it over the marker.
        /// </summary>
        private void Grow(List<Image> pool, string name, Color colour, int count)
        {
            while (pool.Count < count) pool.Add(Dot(mapRt, name + pool.Count, colour, Design.Dot));
            // The player's marker stays above the dots.
            marker.SetAsLastSibling();
        }

        /// <summary>
        /// Anchors at the parent's bottom-left with a centred pivot, so the position set later is
        /// the dot's centre; the size is scaled like the rest of the layout.
        /// </summary>
        private Image Dot(RectTransform parent, string name, Color colour, float size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size * Scale, size * Scale);
            var image = go.GetComponent<Image>();
            image.color = colour;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Scales UV by the plate's side in pixels. At Scale 1, uv (0.5, 0.25) gives (210, 105).
        /// Values outside 0..1 are pinned to the edge rather than drawn off the plate.
        /// </summary>
        private void PlaceAt(RectTransform dot, Vector2 uv)
        {
            float size = Design.Map * Scale;
            dot.anchoredPosition = new Vector2(Mathf.Clamp01(uv.x) * size, Mathf.Clamp01(uv.y) * size);
        }

        /// <summary>
        /// The local point is measured from the rect's pivot, so subtracting xMin and yMin gives
        /// the distance from the bottom-left corner. With a 420-wide rect and a centred pivot, xMin
        /// is -210, and a local x of 0 gives u = 0.5.
        /// </summary>
        private void Clicked(Vector2 screen, Camera camera)
        {
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(mapRt, screen, camera, out local)) return;
            Rect r = mapRt.rect;
            // A zero-sized rect is skipped to avoid dividing by zero.
            if (r.width <= 0f || r.height <= 0f) return;
            var uv = new Vector2((local.x - r.xMin) / r.width, (local.y - r.yMin) / r.height);
            if (uv.x < 0f || uv.x > 1f || uv.y < 0f || uv.y > 1f) return;
            MapClicked?.Invoke(uv);
        }

        /// <summary>Turns a tap on the map plate into its UV.</summary>
        private sealed class Tap : MonoBehaviour, IPointerClickHandler
        {
            public RanLargeMapWindow Owner;

            public void OnPointerClick(PointerEventData e)
            {
                // A null camera is what Unity's conversion expects for a screen-space overlay
                // canvas.
                if (Owner != null && e != null) Owner.Clicked(e.position, null);
            }
        }
    }
}
