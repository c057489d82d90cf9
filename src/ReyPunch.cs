/*
 * Builds white copies of the game's spirit punch projectiles, ghosts and effects at load time and
 * exposes the two projectiles and the muzzle flash through static fields. Load is a coroutine that
 * waits on each Addressables handle in turn. It clones the prefab and greys it through Whiten, and
 * for a projectile it points the ghost and each public GameObject field at the clones already
 * made. Whiten and WhiteMaterial share two caches for the whole run, so a material or texture used
 * by several prefabs is converted once. NeutralTexture does the GPU readback that gives each
 * texture its grey copy.
 */
using R2API;
using RoR2;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace Shadow.RayRisk
{
    // Ghost/attack objects are cloned from the game's own spirit punch: Ghost,
    // FinisherGhost, OmniImpactVFX, DissipateVFX, FinisherDissipateVFX,
    // MuzzleFlashVFX, Projectile and FinisherProjectile, then whitened.
    // Projectile clones wire back to the clone ghosts, and their effect
    // references are remapped to the cloned copies.
    internal static class ReyPunch
    {
        /// <summary>
        /// These are null until Load has run to its end, and are set only after every clone has
        /// been registered.
        /// </summary>
        internal static GameObject Shot, Finisher, Muzzle;
        internal static Sprite Icon;

        internal static IEnumerator Load()
        {
            var seeker = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Seeker/SeekerBody.prefab");
            yield return seeker;
            // Icon stays null when the body asset does not load or when its primary slot has no
            // skill family.
            GenericSkill primary = seeker.Result ? seeker.Result.GetComponent<SkillLocator>().primary : null;
            if (primary && primary.skillFamily) Icon = primary.skillFamily.variants[primary.skillFamily.defaultVariantIndex].skillDef.icon;

            // The key is the original prefab name, which is also the name a projectile's fields
            // still hold, so the remap finds the clone from the reference alone.
            var copies = new Dictionary<string, GameObject>();
            // The material and texture caches live for this one Load run and are shared by every
            // clone, including the explosion clone.
            var materials = new Dictionary<Material, Material>();
            var textures = new Dictionary<Texture, Texture2D>();
            // The order matters: both ghosts and all effects are cloned before the projectiles, so
            // copies already holds them when a projectile looks up its ghost or remaps its fields.
            foreach (string suffix in new[] { "Ghost", "FinisherGhost", "OmniImpactVFX", "DissipateVFX", "FinisherDissipateVFX", "MuzzleFlashVFX", "Projectile", "FinisherProjectile" })
            {
                string name = $"SpiritPunch{suffix}";
                var handle = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Seeker/" + name + ".prefab");
                yield return handle;
                bool projectile = suffix.EndsWith("Projectile");
                // Only the two projectiles are registered for networking by the clone call.
                GameObject copy = PrefabAPI.InstantiateClone(handle.Result, "RayRiskWhite" + name, projectile);
                copies.Add(name, copy);
                // Whitening is skipped when there is no graphics device, because it blits and
                // reads back textures on the GPU; the clones then keep their original colours.
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                    Whiten(copy, materials, textures);
                if (projectile)
                {
                    var controller = copy.GetComponent<RoR2.Projectile.ProjectileController>();
                    controller.ghostPrefabAddress = null;
                    // The name maps to its ghost: SpiritPunchFinisherProjectile becomes
                    // SpiritPunchFinisherGhost.
                    controller.ghostPrefab = copies[name.Replace("Projectile", "Ghost")];
                    // This also visits inactive children and only public instance GameObject
                    // fields. A field that already points at a clone, like the ghost just set,
                    // holds a name that is not a key in copies, so it is left alone.
                    foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (!behaviour) continue;
                        foreach (FieldInfo field in behaviour.GetType().GetFields())
                        {
                            if (field.IsStatic || field.FieldType != typeof(GameObject)) continue;
                            var target = (GameObject)field.GetValue(behaviour);
                            if (!target) continue;
                            if (!copies.TryGetValue(target.name, out GameObject replacement))
                            {
                                // A reference with no clone keeps pointing at the game's prefab.
                                // The one exception is the finisher's SoulSearchExplosionVFX,
                                // which gets its own clone.
                                if (suffix != "FinisherProjectile" || target.name != "SoulSearchExplosionVFX") continue;
                                replacement = PrefabAPI.InstantiateClone(target, "RayRiskWhiteSoulSearchExplosionVFX", false);
                                // The 0.7 scale shrinks the explosion. Hierarchy scaling on each
                                // particle system makes the particles follow that root scale,
                                // which child systems would ignore under Local mode.
                                replacement.transform.localScale *= 0.7f;
                                var effect = replacement.GetComponent<RoR2.EffectComponent>();
                                // FinisherExplosionScale is added only when the effect takes its
                                // scale from effect data.
                                if (effect.applyScale && !effect.noEffectData) replacement.AddComponent<FinisherExplosionScale>();
                                foreach (ParticleSystem system in replacement.GetComponentsInChildren<ParticleSystem>(true))
                                {
                                    ParticleSystem.MainModule main = system.main;
                                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                                }
                                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                                    Whiten(replacement, materials, textures, 0.75f);
                                Template.Modules.Content.CreateAndAddEffectDef(replacement);
                                // The clone is stored under the original name, so any later field
                                // holding the same explosion reuses this clone instead of making
                                // another.
                                copies.Add(target.name, replacement);
                            }
                            field.SetValue(behaviour, replacement);
                        }
                    }
                    // The projectile is registered only after all its fields point at the clones.
                    Template.Modules.Content.AddProjectilePrefab(copy);
                }
                else if (copy.GetComponent<RoR2.EffectComponent>())
                    Template.Modules.Content.CreateAndAddEffectDef(copy);
            }
            Shot = copies["SpiritPunchProjectile"];
            Finisher = copies["SpiritPunchFinisherProjectile"];
            Muzzle = copies["SpiritPunchMuzzleFlashVFX"];
        }

        private static void Whiten(GameObject root, Dictionary<Material, Material> materials,
            Dictionary<Texture, Texture2D> textures, float opacity = 1f)
        {
            // Opacity feeds only this tint and the light intensity; materials don't depend on it,
            // so the shared cache stays valid across calls with different opacities.
            Color tint = new Color(1f, 1f, 1f, opacity);
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = Color.white;
                light.intensity *= opacity;
            }
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                main.startColor = tint;
                // Colour over lifetime and colour by speed are turned off because they would
                // multiply the original hues back onto the white start colour.
                var over = system.colorOverLifetime;
                over.enabled = false;
                var bySpeed = system.colorBySpeed;
                bySpeed.enabled = false;
                var trails = system.trails;
                trails.colorOverLifetime = Color.white;
                trails.colorOverTrail = Color.white;
            }
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so it is edited and then assigned
                // back.
                Material[] materialInstances = renderer.sharedMaterials;
                for (int m = 0; m < materialInstances.Length; m++)
                    materialInstances[m] = WhiteMaterial(materialInstances[m], materials, textures);
                renderer.sharedMaterials = materialInstances;
                // A particle renderer's trail material is not part of sharedMaterials, so it is
                // converted separately.
                if (renderer is ParticleSystemRenderer particles && particles.trailMaterial)
                    particles.trailMaterial = WhiteMaterial(particles.trailMaterial, materials, textures);
                if (renderer is TrailRenderer trail) trail.startColor = trail.endColor = tint;
                if (renderer is LineRenderer line) line.startColor = line.endColor = tint;
            }
            foreach (RoR2.OmniEffect omniEffect in root.GetComponentsInChildren<RoR2.OmniEffect>(true))
                foreach (RoR2.OmniEffect.OmniEffectGroup group in omniEffect.omniEffectGroups)
                    for (int e = 0; e < group.omniEffectElements.Length; e++)
                    {
                        // The element is read out, changed and written back into the array, which
                        // is what makes the change stick if the element type is a struct.
                        var element = group.omniEffectElements[e];
                        element.particleSystemOverrideMaterial = WhiteMaterial(element.particleSystemOverrideMaterial, materials, textures);
                        group.omniEffectElements[e] = element;
                    }
        }

        private static Material WhiteMaterial(Material source,
            Dictionary<Material, Material> materials, Dictionary<Texture, Texture2D> textures)
        {
            // A null or destroyed source maps to null.
            if (!source) return null;
            if (materials.TryGetValue(source, out Material material)) return material;
            // The source is copied so the game's own material stays untouched; the cache check
            // above means each source is copied only once.
            material = new Material(source);
            Shader shader = material.shader;
            for (int p = 0; p < shader.GetPropertyCount(); p++)
            {
                int id = shader.GetPropertyNameId(p);
                if (shader.GetPropertyType(p) == ShaderPropertyType.Color)
                {
                    // Each colour becomes grey at its brightest channel with its alpha kept, so
                    // (0.2, 0.6, 1.0, 0.5) becomes (1.0, 1.0, 1.0, 0.5).
                    Color c = material.GetColor(id);
                    float v = c.maxColorComponent;
                    material.SetColor(id, new Color(v, v, v, c.a));
                }
                else if (shader.GetPropertyType(p) == ShaderPropertyType.Texture)
                {
                    string name = shader.GetPropertyName(p);
                    // Only Texture2D slots are converted. A property whose name contains Normal in
                    // any case, is _BumpMap, or contains Cloud or Distort keeps its texture.
                    if (material.GetTexture(id) is Texture2D sourceTexture &&
                        name.IndexOf("Normal", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                        name != "_BumpMap" && !name.Contains("Cloud") && !name.Contains("Distort"))
                    {
                        if (!textures.TryGetValue(sourceTexture, out Texture2D neutral))
                            textures.Add(sourceTexture, neutral = NeutralTexture(sourceTexture));
                        material.SetTexture(id, neutral);
                    }
                }
            }
            materials.Add(source, material);
            return material;
        }

        // Grey copy of the texture that keeps its alpha, read back through a render texture.
        private static Texture2D NeutralTexture(Texture2D source)
        {
            // ReadPixels reads from RenderTexture.active, so the current target is saved here and
            // restored in finally.
            RenderTexture previous = RenderTexture.active;
            // Blitting into a temporary render texture lets the readback work even when the source
            // is compressed or not readable from the CPU.
            RenderTexture copy = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                Graphics.Blit(source, copy);
                RenderTexture.active = copy;
                // The copy gets mipmaps only if the source has more than one level.
                var texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, source.mipmapCount > 1);
                texture.wrapMode = source.wrapMode;
                texture.filterMode = source.filterMode;
                texture.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0, false);
                Color32[] pixels = texture.GetPixels32();
                for (int p = 0; p < pixels.Length; p++)
                {
                    Color32 pixel = pixels[p];
                    // Each pixel takes its largest channel, so (40, 120, 200, 255) becomes (200,
                    // 200, 200, 255).
                    byte value = System.Math.Max(pixel.r, System.Math.Max(pixel.g, pixel.b));
                    pixels[p] = new Color32(value, value, value, pixel.a);
                }
                texture.SetPixels32(pixels);
                // Apply rebuilds the mipmaps and frees the CPU copy, so the result can no longer
                // be read back with GetPixels.
                texture.Apply(true, true);
                return texture;
            }
            finally
            {
                // This restore and release run even when a step above throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(copy);
            }
        }
    }
}
