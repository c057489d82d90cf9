using UnityEngine;
using UnityEngine.Rendering;

namespace Shadow.RayRisk
{
    /// <summary>
    /// The fading ribbon the lightsaber leaves during a swing. Each frame the blade's base and tip
    /// are sampled into a ring of recent samples, and the ribbon between them is rebuilt in world
    /// space on an object of its own, so it stays where the blade was rather than moving with Rey.
    /// </summary>
    internal sealed class SaberTrail
    {
        const float Lifetime = 0.12f;
        /// <summary>
        /// Enough samples for the whole lifetime at up to about 250 frames per second; older ones
        /// are overwritten.
        /// </summary>
        const int Capacity = 32;

        readonly Transform bladeBase, bladeTip;
        readonly Vector3[] bases = new Vector3[Capacity], tips = new Vector3[Capacity];
        readonly float[] times = new float[Capacity];
        readonly GameObject host;
        readonly Mesh mesh;
        int newest = -1, count;

        internal bool emitting;
        internal bool red;

        internal SaberTrail(Transform bladeBase, Transform bladeTip)
        {
            this.bladeBase = bladeBase;
            this.bladeTip = bladeTip;
            host = new GameObject("RayRiskSaberTrail") { layer = bladeBase.gameObject.layer };
            mesh = new Mesh { name = "RayRiskSaberTrail" };
            mesh.MarkDynamic();
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            var shown = host.AddComponent<MeshRenderer>();
            shown.sharedMaterial = ReyLooks.Glow;
            shown.shadowCastingMode = ShadowCastingMode.Off;
            shown.receiveShadows = false;
        }

        internal void Update(float time)
        {
            // The oldest samples drop off first; when emitting stops the rest fade out over the
            // lifetime.
            while (count > 0 && time - times[(newest - count + 1 + Capacity) % Capacity] > Lifetime) count--;
            if (emitting && bladeBase && bladeTip)
            {
                newest = (newest + 1) % Capacity;
                bases[newest] = bladeBase.position;
                tips[newest] = bladeTip.position;
                times[newest] = time;
                count = Mathf.Min(count + 1, Capacity);
            }
            mesh.Clear();
            if (count < 2) return;
            var vertices = new Vector3[count * 2];
            var colours = new Color[count * 2];
            var triangles = new int[(count - 1) * 6];
            var tint = red ? ReyLooks.RedGlow : ReyLooks.YellowGlow;
            var filled = 0;
            for (int i = 0; i < count; i++)
            {
                // Newest first; each sample is one pair of vertices, base then tip.
                var slot = (newest - i + Capacity) % Capacity;
                vertices[i * 2] = bases[slot];
                vertices[i * 2 + 1] = tips[slot];
                var fade = 1f - (time - times[slot]) / Lifetime;
                var colour = tint * fade;
                colour.a = fade;
                colours[i * 2] = colours[i * 2 + 1] = colour;
                if (i == 0) continue;
                var index = (i - 1) * 2;
                triangles[filled++] = index;
                triangles[filled++] = index + 1;
                triangles[filled++] = index + 2;
                triangles[filled++] = index + 1;
                triangles[filled++] = index + 3;
                triangles[filled++] = index + 2;
            }
            mesh.vertices = vertices;
            mesh.colors = colours;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
        }

        internal void Dispose()
        {
            // The mesh was made in code, so it is not freed with its object.
            Object.Destroy(host);
            Object.Destroy(mesh);
        }
    }
}
