/*
 * Parses a binary model file into Unity textures, material descriptions, meshes and named anchor
 * poses. Load reads the sections in a fixed order: magic and version, encoded images, materials,
 * mesh parts, and then anchors when the version is 2 or higher. The file must therefore follow
 * exactly this field order. Every texture and mesh created is marked DontDestroyOnLoad, so it
 * outlives scene changes. BoundsOf then combines the bounds of a chosen subset of parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace M1911Mod
{
    // Reads a converted gun model: .bapm holds textures, materials, mesh parts
    // and, from version 2 on, anchor poses.
    internal sealed class Bapm
    {
        /// <summary>
        /// A material description only; nothing here builds a Unity Material.
        /// </summary>
        internal sealed class Mat
        {
            public string Name;
            public Color Color;
            public float Metallic;
            public float Smoothness;
            public int Texture;                // index into Textures, -1 = none
        }

        internal sealed class Part
        {
            public string Name;
            public string Bone;                // armature bone that drives it, "" if static
            public int Material;               // index into Materials
            public Mesh Mesh;
        }

        public readonly List<Texture2D> Textures = new List<Texture2D>();
        public readonly List<Mat> Materials = new List<Mat>();
        public readonly List<Part> Parts = new List<Part>();

        // Optional anchor poses: position and rotation by name.
        public readonly Dictionary<string, KeyValuePair<Vector3, Vector3>> Anchors =
            new Dictionary<string, KeyValuePair<Vector3, Vector3>>();

        /// <summary>
        /// Anything thrown while reading propagates to the caller, so no partly loaded model is
        /// ever returned.
        /// </summary>
        public static Bapm Load(string path)
        {
            var g = new Bapm();
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                // ReadChars decodes with the reader's UTF-8 encoding, so the magic must be the
                // four plain ASCII letters.
                if (new string(r.ReadChars(4)) != "BAPM")
                    throw new Exception("not a .bapm file");
                int version = r.ReadInt32();

                int nt = r.ReadInt32();
                for (int i = 0; i < nt; i++)
                {
                    // Each texture is a length-prefixed encoded image; LoadImage resizes the 2x2
                    // texture to the decoded image's size.
                    byte[] png = r.ReadBytes(r.ReadInt32());
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    // Passing false keeps the pixel data readable on the CPU after upload.
                    ImageConversion.LoadImage(t, png, false);
                    t.wrapMode = TextureWrapMode.Repeat;
                    t.filterMode = FilterMode.Bilinear;
                    t.name = "M1911_Tex" + i;
                    Object.DontDestroyOnLoad(t);
                    g.Textures.Add(t);
                }

                int nm = r.ReadInt32();
                for (int i = 0; i < nm; i++)
                {
                    var m = new Mat { Name = r.ReadString() };
                    m.Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    m.Metallic = r.ReadSingle();
                    m.Smoothness = r.ReadSingle();
                    m.Texture = r.ReadInt32();
                    g.Materials.Add(m);
                }

                int np = r.ReadInt32();
                for (int pi = 0; pi < np; pi++)
                {
                    var p = new Part { Name = r.ReadString(), Bone = r.ReadString(), Material = r.ReadInt32() };

                    int nv = r.ReadInt32();
                    // Each part stores its vertex count, then all positions, all normals and all
                    // uvs as separate runs, then an index count and the triangle indices.
                    var v = new Vector3[nv]; var n = new Vector3[nv]; var uv = new Vector2[nv];
                    for (int i = 0; i < nv; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    for (int i = 0; i < nv; i++) n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    for (int i = 0; i < nv; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    int ni = r.ReadInt32();
                    var idx = new int[ni];
                    for (int i = 0; i < ni; i++) idx[i] = r.ReadInt32();

                    var mesh = new Mesh { name = "M1911_" + p.Name };
                    // Meshes over 65000 vertices switch to 32-bit indices, since the default
                    // 16-bit format cannot address more than 65535 vertices.
                    if (nv > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = v;
                    mesh.normals = n;
                    mesh.uv = uv;
                    // Triangles are assigned after the vertices so every index is checked against
                    // an existing vertex array.
                    mesh.triangles = idx;
                    mesh.RecalculateBounds();
                    // Normals and uvs come from the file; only tangents are computed here.
                    mesh.RecalculateTangents();
                    Object.DontDestroyOnLoad(mesh);
                    p.Mesh = mesh;
                    g.Parts.Add(p);
                }

                // Version 1 files end after the parts and carry no anchors.
                if (version >= 2)
                {
                    int na = r.ReadInt32();
                    for (int i = 0; i < na; i++)
                    {
                        string n = r.ReadString();
                        var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        var rot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        // If an anchor name repeats, the last pose read wins.
                        g.Anchors[n] = new KeyValuePair<Vector3, Vector3>(pos, rot);
                    }
                }
            }
            return g;
        }

        // Union of the mesh bounds of the chosen parts.
        public Bounds BoundsOf(Func<Part, bool> which)
        {
            // If no part matches, the result is a zero-size bounds at the origin.
            bool any = false;
            Bounds b = new Bounds();
            foreach (var p in Parts)
            {
                if (!which(p)) continue;
                // The first match seeds the bounds so the origin is not pulled into the union.
                if (!any) { b = p.Mesh.bounds; any = true; }
                else b.Encapsulate(p.Mesh.bounds);
            }
            return b;
        }
    }
}
