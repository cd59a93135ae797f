using System.Text.RegularExpressions;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Outline + font shim for the world/3D TextMesh labels (names, notices, life bars):
    ///  - the game font, swapped onto the TextMesh together with its material
    ///  - a translucent near-black (0,0,0,0.95) hull by default
    ///  - one child TextMesh per direction (4 by default, 8 on request), offset by the thickness and pushed back by half of it, sharing the parent's material.
    /// </summary>
    public static class RanWorldText
    {
        public const float OutlineBoost = 2.4f;
        private static readonly Vector2[] Offsets8 = {
            new Vector2(-.7071f,-.7071f), new Vector2(0f,-1f), new Vector2(.7071f,-.7071f),
            new Vector2(-1f,0f), new Vector2(1f,0f),
            new Vector2(-.7071f,.7071f), new Vector2(0f, 1f), new Vector2(.7071f, .7071f),
        };
        private static readonly Vector2[] Offsets4 = {
            new Vector2(-1f,-1f), new Vector2(1f,-1f), new Vector2(-1f,1f), new Vector2(1f,1f),
        };
        public const int DefaultDirections = 4;

        /// <summary>Puts the game font and its material on the TextMesh; does nothing when either is missing.</summary>
        public static void ApplyGameFont(TextMesh tm)
        {
            Font game = RanUnityClient.UI.RanFont.Main;
            if (tm == null || game == null) { return; }
            tm.font = game;
            MeshRenderer mr = tm.GetComponent<MeshRenderer>();
            if (mr != null) { mr.sharedMaterial = game.material; }
        }

        /// <summary>
        /// Adds one "Outline" child TextMesh per direction behind the face, drawn one sorting order below it. Returns the number of children added.
        /// </summary>
        public static int AddOutline(TextMesh face, float thickness,
            Color? outlineColor = null, int directions = DefaultDirections)
        {
            if (face == null || thickness <= 0f) { return 0; }
            // Example: thickness 0.5 becomes 1.2, which gives side offsets of 1.2 and a depth of
            // 0.6.
            thickness *= OutlineBoost;
            Color dark = outlineColor ?? new Color(0f, 0f, 0f, 0.95f);
            // Any count below 8 uses the 4 diagonals. Those vectors have length 1.414, so the
            // 4-direction hull reaches farther than the 8-direction one, whose vectors are unit
            // length.
            Vector2[] offsets = directions >= 8 ? Offsets8 : Offsets4;
            MeshRenderer src = face.GetComponent<MeshRenderer>();
            Material shared = src != null ? src.sharedMaterial : null;
            int baseOrder = src != null ? src.sortingOrder : 0;
            foreach (Vector2 off in offsets)
            {
                var child = new GameObject("Outline");
                // worldPositionStays false keeps the local offset relative to the face, whatever
                // its world transform.
                child.transform.SetParent(face.transform, false);
                child.transform.localPosition = new Vector3(off.x * thickness, off.y * thickness, thickness * 0.5f);
                var o = child.AddComponent<TextMesh>();
                o.text = ColorTag.Replace(face.text ?? string.Empty, string.Empty); o.font = face.font; o.fontSize = face.fontSize;
                o.fontStyle = face.fontStyle; o.characterSize = face.characterSize;
                o.anchor = face.anchor; o.alignment = face.alignment;
                o.color = dark;
                MeshRenderer r = child.GetComponent<MeshRenderer>();
                if (shared != null) { r.sharedMaterial = shared; }
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // One order below the face, so the face always draws over its hull.
                r.sortingOrder = baseOrder - 1;
            }
            // Calling this again on the same face adds another full set of children.
            return offsets.Length;
        }

        /// <summary>Replace the face text and keep any outline children in step - the outline children are plain TextMeshes, so every call site that swaps a labelled face's text should come through here.</summary>
        public static void SetText(TextMesh face, string text)
        {
            if (face == null) { return; }
            face.text = text;
            SyncOutline(face);
        }

        /// <summary>Copy the face's text, with color tags stripped, to every active Outline child — call after setting a labelled face's text directly.</summary>
        public static void SyncOutline(TextMesh face)
        {
            if (face == null) { return; }
            // Null face text is treated as empty.
            string text = ColorTag.Replace(face.text ?? string.Empty, string.Empty);
            foreach (Transform child in face.transform)
            {
                // Hidden children are skipped; SetOutlineVisible resyncs them when they are shown
                // again.
                if (child.name != "Outline" || !child.gameObject.activeSelf) { continue; }
                var o = child.GetComponent<TextMesh>();
                if (o != null && o.text != text) { o.text = text; }
            }
        }

        /// <summary>Show/hide a built outline. Showing syncs the text first when any child changed state, since hidden children are not kept in step.</summary>
        public static void SetOutlineVisible(TextMesh face, bool on)
        {
            if (face == null) { return; }
            bool changed = false;
            foreach (Transform child in face.transform)
            {
                if (child.name != "Outline") { continue; }
                if (child.gameObject.activeSelf != on) { child.gameObject.SetActive(on); changed = true; }
            }
            if (on && changed) { SyncOutline(face); }
        }

        // color tags are stripped from the outline copies so the hull keeps its own color
        private static readonly Regex ColorTag = new Regex(@"</?color[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
