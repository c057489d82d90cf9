/*
 * Generates a dark gown mesh from elliptical tubes placed at the body's bind-pose bone positions.
 * Build lays out a skirt, a bodice and two sleeves through Builder.Tube, and a callback gives each
 * vertex its bone weights. Builder collects vertices, weights, triangles and bone names, with the
 * names kept in first-use order. Builder.Build turns that name list into bindposes, and Build maps
 * the same names through slots onto the source renderer's bones, so both line up. Every bone name
 * used must be a key in both slots and bind, or the lookup throws.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Shadow.RayRisk
{
    // A black gown mesh built at runtime and skinned to the body's existing
    // bone slots, so it follows every animation pose. It is a child of the
    // body renderer, starts inactive and is returned as a renderer info.
    internal static class ReyRobe
    {
        internal const string ObjectName = "RayRiskRobe";
        /// <summary>
        /// W pairs a bone name with a raw weight, and Weight later drops non-positive pairs and
        /// normalises the rest.
        /// </summary>
        private static KeyValuePair<string, float> W(string bone, float weight) => new KeyValuePair<string, float>(bone, weight);

        internal static CharacterModel.RendererInfo Build(SkinnedMeshRenderer source,
            Dictionary<string, int> slots, Dictionary<string, Matrix4x4> bind, Material baseMaterial)
        {
            // The fourth column of a bind matrix is the bone's position, and its z is used as
            // height throughout.
            Vector3 Position(string name) => bind[name].GetColumn(3);
            var builder = new Builder();

            // Lower gown: waist to wider hem. Hips/thighs follow, calves
            // take a small share toward the hem.
            float hip = Position("thigh.l").z;
            float knee = (Position("calf.l").z + Position("calf.r").z) / 2f;
            // The rings run down from 0.10 above the hip to just below zero, and the last three
            // heights are fixed values rather than taken from bones.
            float[] heights = { hip + 0.10f, hip, hip - 0.20f, knee + 0.12f, knee - 0.10f, 0.25f, 0.08f, -0.01f };
            var centers = heights.Select(z => new Vector3(0f, 0f, z)).ToArray();
            var radii = heights.Select(z =>
            {
                // t goes from 0 at the top ring to 1 at the hem and is squared, so most of the
                // flare comes near the hem. The top ring gets radii 0.20 by 0.172 and the hem 0.44
                // by 0.3784.
                float t = Mathf.InverseLerp(hip + 0.10f, -0.01f, z);
                t *= t;
                float r = Mathf.Lerp(0.20f, 0.44f, t);
                return new Vector2(r, r * 0.86f);
            }).ToArray();
            builder.Tube(centers, radii, (ring, around) =>
            {
                float z = heights[ring];
                // side eases from 0 to 1 as the x of the vertex direction moves from -0.45 to
                // 0.45, which splits thigh and calf weight between the two legs.
                float side = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.45f, 0.45f, around.x));
                float lower = Mathf.InverseLerp(hip + 0.05f, knee, z);
                float lowerKnee = Mathf.InverseLerp(knee, 0f, z);
                // At the hem, lower and lowerKnee both clamp to 1, giving thigh 0.4125, calf
                // 0.3375 and stomach 0.25, so the lowest ring still follows the waist by a
                // quarter.
                float thigh = lower * 0.75f * (1f - lowerKnee * 0.45f);
                return builder.Weight(W("stomach", 1f - lower * 0.75f), W("thigh.l", thigh * (1f - side)),
                    W("thigh.r", thigh * side), W(side < 0.5f ? "calf.l" : "calf.r", lower * 0.75f * lowerKnee * 0.45f));
            });

            // High collarless bodice: from cinched waist to shoulder cap.
            float chest = Position("chest").z, arm = (Position("upper_arm.l").z + Position("upper_arm.r").z) / 2f;
            float[] torsoHeights = { hip + 0.02f, (hip + chest) / 2f, chest, (chest + arm) / 2f, arm + 0.02f, arm + 0.10f };
            var torsoRadii = new[] { new Vector2(0.19f, 0.160f), new Vector2(0.185f, 0.155f),
                                     new Vector2(0.20f, 0.160f), new Vector2(0.210f, 0.160f),
                                     new Vector2(0.20f, 0.145f), new Vector2(0.11f, 0.100f) };
            builder.Tube(torsoHeights.Select(z => new Vector3(0f, 0f, z)).ToArray(), torsoRadii, (ring, around) =>
            {
                // up runs from 0 to 1 over the six rings, so ring 2 gets 0.6 stomach and 0.4
                // chest.
                float up = (float)ring / (torsoHeights.Length - 1);
                return builder.Weight(W("stomach", 1f - up), W("chest", up));
            });

            // Long sleeves: from above the shoulder past the elbow to a flared cuff beyond the wrist.
            foreach (string side in new[] { "l", "r" })
            {
                Vector3 shoulder = Position("upper_arm." + side), elbow = Position("lower_arm." + side), wrist = Position("hand." + side);
                Vector3 direction = (wrist - elbow).normalized;
                // The first ring is extrapolated 12% of the upper arm back past the shoulder, and
                // the last two rings reach 0.12 and 0.24 beyond the wrist along the forearm.
                var sleeveCenters = new[] {
                    Vector3.LerpUnclamped(shoulder, elbow, -0.12f), shoulder, Vector3.Lerp(shoulder, elbow, .5f),
                    elbow, Vector3.Lerp(elbow, wrist, .5f), wrist, wrist + direction * .12f, wrist + direction * .24f };
                var sleeveRadii = new[] { .085f, .085f, .08f, .080f, .085f, .100f, .125f, .14f }.Select(r => new Vector2(r, r)).ToArray();
                string upperArm = "upper_arm." + side, lowerArm = "lower_arm." + side;
                builder.Tube(sleeveCenters, sleeveRadii, (ring, around) =>
                {
                    // Ring 3, at the elbow, is split evenly, while rings 4 to 7, from mid forearm
                    // to the cuff, follow the lower arm alone.
                    return ring switch
                    {
                        0 => builder.Weight(W("chest", .6f), W(upperArm, .4f)),
                        1 => builder.Weight(W(upperArm, .8f), W("chest", .2f)),
                        2 => builder.Weight(W(upperArm, 1f)),
                        3 => builder.Weight(W(upperArm, .5f), W(lowerArm, .5f)),
                        _ => builder.Weight(W(lowerArm, 1f)),
                    };
                });
            }

            var material = new Material(baseMaterial) { name = ObjectName };
            // A white main texture under a near-black colour gives a flat dark surface; emission,
            // the normal map and most of the shine are removed only where the shader has those
            // properties.
            material.mainTexture = Texture2D.whiteTexture;
            material.color = new Color(.035f, .035f, .04f);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", null);
            if (material.HasProperty("_NormalTex")) material.SetTexture("_NormalTex", null);
            if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0.04f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.12f);

            var gown = new GameObject(ObjectName) { layer = source.gameObject.layer };
            gown.transform.SetParent(source.transform, false);
            var renderer = gown.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = builder.Build(bind);
            // The order of Builder.bones is also the order of the bindposes, and slots gives each
            // name's index in the source's bone array.
            renderer.bones = builder.bones.Select(b => source.bones[slots[b]]).ToArray();
            renderer.rootBone = source.rootBone;
            // Fixed bounds keep the whole gown in one culling volume through every pose.
            renderer.localBounds = new Bounds(new Vector3(0f, 0f, 1f), new Vector3(4f, 4f, 4f));
            renderer.sharedMaterial = material;
            renderer.quality = SkinQuality.Bone4;
            // Skinning keeps updating while the renderer is culled.
            renderer.updateWhenOffscreen = true;
            gown.SetActive(false);
            return new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material,
                defaultShadowCastingMode = ShadowCastingMode.On };
        }

        private sealed class Builder
        {
            internal readonly List<Vector3> positions = new List<Vector3>();
            internal readonly List<BoneWeight> weights = new List<BoneWeight>();
            internal readonly List<int> triangles = new List<int>();
            internal readonly List<string> bones = new List<string>();
            /// <summary>
            /// Bone returns the index of a name in bones and appends the name on first use; this
            /// first-use order becomes the skin's bone order.
            /// </summary>
            private int Bone(string name)
            {
                int index = bones.IndexOf(name);
                if (index < 0) { bones.Add(name); index = bones.Count - 1; }
                return index;
            }
            internal BoneWeight Weight(params KeyValuePair<string, float>[] influences)
            {
                // Only positive influences count, at most the four largest to match BoneWeight and
                // Bone4 quality, and they are scaled to sum to 1. If none is positive, the weight
                // stays all zero.
                var active = influences.Where(p => p.Value > 0f).OrderByDescending(p => p.Value).Take(4).ToArray();
                float total = active.Sum(p => p.Value);
                var weight = new BoneWeight();
                for (int i = 0; i < active.Length; i++)
                {
                    int bone = Bone(active[i].Key); float value = active[i].Value / total;
                    switch (i)
                    {
                        case 0: weight.boneIndex0 = bone; weight.weight0 = value; break;
                        case 1: weight.boneIndex1 = bone; weight.weight1 = value; break;
                        case 2: weight.boneIndex2 = bone; weight.weight2 = value; break;
                        case 3: weight.boneIndex3 = bone; weight.weight3 = value; break;
                    }
                }
                return weight;
            }
            internal void Tube(Vector3[] centers, Vector2[] radii, Func<int, Vector3, BoneWeight> weigh)
            {
                // start marks where this tube's vertices begin, so the indices stay correct when
                // several tubes share the lists.
                const int sides = 20; int start = positions.Count;
                for (int ring = 0; ring < centers.Length; ring++)
                {
                    // The tangent is taken across the neighbouring rings and falls back to a
                    // one-sided difference at either end.
                    var tangent = (centers[Mathf.Min(ring + 1, centers.Length - 1)] - centers[Mathf.Max(ring - 1, 0)]).normalized;
                    // The helper axis switches when the tangent is nearly along z, so the cross
                    // product never collapses. radii.x lies along first and radii.y along second.
                    var first = Vector3.Cross(tangent, Mathf.Abs(tangent.z) > .9f ? Vector3.up : Vector3.forward).normalized;
                    var second = Vector3.Cross(first, tangent).normalized;
                    for (int side = 0; side < sides; side++)
                    {
                        float angle = side * Mathf.PI * 2f / sides;
                        var around = first * Mathf.Cos(angle) * radii[ring].x + second * Mathf.Sin(angle) * radii[ring].y;
                        // The callback receives the ring index and the unit direction from the
                        // centre, and the skirt reads its x to tell the legs apart.
                        positions.Add(centers[ring] + around); weights.Add(weigh(ring, around.normalized));
                    }
                }
                // The inside faces get a copy of the rings, inner vertices on, so their normals do
                // not cancel the outside's on shared vertices.
                int inner = positions.Count - start;
                positions.AddRange(positions.GetRange(start, inner)); weights.AddRange(weights.GetRange(start, inner));
                for (int ring = 0; ring + 1 < centers.Length; ring++) for (int side = 0; side < sides; side++)
                {
                    // a and b are neighbouring vertices on one ring and c and d the same two on
                    // the next ring; the modulo wraps the last side back to the first, closing the
                    // tube.
                    int a = start + ring * sides + side, b = start + ring * sides + (side + 1) % sides;
                    int c = a + sides, d = b + sides;
                    // Each quad is emitted twice with opposite winding so it shows from inside and
                    // outside, the inside on the copied vertices.
                    triangles.AddRange(new[] { a, c, b, b, c, d, a + inner, b + inner, c + inner, b + inner, d + inner, c + inner });
                }
            }
            /// <summary>
            /// Must run after every Tube call, because the bindposes are built from the full bone
            /// list as inverse bind matrices in that order. The robe's 1200 vertices fit the default
            /// 16-bit index format.
            /// </summary>
            internal Mesh Build(Dictionary<string, Matrix4x4> bind)
            {
                var mesh = new Mesh { name = ObjectName, vertices = positions.ToArray(), boneWeights = weights.ToArray(),
                    bindposes = bones.Select(b => bind[b].inverse).ToArray(), triangles = triangles.ToArray() };
                mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
            }
        }
    }
}
