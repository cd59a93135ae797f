using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The Quest/Party/Target button column. Each button toggles its tracker
    /// window; pressing the active button again folds the dock.</summary>
    public sealed class RanHudPanelDock : MonoBehaviour
    {
        /// <summary>
        /// Points at the most recently created dock, and only that same dock clears it on destroy.
        /// </summary>
        public static RanHudPanelDock Instance { get; private set; }

        // mode: 0=quest, 1=party, 2=hidden.
        private const string ModeKey = "Ran_Dock_Mode";
        public const int ModeFolded = 2;
        // Opens the Target window in place of Quest/Party; pressing it again folds the dock.
        public const int ModeTarget = 3;

        // Fraction of the supplied art's canvas taken by the visible disc; the button is
        // enlarged by its inverse so the transparent halo does not shrink the icon.
        private const float ArtFill = 0.744f;

        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.55f);

        private UnityEngine.UI.Image questIcon;
        private UnityEngine.UI.Image partyIcon;
        private UnityEngine.UI.Image targetIcon;
        private UnityEngine.UI.Image targetGlyph;
        private float scale = 1f;

        public static RanHudPanelDock Create(RectTransform parent, float hudScale)
        {
            RanTargetListPanel.Create(parent, hudScale);
            var go = new GameObject("RanHudPanelDock", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            // Stretched over the whole parent so each button's layout anchor resolves against the
            // full HUD rect.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            var dock = go.AddComponent<RanHudPanelDock>();
            dock.scale = hudScale;
            dock.questIcon = dock.MakeButton("dockQuest", "quest", 0);
            dock.partyIcon = dock.MakeButton("dockParty", "party", 1);
            dock.targetIcon = dock.MakeTargetButton();

            Instance = dock;
            dock.ApplyState();
            return dock;
        }

        /// <summary>
        /// Persisted in PlayerPrefs and saved on every write, so the chosen panel survives
        /// restarts. Defaults to 0 (quest) when unset.
        /// </summary>
        private int Mode
        {
            get { return PlayerPrefs.GetInt(ModeKey, 0); }
            set { PlayerPrefs.SetInt(ModeKey, value); PlayerPrefs.Save(); }
        }

        private UnityEngine.UI.Image MakeButton(string layoutId, string iconId, int mode)
        {
            var c = RanHudLayout.Circle(layoutId);
            float d = c.z * scale;
            var go = new GameObject(layoutId, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            go.transform.SetParent(transform, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = RanHudLayout.AnchorOf(layoutId);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(c.x, c.y) * scale;
            // Supplied Quest/Party artwork is sized by measured disc bounds so its
            // transparent halo does not increase the visible gap between buttons.
            float buttonSize = RanMenuIcons.IsSuppliedArt(iconId) ? d / ArtFill : d;
            rt.sizeDelta = new Vector2(buttonSize, buttonSize);

            var img = go.GetComponent<UnityEngine.UI.Image>();
            img.sprite = RanMenuIcons.Get(iconId);
            img.preserveAspect = true;
            img.raycastTarget = true;  // the whole icon is a touch target

            var button = go.AddComponent<UnityEngine.UI.Button>();
            button.transition = Selectable.Transition.None;
            // Pressing the active button folds the dock (2), and any other press switches to this
            // mode. From quest, quest gives 2 and party gives 1.
            button.onClick.AddListener(() => { Mode = Mode == mode ? ModeFolded : mode; ApplyState(); });
            return img;
        }

        private UnityEngine.UI.Image MakeTargetButton()
        {
            // Sit immediately below the Party icon with the same gap the icons have,
            // so the three read as one column (layout.json dockTarget carries no pos).
            var quest = RanHudLayout.Circle("dockQuest");
            var party = RanHudLayout.Circle("dockParty");
            var pitch = new Vector2(party.x - quest.x, party.y - quest.y);
            // If quest and party sit less than 1 unit apart the pitch is unusable, so fall back to
            // one diameter straight down.
            if (pitch.sqrMagnitude < 1f) pitch = new Vector2(0f, -party.z);
            // Drawn at 0.86 of the Party diameter, so 70 at scale 1 gives 60.2.
            float d = party.z * scale * 0.86f;
            var go = new GameObject("dockTarget", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            go.transform.SetParent(transform, false);
            var rt = go.GetComponent<RectTransform>();
            // Uses Party's anchor so the offset from Party's position lands in the same frame.
            rt.anchorMin = rt.anchorMax = RanHudLayout.AnchorOf("dockParty");
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = (new Vector2(party.x, party.y) + pitch) * scale;
            rt.sizeDelta = new Vector2(d, d);

            var plate = go.GetComponent<UnityEngine.UI.Image>();
            plate.sprite = RanHudSkin.Button;
            plate.preserveAspect = true;
            plate.raycastTarget = true;

            // Target glyph inset inside the round button plate.
            var icon = new GameObject("Icon", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            icon.transform.SetParent(rt, false);
            var irt = icon.GetComponent<RectTransform>();
            irt.anchorMin = Vector2.zero; irt.anchorMax = Vector2.one;
            // A 24% inset per side leaves the glyph 52% of the plate, so a 60 plate gives a 14.4
            // inset and a 31.2 glyph.
            float inset = d * 0.24f;
            irt.offsetMin = new Vector2(inset, inset); irt.offsetMax = new Vector2(-inset, -inset);
            var img = icon.GetComponent<UnityEngine.UI.Image>();
            img.sprite = RanHudSkin.Target;
            img.preserveAspect = true;
            // The glyph takes no raycasts, so taps fall through to the plate's Button.
            img.raycastTarget = false;
            targetGlyph = img;

            var button = go.AddComponent<UnityEngine.UI.Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => { SetMode(Mode == ModeTarget ? ModeFolded : ModeTarget); });
            return plate;
        }

        public void SetMode(int mode) { Mode = mode; ApplyState(); }

        /// <summary>
        /// At most one window shows: 0 quest, 1 party, 3 target. 2 or any other value hides all
        /// three and dims every icon.
        /// </summary>
        public void ApplyState()
        {
            int mode = Mode;
            RanQuestTracker.Instance?.ShowPanel(mode == 0);
            RanPartyHudBar.Instance?.SetShown(mode == 1);
            RanTargetListPanel.Instance?.SetShown(mode == ModeTarget);
            if (questIcon != null)
            {
                questIcon.color = mode == 0 ? Color.white : Dim;
            }
            if (partyIcon != null)
            {
                partyIcon.color = mode == 1 ? Color.white : Dim;
            }
            if (targetIcon != null)
            {
                targetIcon.color = mode == ModeTarget ? Color.white : Dim;
                if (targetGlyph != null) targetGlyph.color = mode == ModeTarget ? Color.white : Dim;
            }
        }

        private void OnDestroy()
        {
            // A newer dock may already have registered, so its reference is left in place.
            if (Instance == this) Instance = null;
        }
    }
}
