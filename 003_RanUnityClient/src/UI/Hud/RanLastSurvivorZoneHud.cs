/*
 * Draws the last-survivor safe zone each frame from the static state in RanLastSurvivorClient: a
 * wall at the current radius, a pulsing wall at the next radius, two rings on the HUD minimap, a
 * countdown or shrinking banner and, while the local player is outside, a red bar with an arrow to
 * the centre plus a screen vignette. Create adds the component to a host rect and builds the 2D
 * widgets once. Update then toggles them and stacks the visible panels downward through ShowAt.
 * The world walls and the minimap overlay are made lazily and removed by DropWorld.
 * RanZoneRingGraphic collects ring points through BeginRing and turns them into quads when the
 * canvas rebuilds its mesh.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Shows the shrinking safe zone of the last-survivor mode: the boundary as a world wall, the
    /// current and the next ring on the minimap (`RanMapAxis` maps world points to minimap UV), the
    /// shrink countdown and a warning bar with an arrow home while the player is outside.
    /// </summary>
    public sealed class RanLastSurvivorZoneHud : MonoBehaviour
    {
        /// <summary>
        /// LineW and LineH are the unscaled plate size. Plate multiplies them by S * Big, so at S =
        /// 1 a plate is 600 by 50.4 units.
        /// </summary>
        const float LineW = 500f, LineH = 42f, Big = 1.2f;
        static readonly Color WallInk = new Color(0.25f, 0.82f, 1f, 1f);
        static readonly Color NextInk = new Color(1f, 0.82f, 0.3f, 1f);
        static readonly Color WarnInk = new Color(1f, 0.85f, 0.36f);
        static readonly Color OutInk  = new Color(1f, 0.95f, 0.92f);

        RectTransform host;
        RectTransform statusPanel, outPanel;
        RectTransform arrowRt;
        Text statusText, outText;
        RawImage vignette;
        Image outBack;
        /// <summary>
        /// HUD scale from Create. It scales the plates, the ring widths and the vertical step
        /// between stacked panels.
        /// </summary>
        float S = 1f;
        /// <summary>
        /// Real time when the zone was first seen inactive. It is -1 while the zone is active and
        /// after the world objects are dropped.
        /// </summary>
        float offSince = -1f;
        /// <summary>
        /// Last whole second written to the countdown. The value -2 marks the shrinking text and -1
        /// forces the next write, so the text is only rebuilt when it changes.
        /// </summary>
        int lastClock = -1;
        /// <summary>
        /// Real time after which the outside-warning text may be rewritten.
        /// </summary>
        float nextText;
        Texture2D vignetteTex, arrowTex;
        RanLastSurvivorHud owner;
        Font font;

        /// <summary>
        /// Build runs before the component is returned, so every panel field is set before the
        /// first Update. Build reads host, S and font through Plate and Label, which is why those
        /// fields are assigned first.
        /// </summary>
        public static RanLastSurvivorZoneHud Create(RectTransform host, float hudScale, Font font,
            RanLastSurvivorHud owner)
        {
            var h = host.gameObject.AddComponent<RanLastSurvivorZoneHud>();
            h.host = host;
            h.S = hudScale;
            h.font = font;
            h.owner = owner;
            h.Build();
            return h;
        }

        void Build()
        {
            vignetteTex = MakeVignette();
            // Safe-zone warning vignette: full-screen, no raycast, behind the bars.
            var glow = new GameObject("LsZoneVignette", typeof(RectTransform), typeof(RawImage));
            glow.transform.SetParent(host, false);
            var gr = (RectTransform)glow.transform;
            gr.anchorMin = Vector2.zero; gr.anchorMax = Vector2.one;
            gr.offsetMin = gr.offsetMax = Vector2.zero;
            gr.SetAsFirstSibling();
            vignette = glow.GetComponent<RawImage>();
            vignette.texture = vignetteTex;
            // The vignette starts fully transparent. Update only raises its alpha while the player
            // is outside.
            vignette.color = new Color(1f, 0.08f, 0.05f, 0f);
            vignette.raycastTarget = false;
            // A nested Canvas puts the vignette in its own batch, so its colour changes each frame
            // do not rebuild the parent canvas.
            glow.AddComponent<Canvas>();
            glow.SetActive(false);

            // ── Centre status banner (top, by the timer) ──
            statusPanel = Plate("LsZoneStatus", new Color(0.05f, 0.055f, 0.07f, 0.86f));
            // Placing the text at x 10 with width LineW - 20 leaves a 10-unit margin on each side.
            // The size 25 is the best-fit maximum.
            statusText = Label(statusPanel, new Vector2(10f, 0f), new Vector2(LineW - 20f, LineH), 25);
            statusPanel.gameObject.SetActive(false);

            // ── Outside warning bar (beneath it) ──
            outPanel = Plate("LsZoneOutside", new Color(0.55f, 0.06f, 0.05f, 0.92f));
            // The bar's Image is kept so Update can pulse its red channel.
            outBack = outPanel.GetComponent<Image>();
            arrowTex = MakeArrow();
            var arrow = new GameObject("ToCentre", typeof(RectTransform), typeof(RawImage));
            arrow.transform.SetParent(outPanel, false);
            arrowRt = (RectTransform)arrow.transform;
            // The arrow is anchored to the bar's left middle with its centre 26 units in, so its
            // right edge (26 + 17 = 43) stays clear of the text that starts at 48.
            arrowRt.anchorMin = arrowRt.anchorMax = new Vector2(0f, 0.5f);
            arrowRt.pivot = new Vector2(0.5f, 0.5f);
            arrowRt.sizeDelta = new Vector2(34f, 34f);
            arrowRt.anchoredPosition = new Vector2(26f, 0f);
            var ai = arrow.GetComponent<RawImage>();
            ai.texture = arrowTex;
            ai.color = new Color(1f, 0.93f, 0.4f);
            ai.raycastTarget = false;
            outText = Label(outPanel, new Vector2(48f, 0f), new Vector2(LineW - 58f, LineH), 24);
            outText.color = OutInk;
            outPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Textures created in code are not freed with the GameObject, so they are destroyed here.
        /// DropWorld removes the walls and the map overlay, which is parented under the minimap
        /// image rather than this host.
        /// </summary>
        void OnDestroy()
        {
            DropWorld();
            if (vignetteTex != null) Destroy(vignetteTex);
            if (arrowTex != null) Destroy(arrowTex);
        }

        void Update()
        {
            // Real time is used so the pulses and timers ignore Time.timeScale.
            float now = Time.realtimeSinceStartup;
            if (!RanLastSurvivorClient.InZone)
            {
                HideHud();
                // Debounce: the world objects are hidden at once and only dropped after two seconds
                // out of the zone.
                if (wall != null || nextWall != null || mapOverlay != null)
                {
                    wall?.SetVisible(false);
                    nextWall?.SetVisible(false);
                    if (mapOverlay != null) mapOverlay.gameObject.SetActive(false);
                    // The first inactive frame records the time, and a later frame more than 2 s
                    // on drops everything. If the zone returns sooner, offSince is reset below and
                    // the hidden objects are reused.
                    if (offSince < 0f) offSince = now;
                    else if (now - offSince > 2f) DropWorld();
                }
                return;
            }

            offSince = -1f;
            float fullR = RanLastSurvivorClient.ZoneFullRadius;
            float cx = RanLastSurvivorClient.ZoneCenterX, cz = RanLastSurvivorClient.ZoneCenterZ;
            float curR = RanLastSurvivorClient.ZoneRadiusNow;
            // Phase 1 drives the countdown from secs, and phase 2 shows the shrinking banner. Any
            // other value hides the banner.
            int phase = RanLastSurvivorClient.ZonePhaseNow(out float secs, out float nextR, out float secsToMove);
            // Both tests allow a 0.5-unit tolerance. With fullR 1000 and curR 999.6 the zone does
            // not yet count as shrinking, and a next ring is drawn only if it is at least 0.5
            // smaller than the current one.
            bool shrinking = curR < fullR - 0.5f;
            bool hasNext = phase > 0 && nextR < curR - 0.5f;

            var me = RanUnityClient.World.PlayerMovement.LocalPlayer;
            // With no local player, the centre at height 140 is used, so dist is 0 and the walls
            // still get a height. outside is then false because it requires me.
            Vector3 mp = me != null ? me.transform.position
                : new Vector3(cx, 140f, cz);
            float dx = mp.x - cx, dz = mp.z - cz;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            // The warning needs all four conditions: a player, a zone that has started shrinking,
            // being beyond the current radius, and not being down.
            bool outside = me != null && shrinking && dist > curR && !GameSession.IsDown;

            // If the main wall reports it is not alive, all world objects are dropped. When the
            // zone is shrinking, the block below recreates the wall in the same frame.
            if (wall != null && !wall.Alive) DropWorld();

            if (shrinking)
            {
                if (wall == null) wall = NewMainWall();
                wall.Place(cx, cz, curR, mp.y, now, 1f);
                wall.SetVisible(true);
            }
            else wall?.SetVisible(false);

            if (hasNext)
            {
                if (nextWall == null) nextWall = NewNextWall();
                // The last argument oscillates between 0.7 and 1.0 (0.85 ± 0.15 at sin(5t)), a
                // period of about 1.26 s. The main wall always passes 1.
                nextWall.Place(cx, cz, nextR, mp.y, now, 0.85f + 0.15f * Mathf.Sin(now * 5f));
                nextWall.SetVisible(true);
            }
            else nextWall?.SetVisible(false);

            // The minimap is redrawn at most every 0.1 s. A next radius of -1 tells DrawMinimap to
            // skip the dashed ring.
            if (now >= nextMapDraw)
            {
                nextMapDraw = now + 0.1f;
                DrawMinimap(cx, cz, curR, hasNext ? nextR : -1f);
            }

            // Panels stack downward from the owner's ZoneLineTop, or from -120 * S when there is
            // no owner, and each ShowAt moves y lower.
            float y = owner != null ? owner.ZoneLineTop : -120f * S;
            if (phase == 1)
            {
                // Ceiling and clamp mean 75.3 s becomes 76 and shows as 1:16, 0.2 s shows as 0:01,
                // and negative values show 0:00.
                int secInt = Mathf.Max(0, Mathf.CeilToInt(secs));
                // The text is also rewritten when the panel is hidden, so a panel that reappears
                // never shows stale text.
                if (secInt != lastClock || !statusPanel.gameObject.activeSelf)
                {
                    lastClock = secInt;
                    statusText.text = Tr.F("พื้นที่จะบีบใน {0}", new object[] { $"{secInt / 60}:{secInt % 60:00}" });
                    statusText.color = WarnInk;
                }
                ShowAt(statusPanel, ref y);
            }
            else if (phase == 2)
            {
                if (lastClock != -2 || !statusPanel.gameObject.activeSelf)
                {
                    lastClock = -2;
                    statusText.text = Tr.T("พื้นที่กำลังบีบ!");
                    statusText.color = new Color(1f, 0.55f, 0.35f);
                }
                ShowAt(statusPanel, ref y);
            }
            else if (statusPanel.gameObject.activeSelf)
            {
                statusPanel.gameObject.SetActive(false);
                lastClock = -1;
            }

            if (outside)
            {
                // The text is throttled to twice a second, but it is written at once when the bar
                // appears. The "0.#" format turns 2.5 into "2.5" and 3 into "3".
                if (now >= nextText || !outPanel.gameObject.activeSelf)
                {
                    nextText = now + 0.5f;
                    outText.text = Tr.F("คุณอยู่นอกวง! เลือดลด {0}% ทุกวินาที", new object[] { RanLastSurvivorClient.ZoneDamagePercent.ToString("0.#") });
                }
                ShowAt(outPanel, ref y);

                // Arrow toward the centre, relative to the camera's forward (0° = up, clockwise).
                var cam = Camera.main;
                Vector3 fwd = cam != null ? cam.transform.forward : (me != null ? me.transform.forward : Vector3.forward);
                fwd.y = 0f;
                // This vector points from the player to the zone centre, flattened onto the ground
                // plane.
                var toward = new Vector3(-dx, 0f, -dz);
                // Near-zero vectors, such as a camera looking straight down or a player exactly at
                // the centre, leave the previous rotation in place.
                if (fwd.sqrMagnitude > 1e-4f && toward.sqrMagnitude > 1e-4f)
                    arrowRt.localRotation = Quaternion.Euler(0f, 0f, -Vector3.SignedAngle(fwd, toward, Vector3.up));

                // Breathing red wash + pulsing bar
                float pulse = 0.5f + 0.5f * Mathf.Sin(now * 6f);
                // The bar's red channel swings between 0.45 and 0.65 with the pulse.
                outBack.color = new Color(0.45f + 0.20f * pulse, 0.05f, 0.04f, 0.92f);
                if (!vignette.gameObject.activeSelf) vignette.gameObject.SetActive(true);
                // The vignette alpha swings between 0.25 and 0.55 in step with the bar.
                vignette.color = new Color(1f, 0.08f, 0.05f, 0.25f + 0.30f * pulse);
            }
            else
            {
                if (outPanel.gameObject.activeSelf) outPanel.gameObject.SetActive(false);
                if (vignette.gameObject.activeSelf) vignette.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The position is only written when it moves by more than 0.01, which avoids dirtying the
        /// layout every frame. A plate is LineH * Big * S = 50.4 * S tall, so the 54.4 * S step
        /// leaves 4 * S between plates.
        /// </summary>
        void ShowAt(RectTransform panel, ref float y)
        {
            if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
            if (Mathf.Abs(panel.anchoredPosition.y - y) > 0.01f)
                panel.anchoredPosition = new Vector2(0f, y);
            y -= 54.4f * S;
        }

        /// <summary>
        /// Resetting lastClock here makes the banner rewrite its text the next time it is shown.
        /// </summary>
        void HideHud()
        {
            if (statusPanel.gameObject.activeSelf)
            {
                statusPanel.gameObject.SetActive(false);
                lastClock = -1;
            }
            if (outPanel.gameObject.activeSelf) outPanel.gameObject.SetActive(false);
            if (vignette.gameObject.activeSelf) vignette.gameObject.SetActive(false);
        }

        // ── World boundary ──
        RanZoneWall wall, nextWall;

        /// <summary>
        /// The offsets, alphas and whites arrays are parallel: six entries each here and five for
        /// the next wall. Their meaning belongs to RanZoneWall.
        /// </summary>
        static RanZoneWall NewMainWall() => new RanZoneWall("LsZoneWall", WallInk,
            floorAbs: 95f, offsets: new[] { -40f, -1.5f, 1f, 4f, 30f, 90f },
            alphas: new[] { 0.3f, 0.55f, 1f, 0.65f, 0.32f, 0f },
            whites: new[] { 0f, 0.1f, 0.65f, 0.2f, 0f, 0f });

        static RanZoneWall NewNextWall() => new RanZoneWall("LsZoneNext", NextInk,
            floorAbs: 1000f, offsets: new[] { -25f, -1f, 1.5f, 5f, 18f },
            alphas: new[] { 0f, 0.3f, 0.85f, 0.35f, 0f },
            whites: new[] { 0f, 0f, 0.4f, 0f, 0f });

        /// <summary>
        /// Besides destroying the objects, this resets offSince, so a later exit from the zone
        /// restarts the 2-second wait. mapRings is cleared too, because it lived under the
        /// destroyed overlay.
        /// </summary>
        void DropWorld()
        {
            wall?.Destroy();
            wall = null;
            nextWall?.Destroy();
            nextWall = null;
            if (mapOverlay != null) Destroy(mapOverlay.gameObject);
            mapOverlay = null;
            mapRings = null;
            offSince = -1f;
        }

        // ── Minimap overlay: the current ring and the next (dashed) ring over the HUD minimap ──
        RectTransform mapOverlay;
        RanZoneRingGraphic mapRings;
        float nextMapDraw;

        /// <summary>
        /// Nothing is drawn until RanHudMobile exposes a minimap image. The overlay is rebuilt
        /// whenever that image changes, which is detected because the overlay's parent is no longer
        /// the current image.
        /// </summary>
        void DrawMinimap(float cx, float cz, float r, float target)
        {
            var hud = RanHudMobile.Instance;
            RawImage img = hud != null ? hud.MinimapImage : null;
            if (img == null) return;
            if (mapOverlay == null || mapOverlay.parent != img.rectTransform)
            {
                if (mapOverlay != null) Destroy(mapOverlay.gameObject);
                var mo = new GameObject("LsZoneMap", typeof(RectTransform), typeof(RectMask2D));
                // Parented under the map image so it inherits its rect, clip and canvas sort order.
                mo.transform.SetParent(img.rectTransform, false);
                mapOverlay = (RectTransform)mo.transform;
                mapOverlay.anchorMin = Vector2.zero;
                mapOverlay.anchorMax = Vector2.one;
                mapOverlay.offsetMin = mapOverlay.offsetMax = Vector2.zero;
                var ro = new GameObject("Rings", typeof(RectTransform), typeof(CanvasRenderer), typeof(RanZoneRingGraphic));
                ro.transform.SetParent(mapOverlay, false);
                var rt = (RectTransform)ro.transform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                mapRings = ro.GetComponent<RanZoneRingGraphic>();
                mapRings.raycastTarget = false;
            }
            // The overlay is reactivated here after being hidden while out of the zone.
            if (!mapOverlay.gameObject.activeSelf) mapOverlay.gameObject.SetActive(true);

            int map = GameSession.MapId;
            Rect win = img.uvRect;              // world UV window in the texture
            Rect area = mapRings.rectTransform.rect; // this overlay's pixel rect
            // An empty UV window or an overlay that is not yet laid out returns before Clear, so
            // the previous rings stay in place.
            if (win.width <= 0 || win.height <= 0 || area.width <= 1) return;
            // Both rings are rebuilt from scratch on every redraw.
            mapRings.Clear();
            AddRing(map, win, area, cx, cz, r, new Color(0.3f, 0.9f, 1f, 1f), 3f * S, false);
            if (target > 0f)
                AddRing(map, win, area, cx, cz, target, new Color(1f, 0.85f, 0.3f, 0.95f), 2.2f * S, true);
            // Marking the vertices dirty makes the canvas call OnPopulateMesh on its next rebuild.
            mapRings.SetVerticesDirty();
        }

        /// <summary>
        /// Samples 96 points around the circle, one every 3.75°. If any point cannot be mapped, it
        /// returns early and keeps only the points added so far, and OnPopulateMesh skips a ring
        /// with fewer than 3 points.
        /// </summary>
        void AddRing(int mapId, Rect win, Rect area, float cx, float cz, float r, Color ink, float width, bool dashed)
        {
            var ring = mapRings.BeginRing(ink, width, dashed);
            int n = 96;
            for (int i = 0; i < n; i++)
            {
                float a0 = i * Mathf.PI * 2f / n;
                if (!RanMapAxis.TryMinimapUv(mapId,
                        new Vector3(cx + Mathf.Cos(a0) * r, 0f, cz + Mathf.Sin(a0) * r), out Vector2 uv))
                    return;
                // The UV is rescaled into the visible window, with v flipped. For example, window
                // x 0.25 with width 0.5 and uv.x 0.5 gives u01 0.5, the horizontal middle of the
                // overlay.
                float u01 = (uv.x - win.x) / win.width;
                float v01 = (1f - uv.y - win.y) / win.height;
                // Points are stored in the ring graphic's own rect space, because area comes from
                // its rectTransform.
                ring.Add(new Vector2(area.xMin + u01 * area.width, area.yMin + v01 * area.height));
            }
        }

        /// <summary>
        /// The plate is anchored and pivoted at top centre, so the y passed by ShowAt is the
        /// plate's top edge measured down from the host's top.
        /// </summary>
        RectTransform Plate(string name, Color back)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(host, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(LineW, LineH);
            rt.localScale = Vector3.one * (S * Big);
            var img = go.GetComponent<Image>();
            img.color = back;
            img.raycastTarget = false;
            go.AddComponent<Canvas>();
            RanPartyWindowParts.Outline(rt, new Color(0.55f, 0.57f, 0.62f, 1f));
            return rt;
        }

        Text Label(RectTransform parent, Vector2 pos, Vector2 size, int fontSize)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            // pos.y counts downward from the parent's top, so it is negated for the top-anchored
            // rect.
            rt.anchoredPosition = new Vector2(pos.x, -pos.y);
            rt.sizeDelta = size;
            var t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = fontSize;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Best fit shrinks the text between 18 and fontSize to fit inside the label.
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 18;
            t.resizeTextMaxSize = fontSize;
            t.raycastTarget = false;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        // ── Procedural art: radial vignette, and an upward triangle for the arrow ──
        static Texture2D MakeVignette()
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "lsZoneVignette" };
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // nx and ny map texel centres into the range -1 to 1.
                    float nx = (x + 0.5f) / 64f * 2f - 1f, ny = (y + 0.5f) / 64f * 2f - 1f;
                    float box = Mathf.Max(Mathf.Abs(nx), Mathf.Abs(ny));
                    float circ = Mathf.Sqrt(nx * nx + ny * ny);
                    // The alpha blends square and round distance, with 0 up to a blend of 0.62 and
                    // 1 at 1.0, then squares it. The edge middle (1, 0) gives full alpha, the
                    // centre gives 0, and (0.8, 0) gives 0.47, so alpha 0.22.
                    float a = Mathf.Clamp01((box * 0.65f + circ * 0.35f - 0.62f) / 0.38f);
                    px[y * 64 + x] = new Color(1f, 1f, 1f, a * a);
                }
            tex.SetPixels(px);
            // No mipmaps are built, and the second argument drops the CPU copy of the pixels after
            // upload.
            tex.Apply(false, true);
            return tex;
        }

        static Texture2D MakeArrow()
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "lsZoneArrow" };
            var px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)          // texture space: y=0 bottom
                for (int x = 0; x < 32; x++)
                {
                    // Triangle pointing up: full width at the base (v=0.06), narrowing to the apex
                    // near v=0.97, with a one-texel soft edge.
                    float hy = (y + 0.5f) / 32f;
                    // fw is the half-width at height hy: about 0.5 at the bottom, falling to 0 at
                    // the top. At hy 0.5 it is 0.25, so the triangle is 16 texels wide there.
                    float fw = (1f - hy) * 0.5f;
                    float hx = Mathf.Abs((x + 0.5f) / 32f - 0.5f);
                    float body = Mathf.Clamp01(Mathf.Min((fw - hx) * 32f, (hy - 0.06f) * 32f, (0.97f - hy) * 32f));
                    px[y * 32 + x] = new Color(1f, 1f, 1f, body);
                }
            tex.SetPixels(px);
            tex.Apply(false, true);
            return tex;
        }
    }

    /// <summary>
    /// Draws closed polylines as rings of quads of a given width; a dashed ring skips every other
    /// segment. Outline only, no fill.
    /// </summary>
    public sealed class RanZoneRingGraphic : MaskableGraphic
    {
        /// <summary>
        /// One ring's slice of the shared points list, with its colour, width and dash flag.
        /// </summary>
        sealed class Ring
        {
            public int First, Count;       // emitted points; Count -1 while being built
            public Color Ink;
            public float Width;
            public bool Dashed;
        }

        /// <summary>
        /// points holds every committed ring's points back to back, and scratch is the list the
        /// caller fills for the ring still open.
        /// </summary>
        readonly List<Vector2> points = new List<Vector2>();
        readonly List<Ring> rings = new List<Ring>();
        readonly List<Vector2> scratch = new List<Vector2>();

        /// <summary>
        /// Clear leaves scratch alone, because the next BeginRing clears it.
        /// </summary>
        public void Clear()
        {
            points.Clear();
            rings.Clear();
        }

        /// <summary>
        /// Starts a ring in this graphic's own rect space; the caller adds its points to the
        /// returned list. The previous ring is committed first.
        /// </summary>
        public List<Vector2> BeginRing(Color ink, float width, bool dashed)
        {
            // Committing the open ring first keeps each ring's First valid, because its points are
            // appended before the new ring records points.Count.
            Flush();
            rings.Add(new Ring { First = points.Count, Count = -1, Ink = ink, Width = width, Dashed = dashed });
            scratch.Clear();
            // The same list object is returned every time, so the caller must finish one ring
            // before starting the next.
            return scratch;
        }

        /// <summary>
        /// Only the last ring can still be open, so Flush commits it once; a second call finds
        /// Count &gt;= 0 and does nothing.
        /// </summary>
        void Flush()
        {
            if (rings.Count == 0) return;
            var r = rings[rings.Count - 1];
            if (r.Count >= 0) return;
            points.AddRange(scratch);
            r.Count = scratch.Count;
            scratch.Clear();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // The last ring stays open after the caller's final BeginRing, so it is committed here
            // before drawing.
            Flush();
            vh.Clear();
            foreach (var ring in rings)
            {
                if (ring.Count < 3) continue;
                // The ring colour is multiplied by the graphic's color, so that colour's tint and
                // alpha apply to every ring.
                Color32 col = ring.Ink * color;
                for (int i = 0; i < ring.Count; i++)
                {
                    if (ring.Dashed && (i & 1) == 1) continue;    // a gap, not a half-alpha
                    // The modulo joins the last point back to the first, closing the ring.
                    Vector2 a = points[ring.First + i], b = points[ring.First + (i + 1) % ring.Count];
                    Vector2 d = b - a;
                    float len = d.magnitude;
                    // Segments shorter than 0.001 are skipped, which avoids dividing by a
                    // near-zero length.
                    if (len < 1e-3f) continue;
                    // n is the segment's left normal, scaled to half the line width.
                    Vector2 n = new Vector2(-d.y, d.x) / len * (ring.Width * 0.5f);
                    // Solid rings overrun a little at each end so the segments meet at the corners.
                    Vector2 ext = ring.Dashed ? Vector2.zero : (d / len) * (ring.Width * 0.5f);
                    // k is the base index of the four vertices added for this segment.
                    int k = vh.currentVertCount;
                    vh.AddVert(new Vector3(a.x - ext.x - n.x, a.y - ext.y - n.y), col, new Vector4(0, 0, 0, 0));
                    vh.AddVert(new Vector3(a.x - ext.x + n.x, a.y - ext.y + n.y), col, new Vector4(0, 0, 0, 0));
                    vh.AddVert(new Vector3(b.x + ext.x + n.x, b.y + ext.y + n.y), col, new Vector4(0, 0, 0, 0));
                    vh.AddVert(new Vector3(b.x + ext.x - n.x, b.y + ext.y - n.y), col, new Vector4(0, 0, 0, 0));
                    // The two triangles k, k+1, k+2 and k+2, k+3, k together cover the quad.
                    vh.AddTriangle(k, k + 1, k + 2);
                    vh.AddTriangle(k + 2, k + 3, k);
                }
            }
        }
    }
}
