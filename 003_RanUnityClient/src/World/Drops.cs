using System;
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    // Items and zenny lying on the ground. Each drop gets its field effect, a name plate coloured by rank, and a trigger collider
    // a tap picks it up through.
    //
    // A tap picks the drop up rather than selecting an enemy - the pickup cancels any combat reservation before it is sent.
    public sealed class RanGroundDrops : MonoBehaviour
    {
        /// <summary>
        /// A drop is free to us only when both holds match. The owner must be zero or us, and the
        /// party must be zero or ours. Our own drop tagged with another party's id is still held.
        /// </summary>
        static bool ReservedForOther(Drop drop)
        {
            // Ours, or ours through the party: never reserved. Anyone else's drop stays theirs until the hold runs out.
            if ((drop.OwnerChaNum == 0 || drop.OwnerChaNum == GameSession.ChaNum)
                && (drop.OwnerPartyId == 0 || drop.OwnerPartyId == RanPartyClient.PartyId)) return false;
            // Counted in unscaled time from when this client saw the drop. Seen at 10 s, it is
            // still held at 70 s (60 < 61) and free by 71.5 s.
            return Time.unscaledTime - drop.SeenAt < HoldSeconds;
        }

        const float Hover = 6f;

        // The layer a drop is built on, and the one the tap raycast looks at.
        const int DropLayer = 0;

        const float LabelHeight = 11f;

        // How long a drop stays pickable-only-by-its-owner before anyone can take it, matching the server's own hold.
        const float HoldSeconds = 61f;

        // Item types and rank the pet pickup flags sort by.
        const int TypeCure = 2;
        const int TypeGrinding = 6;
        const int TypeMaterials = 55;
        const int TypeReleaseCure = 88;
        const int LevelHigh = 1;

        public static RanGroundDrops Instance { get; private set; }

        // Where we are: the drop follows this transform when the player picks it up. Set by Attach() rather than a serialised field - the
        // component is attached at runtime with AddComponent, so there is nothing to wire in the editor.
        public static RanGroundDrops Attach(Transform parent, Transform player = null)
        {
            // The world root is rebuilt by the scene swap and a drops packet can reach the client before the new root exists - the first
            // attach then lands on it. Re-point the instance at the live root rather than returning the one that is already dead.
            if (Instance != null && Instance.transform.parent == null && parent != null)
                Instance.transform.SetParent(parent, false);

            // The same root was asked for again, so no duplicate is made. A later call that passes
            // no player leaves the body already held.
            if (Instance != null && Instance.transform.parent == parent)
            {
                // The build hands over the body the first time the player shows up, after the drops object already exists - take it then.
                if (player != null) Instance.player = player;
                return Instance;
            }

            var go = new GameObject("GroundDrops");
            go.transform.SetParent(parent, false);
            Instance = go.AddComponent<RanGroundDrops>();
            Instance.player = player;
            return Instance;
        }

        // Any caller that reaches Instance before the 3D build has run is adopting the component early, under the root that exists at the
        // time. Creating it on demand fixes the null - the drop lands immediately - but the order is wrong, so it is logged rather than
        // being silent.
        public static RanGroundDrops Require()
        {
            if (Instance != null) return Instance;
            // When no "World" object exists yet, the drops object is made at the scene root. A
            // later Attach with a real parent re-parents it through the orphan check above.
            var startRoot = GameObject.Find("World");
            var parent = startRoot != null ? startRoot.transform : null;
            Debug.LogWarning("[drops] a drop arrived before the world built its drop manager - created on demand. "
                + "Nothing is lost, but the scene build and the first ItemDrop packet are racing.");
            return Attach(parent);
        }

        void OnDestroy()
        {
            // Only the live instance clears the static, so a stale duplicate being destroyed does
            // not orphan the one in use.
            if (Instance == this) Instance = null;
        }

        readonly Dictionary<int, Drop> drops = new Dictionary<int, Drop>();
        readonly List<Label> labels = new List<Label>();

        // Whether this drop is a question item - these are chosen-for rather than picked-up.
        public bool IsQuestionBox(int dropId)
        {
            // Zenny is never a question item, and an id no longer on the ground answers false.
            if (!drops.TryGetValue(dropId, out var drop) || drop.Money > 0) return false;
            var item = RanItemTable.Get(drop.MainId, drop.SubId);
            return item != null && item.IsQuestionItem;
        }

        /// <summary>
        /// About 21 frames at 60 frames a second.
        /// </summary>
        const float FlightSeconds = 0.35f;

        public void Add(int dropId, int mainId, int subId, int count, int money,
            Vector3 position, int ownerChaNum, int ownerPartyId = 0, byte grade = 0)
        {
            // A repeated id is ignored. The first drop's position, count and owner stand.
            if (drops.ContainsKey(dropId)) return;
            var drop = new Drop { DropId = dropId, MainId = mainId, SubId = subId, Count = count,
                Money = money, OwnerChaNum = ownerChaNum, OwnerPartyId = ownerPartyId,
                Grade = grade, SeenAt = Time.unscaledTime };
            drop.Root = Build(drop, position);
            drops[dropId] = drop;
        }

        public void Remove(int dropId, int takerChaNum = 0)
        {
            if (!drops.TryGetValue(dropId, out var drop)) return;
            // Taken out of the table before the object check, so a drop whose object is already
            // gone still stops being pickable.
            drops.Remove(dropId);
            if (drop.Root == null) return;

            // Taken by us: fly it to the player rather than blinking it out.
            if (takerChaNum != 0 && takerChaNum == GameSession.ChaNum && player != null)
            {
                StartCoroutine(FlyToTaker(drop.Root, player));
                return;
            }
            Destroy(drop.Root);
        }

        // The drop leaves the ground for whoever takes it - rising and shrinking toward the taker's chest rather than vanishing, because a
        // pickup that pops is indistinguishable from one that failed.
        IEnumerator FlyToTaker(GameObject root, Transform taker)
        {
            // The floating name would trail into the taker's chest - only the visible shape travels.
            foreach (var label in root.GetComponentsInChildren<TextMesh>())
                Destroy(label.gameObject);

            Vector3 from = root.transform.position;
            Vector3 scale = root.transform.localScale;
            // The flight aims this far above the taker's origin and follows it as it moves.
            float chest = 33f;
            // The arc peaks at a quarter of the distance to the chest point. For example, 40 units
            // away gives a rise of 10 at mid-flight.
            float arc = Vector3.Distance(from, taker.position + Vector3.up * chest) * 0.25f;

            for (float t = 0f; t < FlightSeconds; t += Time.deltaTime)
            {
                // Either end can vanish mid-flight: Clear destroys the root, or the taker is
                // despawned.
                if (root == null || taker == null) yield break;
                float u = Mathf.Clamp01(t / FlightSeconds);
                Vector3 to = taker.position + Vector3.up * chest;
                // Squared progress: halfway through the time it has covered a quarter of the way.
                Vector3 pos = Vector3.Lerp(from, to, u * u);                // accelerates into the taker
                pos.y += Mathf.Sin(u * Mathf.PI) * arc;                     // and up first, so it reads as a pickup not a slide
                root.transform.position = pos;
                root.transform.localScale = scale * Mathf.Lerp(1f, 0.2f, u);
                yield return null;
            }
            // The loop ends on elapsed time, so the last drawn frame may stop short of the chest
            // at a scale a little above 0.2.
            if (root != null) Destroy(root);
        }

        // The drops around a point that are not reserved for someone else, measured on the ground plane - the basis for a pet collecting,
        // which takes everything within its pickup range rather than one named drop.
        public void DropsWithin(Vector3 from, float maxRange, List<int> into)
        {
            // The caller's list is reused and emptied first, so it never keeps drops from an
            // earlier call.
            into.Clear();
            float maxSqr = maxRange * maxRange;
            foreach (var kv in drops)
            {
                var drop = kv.Value;
                if (drop.Root == null || ReservedForOther(drop)) continue;
                // Height is ignored, so a drop well above or below the point still counts if it is
                // close across the ground.
                var delta = drop.Root.transform.position - from; delta.y = 0f;
                if (delta.sqrMagnitude <= maxSqr) into.Add(drop.DropId);
            }
        }

        // The closest drop not reserved for someone else within reach, 0 if there is none.
        public int NearestDrop(Vector3 from, float maxRange, out Vector3 at)
        {
            at = Vector3.zero;
            // Zero means nothing was found; in that case at stays Vector3.zero.
            int chosen = 0;
            float bestSqr = maxRange * maxRange;
            foreach (var kv in drops)
            {
                var drop = kv.Value;
                if (drop.Root == null || ReservedForOther(drop)) continue;
                var delta = drop.Root.transform.position - from; delta.y = 0f;
                float d = delta.sqrMagnitude;
                // Strictly nearer than the current best. A drop exactly at maxRange is skipped
                // here but counted by DropsWithin's <=, and a tie keeps whichever the dictionary
                // yielded first.
                if (d >= bestSqr) continue;
                bestSqr = d; chosen = drop.DropId;
                at = drop.Root.transform.position;
            }
            return chosen;
        }

        // The closest drop this pet is actually allowed to take under the player's pickup flags, 0 if nothing in reach suits it.
        public int NearestDropForPet(int petFlags, Vector3 from, float maxRange, out Vector3 at)
        {
            at = Vector3.zero;
            int chosen = 0;
            float bestSqr = maxRange * maxRange;
            // Zero flags return before any search, so at is still zero.
            if (petFlags == 0) return 0;   // nothing configured - a disabled pet should not be reaching for loot at all

            foreach (var kv in drops)
            {
                var drop = kv.Value;
                if (drop.Root == null || ReservedForOther(drop)) continue;
                if (!PetMayTake(petFlags, drop)) continue;
                var delta = drop.Root.transform.position - from; delta.y = 0f;
                float d = delta.sqrMagnitude;
                if (d >= bestSqr) continue;
                bestSqr = d; chosen = drop.DropId;
                at = drop.Root.transform.position;
            }
            return chosen;
        }

        static bool PetMayTake(int petFlags, Drop drop)
        {
            // Money needs bit 1 or bit 8 (9 is the two together). The item bits below never apply
            // to it.
            if (drop.Money > 0) return (petFlags & 9) != 0;

            var item = RanItemTable.Get(drop.MainId, drop.SubId);
            // An item the table does not know is never taken by a pet.
            if (item == null) return false;
            if (item.IsQuestionItem) return (petFlags & 32) != 0;
            // The question-item check comes first, so bit 1 alone ("any item") never takes
            // question items. Those need bit 32.
            if ((petFlags & 1) != 0) return true;
            if ((petFlags & 2) != 0 && item.Level == LevelHigh) return true;
            if ((petFlags & 4) != 0 && (item.TypeId == TypeCure || item.TypeId == TypeReleaseCure)) return true;
            if ((petFlags & 16) != 0 && (item.TypeId == TypeGrinding || item.TypeId == TypeMaterials)) return true;
            // Materials are accepted under either bit 16 or bit 64.
            if ((petFlags & 64) != 0 && item.TypeId == TypeMaterials) return true;
            return false;
        }

        public void Clear()
        {
            // The table empties even where an object was already destroyed. Labels are pruned on
            // the next billboard pass.
            foreach (var kv in drops) if (kv.Value.Root != null) Destroy(kv.Value.Root);
            drops.Clear();
        }

        // Drops rest just above the ground found under them; where there is none, the given point stands.
        static Vector3 SnapToGround(Vector3 p)
        {
            // Looks from 60 units above down a 200-unit ray on layer 8, finding ground from 60
            // above to 140 below the point. The drop then rests 0.5 above the hit.
            if (Physics.Raycast(p + Vector3.up * 60f, Vector3.down, out var hit, 200f, 1 << 8))
                return new Vector3(p.x, hit.point.y + 0.5f, p.z);
            return p;
        }

        GameObject Build(Drop drop, Vector3 position)
        {
            var root = new GameObject($"Drop{drop.DropId}");
            root.transform.SetParent(transform, false);
            root.transform.position = SnapToGround(position);
            root.layer = DropLayer;
            SpawnFieldEffect(drop, root.transform);
            BuildLabel(drop, root.transform);

            // The tap target: a trigger sphere around the drop, tagged with the drop it stands for.
            var hitbox = root.AddComponent<SphereCollider>();
            // The centre is at Hover height. With radius 9 the tap sphere spans from 3 below the
            // drop to 15 above it.
            hitbox.center = new Vector3(0f, Hover, 0f);
            hitbox.radius = 9f;
            hitbox.isTrigger = true;
            root.AddComponent<RanGroundDropTag>().DropId = drop.DropId;
            return root;
        }

        // When there are more than MaxLabelsShown candidates at once the furthest back off.
        const int MaxLabelsShown = 10;

        // Only drops this near the player get a name at all.
        const float LabelRange = 60f;

        // Label height in screen pixels, and the height the name mesh has at scale one.
        const float LabelPixels = 26f;
        const float LabelPixelsMin = 13f;
        const float DesignLabelHeight = 0.288f;

        // The text a drop's plate shows: the amount for zenny, otherwise the graded name and the count.
        string LabelFor(Drop drop)
        {
            // Grouped with the current culture's separator, e.g. 1234567 as "1,234,567" in an
            // English culture.
            if (drop.Money > 0) return drop.Money.ToString("N0");
            var it = RanItemTable.Get(drop.MainId, drop.SubId);
            // An item missing from the table still gets a plate, showing its two ids.
            if (it == null) return $"({drop.MainId},{drop.SubId})";
            string name = RanItemCustom.GradedName(it.Name, drop.Grade);
            // A count of one is left off the name.
            return drop.Count > 1 ? $"{name} x{drop.Count}" : name;
        }

        Color ColourFor(Drop drop)
        {
            // Zenny has its own colour; items are coloured by level, and unknown items get the
            // default.
            if (drop.Money > 0) return RanItemColors.Money;
            var it = RanItemTable.Get(drop.MainId, drop.SubId);
            return it != null ? RanItemColors.Rank(it.Level) : RanItemColors.Default;
        }

        static Material plateMaterial;

        // One shared dark, translucent plate material behind every label.
        static Material PlateMaterial()
        {
            if (plateMaterial != null) return plateMaterial;
            // Falls back to another built-in shader when the first is not in the build. The
            // material is static and shared, and is never destroyed with a drop.
            plateMaterial = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"))
            {
                color = new Color(0f, 0f, 0f, 0.65f),
            };
            return plateMaterial;
        }

        // The effect every zenny drop shows on the ground.
        const string MoneyFieldEffect = "Drop_Normal_etc01.egp";

        // How bright a drop's effect is drawn; both passes in DimFieldEffect scale colour by it.
        const float DropGlow = 0.45f;

        // Spawns the field effect of the drop on the ground - the money pile for zenny, the item's own field file otherwise.
        static void SpawnFieldEffect(Drop drop, Transform parent)
        {
            string file = null;
            if (drop.Money > 0)
                file = MoneyFieldEffect;
            else
            {
                var item = RanItemTable.Get(drop.MainId, drop.SubId);
                if (item != null) file = item.FieldFile;
            }
            if (string.IsNullOrEmpty(file)) return;

            // The bundle carries the effect as a prefab named without its extension. A missing one is logged rather than left to wonder
            // why a drop was dark.
            string key = System.IO.Path.GetFileNameWithoutExtension(file);
            var prefab = RanMapBundles.Load<GameObject>("Effects/" + key);
            if (prefab == null)
            {
                Debug.Log($"[drop] no prefab Effects/{key} for '{file}' - run RAN Mobile > Build Skill Effects, which now "
                          + "collects the item drop effects too.");
                return;
            }

            var fx = Instantiate(prefab, parent, false);
            fx.name = "FieldEffect";
            fx.transform.localPosition = Vector3.zero;

            DimFieldEffect(fx);
        }

        // Scales an effect's particles and its renderers' materials down to DropGlow.
        static void DimFieldEffect(GameObject fx)
        {
            // Start colour RGB only; the alpha is left where the effect put it.
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                var sc = main.startColor;
                // Only a single start colour is dimmed. Gradient and random modes are left at full
                // brightness.
                if (sc.mode == ParticleSystemGradientMode.Color)
                {
                    var c = sc.color;
                    // With DropGlow 0.45, a white start colour becomes (0.45, 0.45, 0.45) and
                    // keeps its alpha.
                    sc.color = new Color(c.r * DropGlow, c.g * DropGlow, c.b * DropGlow, c.a);
                    main.startColor = sc;
                }
            }
            foreach (var r in fx.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.materials;                                                     // this copy, not the prefab's material
                RanOwnedMaterial.OwnAll(fx, mats);                                          // destroyed with the effect, or the next drop leaks one
                foreach (var m in mats)
                {
                    if (m == null || !m.HasProperty("_Color")) continue;
                    var c = m.color;
                    m.color = new Color(c.r * DropGlow, c.g * DropGlow, c.b * DropGlow, c.a);
                }
            }
        }

        void BuildLabel(Drop drop, Transform parent)
        {
            // Plate first; it is placed just behind the name each frame.
            var plate = GameObject.CreatePrimitive(PrimitiveType.Quad);
            plate.name = "Plate";
            plate.transform.SetParent(parent, false);
            Destroy(plate.GetComponent<Collider>());    // it must not take the tap the pickup collider is meant to catch
            var plateR = plate.GetComponent<MeshRenderer>();
            plateR.sharedMaterial = PlateMaterial();
            plateR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            plateR.receiveShadows = false;

            var go = new GameObject("Name", typeof(TextMesh));
            go.transform.SetParent(parent, false);
            var mesh = go.GetComponent<TextMesh>();
            RanWorldText.ApplyGameFont(mesh);
            mesh.text = LabelFor(drop);
            mesh.color = ColourFor(drop);
            mesh.anchor = TextAnchor.MiddleCenter;
            mesh.alignment = TextAlignment.Center;
            mesh.fontSize = 48;
            mesh.characterSize = 0.06f;
            var meshR = go.GetComponent<MeshRenderer>();
            meshR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshR.receiveShadows = false;
            meshR.sortingOrder = 1;

            // The width the word draws to, estimated from its length when the renderer reports no bounds.
            float textWidth = meshR.bounds.size.x;
            // About 0.3 world units per character, so a 10-character name is taken as 3 wide. Null
            // text counts as one character.
            if (textWidth <= 0.01f) textWidth = (mesh.text?.Length ?? 1) * 0.3f;

            labels.Add(new Label { Plate = plate.transform, Text = go.transform, Mesh = mesh, TextWidth = textWidth, DropId = drop.DropId });
        }

        Transform player;

        Camera worldCamera;

        void Update()
        {
            // With nothing on the ground, labels are not billboarded and taps are not read.
            if (drops.Count == 0) return;

            if (worldCamera == null) worldCamera = Camera.main;
            if (worldCamera == null) return;

            BillboardLabels();

            if (!RanPointerGesture.TapReleasedThisFrame(out var screen, out var mouse)) return;

            // A tap over an inventory slot or any other panel is a menu action, never an item's floor beneath it.
            if (mouse || RanPointerGesture.IsOverUI(screen)) return;

            // The hitbox is a trigger, so triggers must be asked for explicitly, whatever the
            // project's default for queries hitting triggers.
            if (!Physics.Raycast(worldCamera.ScreenPointToRay(screen), out var hit,
                10000f, 1 << DropLayer, QueryTriggerInteraction.Collide)) return;
            var tag = hit.collider.GetComponent<RanGroundDropTag>();
            if (tag == null) return;

            // Runs before the box-option check, so even a refused pickup drops the combat
            // reservation.
            FindAnyObjectByType<CombatController>()?.CancelReservation();

            // A pickup the box options refuse is answered with a notice instead of being sent.
            if (RanQBoxOption.BlocksPickup(tag.DropId, out string notice))
            {
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(notice);
                return;
            }
            WorldNet.Instance?.SendPickupItem(tag.DropId);
        }

        void BillboardLabels()
        {
            var rot = worldCamera.transform.rotation;
            var cam = worldCamera.transform.position;
            var fwd = worldCamera.transform.forward;
            bool ortho = worldCamera.orthographic;
            // Kept at least 1 so the per-pixel divisions below never divide by zero.
            float screenH = Mathf.Max(1, Screen.height);
            float worldPerPixel = ortho ? worldCamera.orthographicSize * 2f / screenH : 0f;       // world units one device pixel spans
            // Perspective world units per pixel are 2 × depth × tan(fov/2) / screenH. For example,
            // a 60° view, 1080 px tall, with a label 100 units deep gives 2 × 100 × 0.577 / 1080 ≈
            // 0.107 units per pixel.
            float tilt = !ortho ? Mathf.Tan(worldCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) / screenH : 0f;

            // In pixels rather than world units, so the same label reads at the same size whatever the zoom.
            float pixelHeight = Mathf.Clamp(screenH * 0.028888889f, LabelPixelsMin, LabelPixels);
            // Walked backwards so RemoveAt does not skip the label that slides into the freed
            // slot.
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                var l = labels[i];
                if (l.Text == null || l.Plate == null) { labels.RemoveAt(i); continue; }

                // Depth is measured along the camera's forward axis, the distance perspective divides by. Guarding depth >= 1 stops a
                // label that has passed the camera from being mirrored about it.
                float depth = Vector3.Dot(l.Text.position - cam, fwd);
                // A label closer than one unit is sized as if one unit deep.
                if (depth < 1f) depth = 1f;
                float wpp = ortho ? worldPerPixel : (2f * depth * tilt);
                float height = pixelHeight * wpp;               // world units tall, at this label's own distance

                l.Text.rotation = rot;
                // The name sits Hover above the drop plus most of its own height, so it grows
                // upward rather than into the effect.
                l.Text.localPosition = new Vector3(0f, Hover + height * 0.9f, 0f);
                // The mesh is DesignLabelHeight tall at scale one. A height of 2.88 world units
                // gives a scale of 10.
                l.Text.localScale = Vector3.one * (height / DesignLabelHeight);

                // What the overlap pass reads: the anchor, and the half extents on screen in pixels.
                l.BasePos = l.Text.position;
                l.Depth = depth;
                l.WorldPerPixel = wpp;

                float w = l.TextWidth + height * 0.35f;
                // Converts the padded world width into half a width in screen pixels at this
                // label's depth.
                l.HalfW = w * 0.5f / wpp;
                l.HalfH = pixelHeight * 1.15f * 0.5f;

                Vector3 sp = worldCamera.WorldToScreenPoint(l.BasePos);
                // A point behind the camera projects with z ≤ 0 and is never shown.
                l.OnScreen = sp.z > 0f;
                l.Screen = new Vector2(sp.x, sp.y);
            }
            PickLabelsToShow();
            PlaceLabels(rot);
        }

        // Each shown label's plate, facing the camera just behind the name and padded in proportion to the glyph height.
        void PlaceLabels(Quaternion facing)
        {
            for (int i = 0; i < labels.Count; i++)
            {
                var l = labels[i];
                if (l.Text == null || l.Plate == null || !l.Shown) continue;

                float height = l.Text.localScale.y * DesignLabelHeight;
                l.Plate.rotation = facing;
                // Rotated by the camera's facing, +z is the view direction, so the plate sits 0.05
                // further from the camera than the text.
                l.Plate.position = l.Text.position + facing * new Vector3(0f, 0f, 0.05f);
                // The plate is padded to 1.15 times the glyph height, with extra width of 0.35 of
                // it.
                l.Plate.localScale = new Vector3(l.TextWidth + height * 0.35f, height * 1.15f, 1f);
            }
        }

        // Which labels this frame shows: those on screen and within LabelRange of the player, nearest first up to MaxLabelsShown.
        void PickLabelsToShow()
        {
            // Distance is taken from the skill effects' player body. Without one, the camera
            // stands in as the reference point.
            var player = RanSkillEffects.Instance != null ? RanSkillEffects.Instance.PlayerTransform : null;
            Vector3 playerPos = player != null ? player.position : worldCamera.transform.position;

            shown.Clear();
            for (int i = 0; i < labels.Count; i++)
            {
                var l = labels[i];
                if (l.Text == null) continue;
                l.FromPlayer = Vector3.Distance(l.BasePos, playerPos);
                l.Shown = l.OnScreen && l.FromPlayer <= LabelRange;
                if (l.Shown) shown.Add(l);
            }

            if (shown.Count > MaxLabelsShown)
            {
                // Sorted only when over the cap; below it every candidate stays shown.
                shown.Sort(NearFirst);
                for (int i = MaxLabelsShown; i < shown.Count; i++) shown[i].Shown = false;
            }

            for (int i = 0; i < labels.Count; i++)
            {
                var l = labels[i];
                if (l.Text == null) continue;
                // Toggled only when the state changes, so unchanged labels are not reactivated
                // every frame.
                if (l.Mesh != null && l.Mesh.gameObject.activeSelf != l.Shown) l.Mesh.gameObject.SetActive(l.Shown);
                if (l.Plate != null && l.Plate.gameObject.activeSelf != l.Shown) l.Plate.gameObject.SetActive(l.Shown);
            }
        }

        sealed class Label
        {
            public Transform Plate, Text;
            public TextMesh Mesh;
            public float TextWidth;
            public Vector2 Screen;
            public float HalfW, HalfH, Depth;
            public bool OnScreen;
            public float WorldPerPixel;
            public Vector3 BasePos;
            public int DropId;
            public float FromPlayer;
            public bool Shown = true;
        }

        static readonly Comparison<Label> NearFirst = (a, b) =>
        {
            int byDistance = a.FromPlayer.CompareTo(b.FromPlayer);
            // List.Sort is not stable. Breaking distance ties by DropId keeps the same one of two
            // equidistant labels shown every frame, so they do not swap back and forth.
            return byDistance != 0 ? byDistance : a.DropId.CompareTo(b.DropId);
        };


        readonly List<Label> shown = new List<Label>();

        sealed class Drop
        {
            public int DropId, MainId, SubId, Count, Money;
            public int OwnerChaNum, OwnerPartyId;
            public byte Grade;                              // the item's grade, shown in its name
            public GameObject Root;
            public float SeenAt;                            // when this client was told of it
        }

    }

    // Marks a ground drop so a tap can be mapped to a pickup without guessing from geometry.
    public sealed class RanGroundDropTag : MonoBehaviour
    {
        public int DropId;
    }
}
