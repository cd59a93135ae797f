/*
 * Holds the fixed design data of the mobile HUD: layout lookups, vitals-plate geometry, colours,
 * chat tab definitions, shared chat buffers and two small helper components. Layout's positions
 * and sizes are not stored here but read from RanHudLayout by string id each time a property is
 * accessed. Chat lines are kept in static lists shared by all instances. The tab table decides
 * which received chat types each tab lists and which type it sends.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Mobile HUD overlay: vitals, minimap, chat and touch controls (action buttons, arm swap,
    /// movement modes, skill pages), placed from the responsive layout coordinates.
    /// </summary>
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        /// <summary>
        /// Each property below queries RanHudLayout by id when read and does not cache. Pos and
        /// Size give 2D values and Diameter a single size. Circle gives a Vector3 whose x and y are
        /// the centre and whose z is the diameter, as RanHudPanelDock reads it.
        /// </summary>
        private static class Layout
        {
            public const float RefHeight = 845f;

            /// <summary>
            /// Fixed chat panel dimensions, used alongside the layout-driven chat rectangle.
            /// </summary>
            public const float ChatTabHeight = 46f;
            public const float ChatInputHeight = 48f;
            public const float ChatPad = 10f;
            public const float ChatSendWidth = 120f;
            // Width of the scrollbar on the received-log column.
            public const float ChatScrollWidth = 10f;
            public const float ChatTypeWidth = 120f;

            public static Vector2 VitalsPos => RanHudLayout.Pos("vitals");
            public static float VitalsWidth => RanHudLayout.Size("vitals").x;
            public static Vector2 CpRowPos => RanHudLayout.Pos("cpRow");
            public static float VitalRowHeight => RanHudLayout.Size("cpRow").y;
            public static Vector2 EnergyIconPos => RanHudLayout.Pos("energyIcon");
            public static Vector2 PetIconPos => RanHudLayout.Pos("petIcon");
            public static Vector2 LevelPos => RanHudLayout.Pos("level");
            public static float LevelWidth => RanHudLayout.Size("level").x;
            public static Vector2 PingPos => RanHudLayout.Pos("ping");
            public static Vector2 FpsPos => RanHudLayout.Pos("fps");
            public static Vector2 ClockPos => RanHudLayout.Pos("clock");
            public static Vector2 ClockSize => RanHudLayout.Size("clock");
            public static Vector2 CoordPos => RanHudLayout.Pos("coord");
            public static Vector2 CoordSize => RanHudLayout.Size("coord");
            public static Vector2 MinimapPos => RanHudLayout.Pos("minimap");
            public static Vector2 MinimapSize => RanHudLayout.Size("minimap");
            public static Vector2 MenuPos => RanHudLayout.Pos("menu");
            public static Vector2 MenuSize => RanHudLayout.Size("menu");
            public static Vector2 QuestPos => RanHudLayout.Pos("quest");
            public static Vector2 QuestSize => RanHudLayout.Size("quest");
            public static Vector2 BagPos => RanHudLayout.Pos("bag");
            public static Vector2 BagSize => RanHudLayout.Size("bag");
            public static Vector2 QuickPos => RanHudLayout.Pos("quick");
            public static float QuickSize => RanHudLayout.Diameter("quick");
            public static Vector2 ClubPos => RanHudLayout.Pos("pk");
            public static Vector2 SocialSize => RanHudLayout.Size("pk");
            public static Vector2 BonusPos => RanHudLayout.Pos("bonus");
            public static Vector2 BonusSize => RanHudLayout.Size("bonus");
            public static Vector2 NoticePos => RanHudLayout.Pos("notice");
            public static Vector2 NoticeSize => RanHudLayout.Size("notice");
            public static Vector2 TargetPos => RanHudLayout.Pos("target");
            public static Vector2 TargetSize => RanHudLayout.Size("target");

            /// <summary>
            /// Builds a new four-element array on every read, so a caller that loops should read it
            /// once into a local.
            /// </summary>
            public static Vector3[] Items => new Vector3[]
            {
                RanHudLayout.Circle("item0"), RanHudLayout.Circle("item1"),
                RanHudLayout.Circle("item2"), RanHudLayout.Circle("item3")
            };
            public static Vector3[] Cards => new Vector3[]
            {
                RanHudLayout.Circle("card0"), RanHudLayout.Circle("card1"), RanHudLayout.Circle("card2")
            };
            /// <summary>
            /// Ten skill slots, skill0 through skill9; like Items and Cards, this allocates a fresh
            /// array on each read.
            /// </summary>
            public static Vector3[] Skills => new Vector3[]
            {
                RanHudLayout.Circle("skill0"), RanHudLayout.Circle("skill1"),
                RanHudLayout.Circle("skill2"), RanHudLayout.Circle("skill3"),
                RanHudLayout.Circle("skill4"), RanHudLayout.Circle("skill5"),
                RanHudLayout.Circle("skill6"), RanHudLayout.Circle("skill7"),
                RanHudLayout.Circle("skill8"), RanHudLayout.Circle("skill9")
            };

            public static Vector3 Attack => RanHudLayout.Circle("attack");
            /// <summary>
            /// Takes a zero-based index, but the layout ids are one-based: Page(0) reads page1 and
            /// Page(2) reads page3.
            /// </summary>
            public static Vector3 Page(int index) => RanHudLayout.Circle("page" + (index + 1));
            public static Vector3 ArmSwap => RanHudLayout.Circle("armSwap");
            public static Vector2 AmmoPos => RanHudLayout.Pos("ammo");
            public static Vector2 AmmoSize => RanHudLayout.Size("ammo");
            public static Vector3 Walk => RanHudLayout.Circle("walk");
            public static Vector3 Run => RanHudLayout.Circle("run");
            public static Vector3 Ride => RanHudLayout.Circle("ride");
            public static Vector3 Pickup => RanHudLayout.Circle("pickup");
            public static Vector3 Macro => RanHudLayout.Circle("macro");
            public static Vector3 Auto => RanHudLayout.Circle("auto");
            public static Vector2 ChatBtnPos => RanHudLayout.Pos("chatBtn");
            public static Vector2 ChatBtnSize => RanHudLayout.Size("chatBtn");
            public static Vector2 QuickChatPos => RanHudLayout.Pos("quickChat");
            public static Vector2 QuickChatSize => RanHudLayout.Size("quickChat");
            public static Vector3 TargetBtn => RanHudLayout.Circle("targetBtn");

            public static Vector2 Stick => RanHudLayout.Pos("stick");
            /// <summary>
            /// The layout stores the stick as a diameter; halving gives the radius, so a diameter
            /// of 240 yields 120.
            /// </summary>
            public static float StickRadius => RanHudLayout.Diameter("stick") * 0.5f;

            /// <summary>
            /// ChatLeft and ChatBottom come from the chat entry's position, while ChatRight and
            /// ChatHeight come from its size.
            /// </summary>
            public static float ChatLeft => RanHudLayout.Pos("chat").x;
            public static float ChatRight => RanHudLayout.Size("chat").x;
            public static float ChatBottom => RanHudLayout.Pos("chat").y;
            public static float ChatHeight => RanHudLayout.Size("chat").y;
        }

        // Vitals plate: the background frame size and the bar rects placed inside it.
        private static class PcVitals
        {
            /// <summary>
            /// Frame is the plate size. The four bars below share X 31 and width 130, so they end
            /// at 161 inside the 162 width. They step down 14 units with height 13, leaving a
            /// one-unit gap, so Exp spans 43 to 56 within the 57 height.
            /// </summary>
            public static readonly Vector2 Frame = new Vector2(162, 57);
            public static readonly Vector4 Hp = new Vector4(31, 1, 130, 13);  // X, top-down Y, W, H
            public static readonly Vector4 Mp = new Vector4(31, 15, 130, 13);
            public static readonly Vector4 Sp = new Vector4(31, 29, 130, 13);
            public static readonly Vector4 Exp = new Vector4(31, 43, 130, 13);
            public static readonly Vector2 LevelPlate = new Vector2(59, 15);
        }

        private static class Palette
        {
            public static readonly Color Hp = new Color(0.86f, 0.10f, 0.10f);
            public static readonly Color Mp = new Color(0.13f, 0.24f, 0.95f);
            public static readonly Color Sp = new Color(0.15f, 0.85f, 0.15f);
            public static readonly Color Exp = new Color(0.85f, 0.86f, 0.88f);
            public static readonly Color Cp = new Color(0.98f, 0.62f, 0.12f);
            public static readonly Color Gold = new Color(1.00f, 0.80f, 0.20f);
            public static readonly Color PingGood = new Color(0.35f, 0.95f, 0.35f);
            public static readonly Color PingBad = new Color(1.00f, 0.45f, 0.30f);
        }

        private static readonly Color PartyDotColor = new Color(0.68f, 1.0f, 0.18f); // party member #ADFF2E
        private static readonly Color PartyMasterDotColor = new Color(1.0f, 0.55f, 0.15f); // party leader #FF8C26

        /// <summary>
        /// Each tab's Mask picks which received chat types it lists, and Send is the type used when
        /// composing from that tab. Alliance appears in both the club and alliance masks. The
        /// system tab sets no Send, so that field keeps the enum default. The tab widths add up to
        /// 716.
        /// </summary>
        private static readonly ChatTabDef[] ChatTabs =
        {
            new ChatTabDef { Id = "all", Label = "ทั้งหมด", Width = 116, Mask = RanChatType.No, Send = RanChatType.Normal },
            new ChatTabDef { Id = "area", Label = "พื้นที่", Width = 100, Mask = RanChatType.Area, Send = RanChatType.Area },
            new ChatTabDef { Id = "party", Label = "ปาร์ตี้", Width = 100, Mask = RanChatType.Party | RanChatType.Master, Send = RanChatType.Party },
            new ChatTabDef { Id = "club", Label = "คลับ", Width = 88, Mask = RanChatType.Guild | RanChatType.Alliance, Send = RanChatType.Guild },
            new ChatTabDef { Id = "alliance", Label = "พันธมิตร", Width = 120, Mask = RanChatType.Alliance | RanChatType.Faction, Send = RanChatType.Alliance },
            new ChatTabDef { Id = "whisper", Label = "กระซิบ", Width = 104, Mask = RanChatType.Private, Send = RanChatType.Private },
            new ChatTabDef { Id = "system", Label = "ระบบ", Width = 88, Mask = RanChatType.System },
        };

        /// <summary>
        /// One stored chat entry: its type, text and language, plus metadata and an announce flag.
        /// </summary>
        private struct ChatLine
        {
            public RanChatLineMeta Meta;
            public bool Announce;
            public RanChatType Type;
            public string Text;
            public RanChatLang Lang;
        }

        private struct ChatTabDef
        {
            public string Id;
            public string Label;
            public float Width;
            public RanChatType Mask;
            public RanChatType Send;
        }

        /// <summary>
        /// Static, so both logs are shared by every RanHudMobile and outlive any single HUD
        /// instance; system lines are held apart from ordinary chat lines.
        /// </summary>
        private static readonly List<ChatLine> chatLines = new List<ChatLine>();
        private static readonly List<ChatLine> sysLines = new List<ChatLine>();
        private static readonly Color CardSlotGlyph = new Color(0.98f, 0.82f, 0.42f);
        /// <summary>
        /// Four colours, matching the four entries of Layout.Items; the last reuses the CP orange.
        /// </summary>
        private static readonly Color[] ItemSlotColors = { new Color(1.00f, 0.42f, 0.38f), new Color(0.48f, 0.62f, 1.00f), new Color(0.52f, 0.94f, 0.55f), Palette.Cp };

        /// <summary>
        /// Normalised anchor and pivot points for RectTransform, where (0,0) is the bottom-left and
        /// (1,1) the top-right of the parent.
        /// </summary>
        private static readonly Vector2 TopLeft = new Vector2(0f, 1f);
        private static readonly Vector2 TopRight = new Vector2(1f, 1f);
        private static readonly Vector2 BottomLeft = new Vector2(0f, 0f);
        private static readonly Vector2 BottomRight = new Vector2(1f, 0f);
        private static readonly Vector2 BottomCentre = new Vector2(0.5f, 0f);
        private static readonly Vector2 TopCentre = new Vector2(0.5f, 1f);

        /// <summary>
        /// Attached to the chat panel so that a plain tap toggles the compose state on the owning
        /// HUD.
        /// </summary>
        private sealed class ChatPanelTap : MonoBehaviour, IPointerClickHandler
        {
            public RanHudMobile Owner;

            public void OnPointerClick(PointerEventData eventData)
            {
                // A click that ends a drag, such as scrolling the log, is ignored, as is one that
                // arrives before Owner is set.
                if (eventData.dragging || Owner == null) return;
                Owner.ToggleChatComposeByTap();
            }
        }

        /// <summary>
        /// Pairs a filled Image with its caption Text; either may be null, and a null one is
        /// skipped.
        /// </summary>
        private sealed class Bar
        {
            public Image Fill;
            public Text Value;

            public void Set(float current, float max, string caption)
            {
                // Fill is current over max, clamped to 0..1: 50 of 200 gives 0.25 and 300 of 200
                // gives 1. A zero or negative max shows an empty bar instead of dividing by zero.
                if (Fill != null) Fill.fillAmount = max > 0f ? Mathf.Clamp01(current / max) : 0f;
                if (Value != null) Value.text = caption;
            }
        }
    }
}
