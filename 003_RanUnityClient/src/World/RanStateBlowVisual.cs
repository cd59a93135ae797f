using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The state blows seen on every figure (players by character number, mobs by gaea id),
    /// kept in the four slots RanStateBlow uses, and their look: the figure is tinted with the
    /// colour of its blow (slot 0 first), and a frozen or petrified mob stops animating until
    /// the blow ends. Blows run out on their own; a cure clears those in its disorder mask.
    /// </summary>
    public static class RanStateBlowVisual
    {
        private const int Slots = RanStateBlow.SlotCount;
        /// <summary>Types up to Frozen share slot 0; the later ones take a slot each.</summary>
        private const int SharedUpTo = RanStateBlow.Frozen;

        private struct Active { public int Type; public float Until; }

        private static readonly Dictionary<int, Active[]> players = new Dictionary<int, Active[]>();
        private static readonly Dictionary<int, Active[]> mobs = new Dictionary<int, Active[]>();

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        public static void Apply(int chaNum, int blow, float duration) => Set(players, chaNum, blow, duration, false);

        public static void ApplyToMob(int gaeaId, int blow, float duration) => Set(mobs, gaeaId, blow, duration, true);

        /// <summary>Clears the player's blows whose disorder bit is in the mask.</summary>
        public static void Cure(int chaNum, int cureMask) => Clear(players, chaNum, cureMask, false);

        public static void CureMob(int gaeaId, int cureMask) => Clear(mobs, gaeaId, cureMask, true);

        /// <summary>The blow type in a player's slot (0 for none) and its seconds left.</summary>
        public static int BlowOf(int chaNum, int slot, out float left) => Read(players, chaNum, slot, out left);

        public static int MobBlowOf(int gaeaId, int slot, out float left) => Read(mobs, gaeaId, slot, out left);

        /// <summary>The player left view: its blows and tint go.</summary>
        public static void Forget(int chaNum)
        {
            if (players.Remove(chaNum)) Show(chaNum, false, null);
        }

        public static void ForgetMob(int gaeaId)
        {
            if (mobs.Remove(gaeaId)) Show(gaeaId, true, null);
        }

        /// <summary>True while a mob is frozen or turned to stone (its animation is held).</summary>
        public static bool IsMobFrozen(int gaeaId)
        {
            if (!mobs.TryGetValue(gaeaId, out var slots)) return false;
            for (int i = 0; i < Slots; i++)
            {
                int t = Live(slots[i]);
                if (t == RanStateBlow.Frozen || t == RanStateBlow.Stone) return true;
            }
            return false;
        }

        private static int SlotOf(int type) => type <= SharedUpTo ? 0 : type - SharedUpTo;

        private static int Live(Active a) => a.Type != RanStateBlow.None && Time.time < a.Until ? a.Type : RanStateBlow.None;

        private static void Set(Dictionary<int, Active[]> table, int id, int blow, float duration, bool mob)
        {
            if (blow <= RanStateBlow.None || duration <= 0f) return;
            int slot = SlotOf(blow);
            if (slot < 0 || slot >= Slots) return;
            if (!table.TryGetValue(id, out var slots)) table[id] = slots = new Active[Slots];
            slots[slot] = new Active { Type = blow, Until = Time.time + duration };
            Refresh(table, id, mob);
            Ticker.Ensure();
        }

        private static void Clear(Dictionary<int, Active[]> table, int id, int cureMask, bool mob)
        {
            if (cureMask == 0 || !table.TryGetValue(id, out var slots)) return;
            for (int i = 0; i < Slots; i++)
                if ((RanStateBlow.DisorderOf(slots[i].Type) & cureMask) != 0) slots[i] = default(Active);
            Refresh(table, id, mob);
        }

        private static int Read(Dictionary<int, Active[]> table, int id, int slot, out float left)
        {
            left = 0f;
            if (slot < 0 || slot >= Slots || !table.TryGetValue(id, out var slots)) return RanStateBlow.None;
            int type = Live(slots[slot]);
            if (type != RanStateBlow.None) left = Mathf.Max(0f, slots[slot].Until - Time.time);
            return type;
        }

        /// <summary>Repaints one figure from its live blows; a figure with none left is dropped.</summary>
        private static void Refresh(Dictionary<int, Active[]> table, int id, bool mob)
        {
            if (!table.TryGetValue(id, out var slots)) return;
            Color? tint = null;
            bool any = false;
            for (int i = 0; i < Slots; i++)
            {
                int t = Live(slots[i]);
                if (t == RanStateBlow.None) continue;
                any = true;
                if (tint == null) tint = RanStateBlow.TintOf(t);
            }
            if (!any) table.Remove(id);
            Show(id, mob, tint);
        }

        private static void Show(int id, bool mob, Color? tint)
        {
            Transform root = FigureOf(id, mob);
            if (root == null) return;
            var look = root.GetComponent<BlowLook>();
            if (tint == null && look == null) return;
            if (look == null) look = root.gameObject.AddComponent<BlowLook>();
            look.Paint(tint);
            if (mob)
            {
                var anim = WorldNet.Instance != null ? WorldNet.Instance.MobAnimator(id) : null;
                look.Hold(anim, IsMobFrozen(id));
            }
        }

        private static Transform FigureOf(int id, bool mob)
        {
            if (mob) return WorldNet.Instance != null ? WorldNet.Instance.MobRoot(id) : null;
            if (id == GameSession.ChaNum)
            {
                var self = GameObject.FindWithTag("Player");
                return self != null ? self.transform : null;
            }
            var remote = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(id) : null;
            return remote != null ? remote.transform : null;
        }

        /// <summary>The tint and animation hold on one figure; the figure's own property blocks come back when it clears.</summary>
        private sealed class BlowLook : MonoBehaviour
        {
            private readonly Dictionary<Renderer, MaterialPropertyBlock> saved = new Dictionary<Renderer, MaterialPropertyBlock>();
            private Animator held;
            private float heldSpeed = 1f;

            public void Paint(Color? tint)
            {
                if (tint == null)
                {
                    foreach (var kv in saved)
                        if (kv.Key != null) kv.Key.SetPropertyBlock(kv.Value);
                    saved.Clear();
                    return;
                }
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    if (!saved.ContainsKey(r))
                    {
                        var own = new MaterialPropertyBlock();
                        r.GetPropertyBlock(own);
                        saved[r] = own;
                    }
                    var block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block);
                    block.SetColor(BaseColorId, tint.Value);
                    block.SetColor(ColorId, tint.Value);
                    r.SetPropertyBlock(block);
                }
            }

            public void Hold(Animator anim, bool frozen)
            {
                if (frozen && anim != null && held == null)
                {
                    held = anim;
                    heldSpeed = anim.speed;
                    anim.speed = 0f;
                }
                else if (!frozen && held != null)
                {
                    held.speed = heldSpeed;
                    held = null;
                }
            }
        }

        /// <summary>Runs the blows out: a few times a second, figures whose blow ended are repainted.</summary>
        private sealed class Ticker : MonoBehaviour
        {
            private const float Interval = 0.25f;
            private static Ticker instance;
            private float next;
            private readonly List<int> ids = new List<int>();

            public static void Ensure()
            {
                if (instance != null) return;
                var go = new GameObject("RanStateBlowVisual");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Ticker>();
            }

            private void Update()
            {
                if (Time.time < next) return;
                next = Time.time + Interval;
                Sweep(players, false);
                Sweep(mobs, true);
            }

            private void Sweep(Dictionary<int, Active[]> table, bool mob)
            {
                ids.Clear();
                foreach (var kv in table)
                {
                    for (int i = 0; i < Slots; i++)
                    {
                        // A slot that ran out since the last look needs a repaint.
                        if (kv.Value[i].Type != RanStateBlow.None && Live(kv.Value[i]) == RanStateBlow.None)
                        {
                            kv.Value[i] = default(Active);
                            ids.Add(kv.Key);
                            break;
                        }
                    }
                }
                foreach (int id in ids) Refresh(table, id, mob);
            }
        }
    }
}
