/*
 * Builds a map's grass as a single static mesh from a binary file under
 * Resources/World/Grass/<mapAsset>. The file is checked for the "RANGRASS" magic and version 1,
 * then parsed into a texture name and a list of blades. Each blade becomes two crossed vertical
 * quads. The mesh gets an opaque, alpha-tested, double-sided material with that texture. Build
 * returns null, creating nothing, when the asset is missing, malformed or has no blades.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    public sealed class RanGrassField : MonoBehaviour
    {
        /// <summary>
        /// Position is the blade's base. The quads span from -Width to +Width, so the visible width
        /// is twice Width. Rotate is in radians about the vertical axis.
        /// </summary>
        private struct Blade
        {
            public Vector3 Position;
            public float Width;
            public float Height;
            public float Rotate;
        }

        public static RanGrassField Build(Transform parent, string mapAsset)
        {
            TextAsset data = Resources.Load<TextAsset>("World/Grass/" + mapAsset);
            if (data == null) return null;

            string texture;
            Blade[] blades;
            // The GameObject is created only after a successful parse, so a bad file leaves no
            // empty "Grass" child.
            if (!TryParse(data.bytes, mapAsset, out texture, out blades)) return null;

            GameObject go = new GameObject("Grass");
            go.transform.SetParent(parent, false);

            RanGrassField field = go.AddComponent<RanGrassField>();
            field.BuildMesh(texture, blades, mapAsset);
            return field;
        }

        private static bool TryParse(byte[] d, string mapName, out string texture, out Blade[] blades)
        {
            texture = null;
            blades = null;

            // 16 bytes is the minimum: the 8-byte magic plus the version and texture-length ints.
            if (d == null || d.Length < 16
                || d[0] != 'R' || d[1] != 'A' || d[2] != 'N' || d[3] != 'G'
                || d[4] != 'R' || d[5] != 'A' || d[6] != 'S' || d[7] != 'S')
            {
                Debug.LogWarning("[RAN Grass] " + mapName + ".bytes is not a RANGRASS export.");
                return false;
            }

            // Layout after the magic: int32 version, int32 texture-name length, that many UTF-8
            // bytes, int32 blade count, then 24 bytes per blade (x, y, z, width, height, rotate as
            // 4-byte floats).
            int p = 8;
            int version = ReadInt(d, ref p);
            if (version != 1)
            {
                Debug.LogWarning("[RAN Grass] " + mapName + ".bytes is version " + version
                    + "; this build reads 1. Re-run Tools/WldTerrain/export_grass.py.");
                return false;
            }

            int texLen = ReadInt(d, ref p);
            texture = Encoding.UTF8.GetString(d, p, texLen);
            p += texLen;

            int count = ReadInt(d, ref p);
            blades = new Blade[count];
            for (int i = 0; i < count; i++)
            {
                blades[i].Position = new Vector3(ReadFloat(d, ref p), ReadFloat(d, ref p), ReadFloat(d, ref p));
                blades[i].Width = ReadFloat(d, ref p);
                blades[i].Height = ReadFloat(d, ref p);
                blades[i].Rotate = ReadFloat(d, ref p);
            }
            // A file with zero blades counts as a failure, so no empty mesh is built.
            return count > 0;
        }

        private void BuildMesh(string texture, Blade[] blades, string mapName)
        {
            // Capacities are sized for 8 vertices and 12 indices per blade.
            List<Vector3> v = new List<Vector3>(blades.Length * 8);
            List<Vector2> uv = new List<Vector2>(blades.Length * 8);
            List<Vector3> n = new List<Vector3>(blades.Length * 8);
            List<int> t = new List<int>(blades.Length * 12);

            foreach (Blade blade in blades)
            {
                float w = blade.Width;
                float h = blade.Height;

                float sin = Mathf.Sin(blade.Rotate);
                float cos = Mathf.Cos(blade.Rotate);
                // Rotates an offset about Y by Rotate, then adds the blade position. With Rotate =
                // π/2, the offset (w, 0, 0) lands at position + (0, 0, -w).
                Vector3 Turn(float x, float y, float z)
                {
                    return blade.Position + new Vector3(x * cos + z * sin, y, -x * sin + z * cos);
                }

                int start = v.Count;
                // The first quad lies along local X and the second along Z, crossing at the
                // blade's position. Each quad's vertices run top, bottom, top, bottom.
                v.Add(Turn(-w, h, 0f)); v.Add(Turn(-w, 0f, 0f)); v.Add(Turn(w, h, 0f)); v.Add(Turn(w, 0f, 0f));
                v.Add(Turn(0f, h, -w)); v.Add(Turn(0f, 0f, -w)); v.Add(Turn(0f, h, w)); v.Add(Turn(0f, 0f, w));

                for (int q = 0; q < 2; q++)
                {
                    // With that vertex order, the top edge gets texture v = 0 and the bottom edge
                    // v = 1.
                    uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f));
                    uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f));
                }

                // Every normal points straight up, so both faces of every quad are lit like a flat
                // surface whichever way they face.
                for (int q = 0; q < 8; q++) n.Add(Vector3.up);

                for (int part = 0; part < 2; part++)
                {
                    // Each quad is two triangles sharing the b+1 to b+2 edge: (b, b+1, b+2) and
                    // (b+2, b+1, b+3).
                    int b = start + part * 4;
                    t.Add(b); t.Add(b + 1); t.Add(b + 2);
                    t.Add(b + 2); t.Add(b + 1); t.Add(b + 3);
                }
            }

            Mesh mesh = new Mesh { name = mapName + "_Grass" };
            // 16-bit indices cannot address this many vertices past 65000, which is more than 8125
            // blades, so 32-bit indices are used above that.
            mesh.indexFormat = v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetNormals(n);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = BuildMaterial(texture);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = true;

            Debug.Log("[RAN Grass] " + mapName + ": " + blades.Length + " blade(s) of " + texture + ".");
        }

        private static Material BuildMaterial(string texture)
        {
            // Falls back to the built-in Standard shader when the URP Lit shader is not found.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material mat = new Material(shader);

            Texture2D tex = Resources.Load<Texture2D>("World/Grass/" + texture);
            if (tex != null)
            {
                // The texture is set under both the URP and the built-in property names, so
                // whichever shader was found picks it up.
                mat.SetTexture("_BaseMap", tex);
                mat.SetTexture("_MainTex", tex);
            }
            else
            {
                Debug.LogWarning("[RAN Grass] Resources/World/Grass/" + texture + ".png missing - run Tools/WldTerrain/export_grass.py.");
            }

            mat.SetColor("_BaseColor", Color.white);

            /* Opaque, alpha-tested, double sided. */
            mat.SetFloat("_Surface", 0f);
            mat.SetFloat("_AlphaClip", 1f);
            // The cutoff equals 64/255: texels with lower alpha are discarded.
            mat.SetFloat("_Cutoff", 0.2509804f);
            // 0 is CullMode.Off, so both sides of each quad draw.
            mat.SetFloat("_Cull", 0f);
            mat.SetFloat("_Smoothness", 0f);
            mat.EnableKeyword("_ALPHATEST_ON");
            mat.renderQueue = 2450; /* AlphaTest */

            return mat;
        }

        private static int ReadInt(byte[] d, ref int p)
        {
            // The four bytes are read little-endian, lowest byte first.
            int v = d[p] | (d[p + 1] << 8) | (d[p + 2] << 16) | (d[p + 3] << 24);
            p += 4;
            return v;
        }

        private static float ReadFloat(byte[] d, ref int p)
        {
            float v = BitConverter.ToSingle(d, p);
            p += 4;
            return v;
        }
    }
}
