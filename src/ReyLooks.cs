using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Shadow.RayRisk
{
    /// <summary>
    /// Rey's lightsaber, built where Henry's sword was, and the colours and materials of her skins.
    /// </summary>
    internal static class ReyLooks
    {
        internal static readonly Color YellowGlow = new Color(1f, 0.82f, 0.25f);
        internal static readonly Color RedGlow = new Color(1f, 0.1f, 0.06f);

        /// <summary>
        /// The share of the sword's length that becomes the hilt; the rest is blade.
        /// </summary>
        const float HiltShare = 0.22f;

        static Material glow;

        /// <summary>
        /// The stock sword's place, in its own transform's space: where its hilt end is, a
        /// rotation that turns local up along the blade, and its length.
        /// </summary>
        internal struct SwordShape
        {
            public Transform parent;
            public Vector3 position;
            public Quaternion rotation;
            public float length;
        }

        /// <summary>
        /// Additive material shared by the saber trail and the lightning bolts, whose colours come
        /// from their vertices. Made on first use; null when neither shader exists.
        /// </summary>
        internal static Material Glow
        {
            get
            {
                if (!glow)
                {
                    var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
                    if (shader) glow = new Material(shader) { name = "RayRiskGlow" };
                }
                return glow;
            }
        }

        /// <summary>
        /// Must run before the sword's mesh is cleared. The longest side of the mesh's box is the
        /// blade, and its hilt is the end nearer the pivot, where Henry's hand holds it. Without a
        /// measurable mesh the saber is one unit long, straight up from the sword's pivot (or the
        /// model root's when there is no sword at all).
        /// </summary>
        internal static SwordShape Measure(GameObject root, IEnumerable<Renderer> swords)
        {
            Transform first = null;
            foreach (var sword in swords)
            {
                if (!first) first = sword.transform;
                var skinned = sword as SkinnedMeshRenderer;
                var filter = sword.GetComponent<MeshFilter>();
                var mesh = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                if (!mesh) continue;
                var bounds = mesh.bounds;
                var size = bounds.size;
                if (size.sqrMagnitude < 1e-8f) continue;
                var axis = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
                var half = Vector3.Scale(bounds.extents, axis);
                var hilt = (bounds.center - half).sqrMagnitude <= (bounds.center + half).sqrMagnitude
                    ? bounds.center - half : bounds.center + half;
                return new SwordShape
                {
                    parent = sword.transform,
                    position = hilt,
                    rotation = Quaternion.FromToRotation(Vector3.up, bounds.center - hilt),
                    length = half.magnitude * 2f
                };
            }
            Template.Log.Warning("Henry's sword has no mesh to measure; the lightsaber gets a plain length.");
            return new SwordShape { parent = first ? first : root.transform, rotation = Quaternion.identity, length = 1f };
        }

        /// <summary>
        /// The saber lives under the stock sword's transform, so it follows the hand, hides with
        /// the sword and turns with it. blade is the blade's base and tip its far end; the glow
        /// light sits halfway along the blade.
        /// </summary>
        internal static CharacterModel.RendererInfo[] BuildSaber(SwordShape shape, Material material, int layer,
            out Light glow, out Transform blade, out Transform tip)
        {
            var saber = new GameObject("RayRiskSaber") { layer = layer };
            saber.transform.SetParent(shape.parent, false);
            saber.transform.localPosition = shape.position;
            saber.transform.localRotation = shape.rotation;
            var hiltLength = shape.length * HiltShare;
            var bladeLength = shape.length - hiltLength;
            var hiltMaterial = Plain(material, "RayRiskSaberHilt", new Color(0.22f, 0.22f, 0.24f));
            var hilt = Rod("RayRiskSaberHilt", saber.transform, layer, shape.length * 0.03f, hiltLength, hiltMaterial);
            var bladeMaterial = Lit(Plain(material, "RayRiskSaberBlade", Color.white), YellowGlow);
            var bladeRenderer = Rod("RayRiskSaberBlade", saber.transform, layer, shape.length * 0.016f, bladeLength, bladeMaterial);
            blade = bladeRenderer.transform;
            blade.localPosition = Vector3.up * hiltLength;
            tip = new GameObject("RayRiskSaberTip") { layer = layer }.transform;
            tip.SetParent(blade, false);
            tip.localPosition = Vector3.up * bladeLength;
            var light = new GameObject("RayRiskSaberGlow") { layer = layer };
            light.transform.SetParent(blade, false);
            light.transform.localPosition = Vector3.up * (bladeLength * 0.5f);
            glow = light.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = YellowGlow;
            glow.range = 3f;
            glow.intensity = 1.5f;
            return new[]
            {
                new CharacterModel.RendererInfo { renderer = hilt, defaultMaterial = hiltMaterial, defaultShadowCastingMode = ShadowCastingMode.On },
                // The blade is light itself: it casts no shadow and takes no overlays.
                new CharacterModel.RendererInfo { renderer = bladeRenderer, defaultMaterial = bladeMaterial,
                    defaultShadowCastingMode = ShadowCastingMode.Off, ignoreOverlays = true }
            };
        }

        internal static Material DarkBody(Material body)
        {
            var dark = new Material(body) { name = "RayRiskBodyDark" };
            dark.color = new Color(0.3f, 0.28f, 0.3f);
            return dark;
        }

        internal static Material RedBlade(Material blade) => Lit(new Material(blade) { name = "RayRiskSaberBladeRed" }, RedGlow);

        /// <summary>
        /// Null when no icon ships; the skin then goes without one.
        /// </summary>
        internal static Sprite DarkIcon() => ReyHenryAssets.LoadIcon("RayRiskDarkRey");

        /// <summary>
        /// A copy of Henry's material in a flat colour, with his emission and normal map cleared,
        /// as ReyRobe does for the gown.
        /// </summary>
        static Material Plain(Material source, string name, Color color)
        {
            var material = new Material(source) { name = name };
            material.mainTexture = Texture2D.whiteTexture;
            material.color = color;
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", null);
            if (material.HasProperty("_NormalTex")) material.SetTexture("_NormalTex", null);
            return material;
        }

        /// <summary>
        /// A white core that glows in the given colour.
        /// </summary>
        static Material Lit(Material material, Color color)
        {
            material.color = Color.Lerp(Color.white, color, 0.35f);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", color);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 3f);
            return material;
        }

        /// <summary>
        /// A closed eight-sided rod from the parent's origin up to length: the hilt and the blade
        /// are each one.
        /// </summary>
        static MeshRenderer Rod(string name, Transform parent, int layer, float radius, float length, Material material)
        {
            const int Sides = 8;
            var vertices = new Vector3[Sides * 2 + 2];
            var triangles = new List<int>();
            for (int side = 0; side < Sides; side++)
            {
                var angle = side * Mathf.PI * 2f / Sides;
                var around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                vertices[side] = around;
                vertices[side + Sides] = around + Vector3.up * length;
                // One quad of the side wall, and a wedge of each end cap.
                int next = (side + 1) % Sides;
                triangles.AddRange(new[] { side, side + Sides, next, next, side + Sides, next + Sides,
                                           Sides * 2, side, next, Sides * 2 + 1, next + Sides, side + Sides });
            }
            vertices[Sides * 2 + 1] = Vector3.up * length;
            var mesh = new Mesh { name = name, vertices = vertices, triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var rod = new GameObject(name) { layer = layer };
            rod.transform.SetParent(parent, false);
            rod.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = rod.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }
    }
}
