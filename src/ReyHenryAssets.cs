/*
 * Loads PNG textures and a custom binary mesh format from an Assets folder beside the assembly,
 * plus a RigFit.txt list of joint positions, and uses them to give Henry's rig a new skinned body.
 * Attach reads Henry's bind matrices from his mesh, replaces the translation of each fitted joint
 * with its position from RigFit.txt, and builds the new meshes' bindposes from those matrices, so
 * meshes authored for the fitted joints deform on Henry's own bones. Henry's mesh and sword
 * renderers are hidden, and the new renderers, robe and saber replace them in the CharacterModel's
 * renderer list. Meshes are cached by name for the life of the process, and the fit data is read
 * only once. Attach then hands the bone slots and bind matrices to ReyHenryModel, which reapplies
 * the fitted positions every frame.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using BepInEx;
using R2API;
using R2API.Utils;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Shadow.RayRisk.Template;

namespace Shadow.RayRisk
{
    internal static class ReyHenryAssets
    {
        /// <summary>
        /// Every loader resolves its file names against this folder next to the executing
        /// assembly's file.
        /// </summary>
        static readonly string AssetDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets");
        /// <summary>
        /// Decoded vertex data of one mesh file; Positions, Normals, Uv and Weights are parallel
        /// per-vertex arrays, and the boneIndex values in Weights index into Bones, whose names are
        /// resolved against Henry's bones in Attach.
        /// </summary>
        sealed class Part
        {
            public Vector3[] Positions, Normals;
            public Vector2[] Uv;
            public BoneWeight[] Weights;
            public int[] Triangles;
            public string[] Bones;
            public Texture2D Texture;
        }

        /// <summary>
        /// Entries are only added after a complete, validated read, and are never removed.
        /// </summary>
        static readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>();
        /// <summary>
        /// Returns null when the PNG is absent; the 2x2 size is a placeholder that LoadImage
        /// resizes, and passing true there frees the CPU copy once uploaded.
        /// </summary>
        internal static Texture2D LoadTexture(string name)
        {
            string file = Path.Combine(AssetDir, name + ".png");
            if (!File.Exists(file)) return null;
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            texture.name = "RayRisk" + name;
            if (!texture.LoadImage(File.ReadAllBytes(file), true)) { Log.Warning("Unreadable texture " + file); return null; }
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            return texture;
        }
        /// <summary>
        /// The sprite's pivot is its centre at 100 pixels per unit; a missing texture gives a null
        /// sprite rather than an exception.
        /// </summary>
        internal static Sprite LoadIcon(string name)
        {
            Texture2D t = LoadTexture(name);
            return t ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f) : null;
        }

        static Dictionary<string, Vector3> fit, henry;
        /// <summary>
        /// Runs until a whole read succeeds; later calls return at once. Each line is "kind bone x y
        /// z". Kind "fit" gives a new joint position, and any other kind gives a reference joint of
        /// Henry's bind pose.
        /// Blank lines and lines starting with # are skipped. Invariant culture keeps comma-decimal
        /// locales from misreading the numbers.
        /// </summary>
        static void LoadFit()
        {
            // henry is recreated on every attempt, so entries from a failed read are discarded; a
            // repeated bone name in the file keeps its last value.
            if (fit != null) return;
            Dictionary<string, Vector3> fitRead = new Dictionary<string, Vector3>();
            henry = new Dictionary<string, Vector3>();
            foreach (string line in File.ReadAllLines(Path.Combine(AssetDir, "RigFit.txt")))
            {
                string l = line.Trim();
                if (l.Length == 0 || l[0] == '#') continue;
                // Fields must be separated by exactly one space; anything after the fifth field is
                // ignored, and fewer fields throw.
                string[] p = l.Split(' ');
                Vector3 v = new Vector3(float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture),
                                        float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture),
                                        float.Parse(p[4], System.Globalization.CultureInfo.InvariantCulture));
                (p[0] == "fit" ? fitRead : henry)[p[1]] = v;
            }
            fit = fitRead;
        }

        static Part Load(string name)
        {
            // Cache hit: the same Part object, arrays included, is shared by every caller.
            if (Parts.TryGetValue(name, out Part part)) return part;
            part = new Part();
            using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(AssetDir, name + ".mesh"))))
            {
                if (r.ReadUInt32() != 0x31485952) throw new InvalidDataException("Bad mesh header in " + name);
                // The bone count is a single byte, so at most 255 bones can be named.
                int count = r.ReadInt32(), tris = r.ReadInt32(), nBones = r.ReadByte();
                // Plain limits so a damaged file is rejected before allocating
                // millions of entries.
                if (count < 1 || count > 65535 || tris < 3 || tris % 3 != 0 || tris > 600000 || nBones < 1)
                    throw new InvalidDataException("Invalid mesh dimensions for " + name);
                part.Bones = new string[nBones];
                // Each bone name is one length byte followed by that many ASCII bytes.
                for (int i = 0; i < nBones; i++) part.Bones[i] = System.Text.Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte()));
                part.Positions = new Vector3[count]; part.Normals = new Vector3[count]; part.Uv = new Vector2[count];
                part.Weights = new BoneWeight[count];
                // Each vertex is 52 bytes: 3 position floats, 3 normal floats, 2 UV floats, 4
                // bone-index bytes and 4 weight floats.
                for (int i = 0; i < count; i++)
                {
                    part.Positions[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    part.Normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    part.Uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    part.Weights[i] = new BoneWeight {
                        boneIndex0 = r.ReadByte(), boneIndex1 = r.ReadByte(), boneIndex2 = r.ReadByte(), boneIndex3 = r.ReadByte(),
                        weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
                }
                part.Triangles = new int[tris];
                // Every index is checked against the vertex count, so a mesh can never reference a
                // vertex that was not read.
                for (int i = 0; i < tris; i++) { part.Triangles[i] = r.ReadInt32(); if (part.Triangles[i] < 0 || part.Triangles[i] >= count) throw new InvalidDataException("Bad index in " + name); }
                // The file must end exactly after the last index; any extra bytes count as
                // corruption.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Trailing bytes in " + name);
            }
            // The texture shares the mesh's base name; if it is missing this stays null and Attach
            // uses white instead.
            part.Texture = LoadTexture(name);
            // Added only after every check passed, so a file that threw is read again on the next
            // call.
            Parts.Add(name, part);
            return part;
        }

        /// <summary>
        /// Matrix4x4 is a struct, so only the copy changes: rotation and scale columns stay, and
        /// column 3 becomes the new translation.
        /// </summary>
        static Matrix4x4 WithTranslation(Matrix4x4 m, Vector3 t)
        {
            m.SetColumn(3, new Vector4(t.x, t.y, t.z, 1));
            return m;
        }

        /// <summary>Give Henry's skinned model Rey's body, teeth, robe and lightsaber on his rig.</summary>
        internal static void Attach(GameObject root)
        {
            LoadFit();
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            // First throws when no skinned renderer carries a mesh named meshHenry, which stops
            // Attach before anything is hidden.
            SkinnedMeshRenderer source = renderers.OfType<SkinnedMeshRenderer>().First(delegate (SkinnedMeshRenderer r) { return r.sharedMesh && r.sharedMesh.name == "meshHenry"; });
            List<Renderer> swordHidden = renderers.Where(delegate (Renderer r) { return r != source && r.name.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0; }).ToList();
            // Measure Henry's stock sword before it is hidden.
            ReyLooks.SwordShape stockSword = ReyLooks.Measure(root, swordHidden);
            List<Renderer> hidden = new List<Renderer> { source };
            hidden.AddRange(swordHidden);
            Dictionary<string, int> boneSlots = new Dictionary<string, int>();
            // Null bone slots are skipped, and when two bones share a name the lower slot wins.
            for (int i = 0; i < source.bones.Length; i++) if (source.bones[i] && !boneSlots.ContainsKey(source.bones[i].name)) boneSlots.Add(source.bones[i].name, i);
            Matrix4x4[] bindposes = source.sharedMesh.bindposes;
            Dictionary<string, Matrix4x4> bind = new Dictionary<string, Matrix4x4>();
            // Inverting each bindpose gives a bone-to-mesh-space matrix whose column 3 is that
            // joint's bind position; later code works with these inverses.
            foreach (KeyValuePair<string, int> kv in boneSlots) bind[kv.Key] = bindposes[kv.Value].inverse;
            // A reference joint missing from Henry's rig aborts the attach, while a drift over
            // 0.01 units only logs a warning.
            foreach (KeyValuePair<string, Vector3> pair in henry)
            {
                if (!bind.TryGetValue(pair.Key, out Matrix4x4 own)) throw new InvalidDataException("Henry rig is missing " + pair.Key);
                float gap = Vector3.Distance(own.GetColumn(3), pair.Value);
                if (gap > 0.01f) Log.Warning("Henry bind joint " + pair.Key + " is " + gap.ToString("0.000") + " from the converter's reference.");
            }
            // Only the joint position changes; for example a fit of (0, 1.2, 0.05) keeps the
            // bone's bind rotation but moves its origin there. Every fitted name must already be
            // in bind.
            foreach (KeyValuePair<string, Vector3> pair in fit) bind[pair.Key] = WithTranslation(bind[pair.Key], pair.Value);
            CharacterModel model = root.GetComponentInChildren<CharacterModel>(true);
            // Henry's other renderer entries are kept; without a CharacterModel the list is still
            // filled but never stored.
            List<CharacterModel.RendererInfo> infos = model
                ? model.baseRendererInfos.Where(delegate (CharacterModel.RendererInfo i) { return !hidden.Contains(i.renderer); }).ToList()
                : new List<CharacterModel.RendererInfo>();
            // Clearing the mesh as well as forcing rendering off keeps the hidden renderers from
            // drawing even if something turns rendering back on.
            foreach (Renderer r in hidden)
            {
                r.forceRenderingOff = true;
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned) skinned.sharedMesh = null;
                else if (r.GetComponent<MeshFilter>()) r.GetComponent<MeshFilter>().sharedMesh = null;
            }
            // Each part's bone names must exist in both bind and boneSlots, or the lookups below
            // throw.
            foreach (string part in new[] { "Body", "Teeth" })
            {
                Part p = Load(part);
                Mesh mesh = new Mesh {
                    name = "RayRisk" + part,
                    vertices = p.Positions, normals = p.Normals, uv = p.Uv, boneWeights = p.Weights,
                    bindposes = p.Bones.Select(delegate (string b) { return bind[b].inverse; }).ToArray(),
                    triangles = p.Triangles
                };
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                // Copying Henry's material keeps his shader; his emission and normal textures are
                // cleared so they are not sampled with the new UVs.
                Material skin = new Material(source.sharedMaterial) { name = "RayRisk" + part };
                skin.mainTexture = p.Texture ? p.Texture : Texture2D.whiteTexture;
                skin.color = Color.white;
                if (skin.HasProperty("_EmPower")) skin.SetFloat("_EmPower", 0f);
                if (skin.HasProperty("_EmTex")) skin.SetTexture("_EmTex", null);
                if (skin.HasProperty("_NormalTex")) skin.SetTexture("_NormalTex", null);
                if (skin.HasProperty("_SpecularStrength")) skin.SetFloat("_SpecularStrength", 0.08f);
                if (skin.HasProperty("_Smoothness")) skin.SetFloat("_Smoothness", 0.15f);
                GameObject go = new GameObject("RayRisk" + part) { layer = source.gameObject.layer };
                // Parented to Henry's mesh object without keeping world position, so it shares his
                // transform.
                go.transform.SetParent(source.transform, false);
                SkinnedMeshRenderer r = go.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = mesh;
                // Bone order matches the bindposes order, each name mapped to the Henry transform
                // in its first slot.
                r.bones = p.Bones.Select(delegate (string b) { return source.bones[boneSlots[b]]; }).ToArray();
                r.rootBone = source.rootBone;
                // A fixed 4-unit box in the root bone's space, offset one unit along z.
                r.localBounds = new Bounds(new Vector3(0, 0, 1), new Vector3(4, 4, 4));
                r.sharedMaterial = skin;
                r.quality = SkinQuality.Bone4;
                r.updateWhenOffscreen = true;
                // The body renderer is written into CharacterModel's non-public
                // mainSkinnedMeshRenderer field through reflection.
                if (model && part == "Body") typeof(CharacterModel).GetField("mainSkinnedMeshRenderer",
                    BindingFlags.NonPublic | BindingFlags.Instance).SetValue(model, r);
                infos.Add(new CharacterModel.RendererInfo { renderer = r, defaultMaterial = skin,
                    defaultShadowCastingMode = ShadowCastingMode.On });
            }
            // Rey's robe is its own mesh on the same bones.
            infos.Add(ReyRobe.Build(source, boneSlots, bind, source.sharedMaterial));
            // The lightsaber is built from the stock sword's measurements.
            infos.AddRange(ReyLooks.BuildSaber(stockSword, source.sharedMaterial, source.gameObject.layer,
                out Light glow, out Transform blade, out Transform tip));
            // Only replaced when a CharacterModel exists.
            if (model) model.baseRendererInfos = infos.ToArray();
            // Setup moves the fitted bones and records weapon grips; SetSaber then stores the
            // saber parts and applies weapon visibility.
            ReyHenryModel rig = root.AddComponent<ReyHenryModel>();
            rig.Setup(source, boneSlots, bind, fit.Keys);
            rig.SetSaber(glow, blade, tip);
            AddHandMarkers(root, source, boneSlots);
            Log.Info("Attached Rey's model to " + root.name);
        }

        // Register both hand bones with the child locator.
        static void AddHandMarkers(GameObject root, SkinnedMeshRenderer source, Dictionary<string, int> slots)
        {
            // Without a ChildLocator no markers are added; hand.l and hand.r must both be in the
            // bone slots.
            ChildLocator locator = root.GetComponentInChildren<ChildLocator>(true);
            if (!locator) return;
            locator.AddChild("ReyHandL", source.bones[slots["hand.l"]]);
            locator.AddChild("ReyHandR", source.bones[slots["hand.r"]]);
        }
    }
}
