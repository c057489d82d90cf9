/*
 * Push, Pull and Gust only choose presets for Spawn, which lazily builds one shared material and
 * creates a host object carrying this component, a mesh filter and a renderer. Spawn also builds
 * an orthonormal basis around the direction and randomises each streak's angles, twist, speed,
 * length and width. LateUpdate then rebuilds the whole mesh every frame from the effect's
 * normalised age, drawing camera-facing ribbons along curved spines plus an optional ring that
 * fade in and out, and destroys the host when age reaches 1. OnDestroy frees the per-instance mesh
 * while the material stays shared.
 */
using RoR2;
using UnityEngine;

namespace Shadow.RayRisk
{
    /// <summary>
    /// Force wind — white streaks that swirl outward from the caster and fade, or rush inward along the aim toward her, optionally with a soft expanding ring. Drawn as
    /// one small procedural mesh (a single draw call), purely cosmetic.
    /// </summary>
    internal sealed class ReyWind : MonoBehaviour
    {
        /// <summary>
        /// Shared by every wind effect and created on the first spawn; warned limits the
        /// missing-shader warning to a single log.
        /// </summary>
        static Material material;
        static bool warned;

        /// <summary>
        /// Sizes the mesh: 26 streaks of 7 cross-sections with two vertices each give 364 ribbon
        /// vertices.
        /// </summary>
        const int Streaks = 26;
        const int Points = 7;
        const int RingSegments = 56;

        Vector3 origin;
        Vector3 axis;
        Vector3 side;
        Vector3 up;
        float cone;
        float reach;
        bool inward;
        bool ring;
        float born;
        float life;
        float[] yaw;
        float[] pitch;
        float[] curl;
        float[] speed;
        float[] length;
        float[] width;
        Mesh mesh;

        internal static void Push(Vector3 origin, Vector3 forward)
        {
            // A 180 degree cone selects the full-circle layout in Scatter and Direction.
            Spawn(origin, forward, 180f, false, true, 14f, 0.42f);
        }

        internal static void Pull(Vector3 origin, Vector3 aim)
        {
            Spawn(origin, aim, 22f, true, true, 16f, 0.45f);
        }

        internal static void Gust(Vector3 origin, Vector3 direction)
        {
            Spawn(origin, direction, 30f, false, false, 14f, 0.38f);
        }

        static void Spawn(Vector3 origin, Vector3 axis, float cone, bool inward, bool ring, float reach, float life)
        {
            if (!material)
            {
                var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
                if (!shader)
                {
                    if (!warned) Template.Log.Warning("No shader for Force wind effects.");
                    warned = true;
                    return;
                }
                material = new Material(shader) { name = "RayRiskWind" };
                if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
            var host = new GameObject("RayRiskWind");
            var wind = host.AddComponent<ReyWind>();
            wind.origin = origin;
            wind.axis = axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.forward;
            wind.side = Vector3.Cross(Vector3.up, wind.axis);
            // A vertical axis makes the cross product vanish, so world right is used; up then
            // completes the basis.
            if (wind.side.sqrMagnitude < 0.0001f) wind.side = Vector3.right;
            wind.side.Normalize();
            wind.up = Vector3.Cross(wind.axis, wind.side).normalized;
            wind.cone = cone;
            wind.inward = inward;
            wind.ring = ring;
            wind.reach = reach;
            wind.life = life;
            wind.born = Time.time;
            wind.Scatter();
            wind.mesh = new Mesh { name = "RayRiskWind" };
            wind.mesh.MarkDynamic();
            host.AddComponent<MeshFilter>().sharedMesh = wind.mesh;
            var renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        void Scatter()
        {
            yaw = new float[Streaks];
            pitch = new float[Streaks];
            curl = new float[Streaks];
            speed = new float[Streaks];
            length = new float[Streaks];
            width = new float[Streaks];
            for (int i = 0; i < Streaks; i++)
            {
                if (cone >= 180f)
                {
                    // Full ring for the push: streaks spread evenly around her, with a little jitter.
                    yaw[i] = (i + Random.Range(-0.35f, 0.35f)) * 360f / Streaks;
                    pitch[i] = Random.Range(-18f, 26f);
                }
                else
                {
                    // Pulls and gusts stay in a cone around the axis.
                    var angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    // The square root spreads picks evenly over the disc of radius cone instead of
                    // bunching them at the centre; the polar point becomes yaw and pitch offsets
                    // in degrees.
                    var distance = Mathf.Sqrt(Random.value) * cone;
                    yaw[i] = Mathf.Cos(angle) * distance;
                    pitch[i] = Mathf.Sin(angle) * distance;
                }
                // Twist of 18 to 38 degrees in a random sense, applied in proportion to distance
                // in LateUpdate.
                curl[i] = Random.Range(18f, 38f) * (Random.value < 0.5f ? -1f : 1f);
                speed[i] = Random.Range(0.75f, 1.15f);
                length[i] = Random.Range(2.2f, 4.2f);
                width[i] = Random.Range(0.08f, 0.16f);
            }
        }

        Vector3 Direction(float yawDegrees, float pitchDegrees)
        {
            // In full-circle mode the axis is flattened to horizontal and yaw turns about world
            // up; otherwise both angles use the spawn basis. Negating the pitch makes a positive
            // pitch tilt the streak upward in Unity's rotation sense.
            var forward = cone >= 180f ? Vector3.ProjectOnPlane(axis, Vector3.up) : axis;
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            var liftAxis = cone >= 180f ? Vector3.up : up;
            var sideAxis = cone >= 180f ? Vector3.Cross(Vector3.up, forward.normalized) : side;
            return Quaternion.AngleAxis(yawDegrees, liftAxis) * Quaternion.AngleAxis(-pitchDegrees, sideAxis) * forward.normalized;
        }

        void LateUpdate()
        {
            var age = (Time.time - born) / life;
            if (age >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            var camera = Camera.main;
            // Without a main camera, ribbons face a point 5 units above the origin.
            var viewer = camera ? camera.transform.position : origin + Vector3.up * 5f;
            // Rises and falls as a sine, slightly damped later: at age 0.5 it is 1 × 0.85 = 0.85.
            var fade = Mathf.Sin(Mathf.Clamp01(age) * Mathf.PI) * (1f - age * 0.3f);
            // Ease-out travel: age 0.5 already gives 0.75 of the distance.
            var travel = 1f - (1f - age) * (1f - age);
            var ribbonVertices = Streaks * Points * 2;
            var ringVertices = ring ? (RingSegments + 1) * 2 : 0;
            var vertices = new Vector3[ribbonVertices + ringVertices];
            var colours = new Color[vertices.Length];
            // Six indices per quad: 26 × 6 × 6 = 936 for the ribbons, plus 336 for the ring.
            var triangles = new int[Streaks * (Points - 1) * 6 + (ring ? RingSegments * 6 : 0)];
            var index = 0;
            var filled = 0;
            var spine = new Vector3[Points];

            for (int streak = 0; streak < Streaks; streak++)
            {
                // Faster streaks, with speed up to 1.15, reach the end early and hold there.
                var progress = Mathf.Clamp01(travel * speed[streak]);
                float head;
                float tail;
                if (inward)
                {
                    // Inward streaks run from reach to 0.8 units with the tail farther out;
                    // outward ones run from 1 to reach with the tail behind, never nearer than
                    // 0.6.
                    head = Mathf.Lerp(reach, 0.8f, progress);
                    tail = head + length[streak];
                }
                else
                {
                    head = Mathf.Lerp(1f, reach, progress);
                    tail = Mathf.Max(0.6f, head - length[streak]);
                }
                for (int point = 0; point < Points; point++)
                {
                    var along = (float)point / (Points - 1);
                    var distance = Mathf.Lerp(tail, head, along);
                    // Yaw twist grows with distance, reaching the full curl at reach.
                    var direction = Direction(yaw[streak] + curl[streak] * (distance / reach), pitch[streak]);
                    spine[point] = origin + direction * distance;
                }
                for (int point = 0; point < Points; point++)
                {
                    var tangent = (point < Points - 1 ? spine[point + 1] - spine[point] : spine[point] - spine[point - 1]).normalized;
                    var toViewer = (viewer - spine[point]).normalized;
                    // Perpendicular to both the spine and the view line, so each ribbon turns its
                    // flat side toward the camera.
                    var across = Vector3.Cross(tangent, toViewer).normalized;
                    // Zero at both ends and 1 in the middle: the ends keep 35 percent of the width
                    // but go fully transparent.
                    var taper = Mathf.Sin((float)point / (Points - 1) * Mathf.PI);
                    var half = width[streak] * (0.35f + taper);
                    vertices[index] = spine[point] - across * half;
                    vertices[index + 1] = spine[point] + across * half;
                    var tint = new Color(0.78f, 0.88f, 1f, 1f) * (0.55f * fade * taper);
                    tint.a = 0.5f * fade * taper;
                    colours[index] = colours[index + 1] = tint;
                    if (point < Points - 1)
                    {
                        // Each pair of cross-sections forms a quad; index+2 and index+3 are the
                        // next point's vertices, so the last point adds none.
                        triangles[filled++] = index;
                        triangles[filled++] = index + 1;
                        triangles[filled++] = index + 2;
                        triangles[filled++] = index + 1;
                        triangles[filled++] = index + 3;
                        triangles[filled++] = index + 2;
                    }
                    index += 2;
                }
            }

            if (ring)
            {
                // The inward ring shrinks as its hub slides along the axis toward the origin,
                // lying in the plane across the axis; the outward ring grows around the origin in
                // the horizontal plane.
                var radius = inward ? Mathf.Lerp(reach * 0.5f, 1f, travel) : Mathf.Lerp(1.2f, reach * 0.85f, travel);
                var hub = inward ? origin + axis * Mathf.Lerp(reach * 0.7f, 1f, travel) : origin;
                var xAxis = inward ? side : Vector3.right;
                var yAxis = inward ? up : Vector3.forward;
                for (int segment = 0; segment <= RingSegments; segment++)
                {
                    var angle = segment * Mathf.PI * 2f / RingSegments;
                    var direction = xAxis * Mathf.Cos(angle) + yAxis * Mathf.Sin(angle);
                    var point = hub + direction * radius;
                    // Band half-width narrows from 0.43 to 0.18 over the travel.
                    var lift = 0.18f + 0.25f * (1f - travel);
                    vertices[index] = point - direction * lift;
                    vertices[index + 1] = point + direction * lift;
                    var bright = new Color(0.8f, 0.9f, 1f, 1f) * (0.4f * fade);
                    bright.a = 0.35f * fade;
                    colours[index] = bright;
                    // The outer edge gets a fifth of the inner colour and alpha, softening the
                    // band outward.
                    colours[index + 1] = bright * 0.2f;
                    if (segment < RingSegments)
                    {
                        triangles[filled++] = index;
                        triangles[filled++] = index + 1;
                        triangles[filled++] = index + 2;
                        triangles[filled++] = index + 1;
                        triangles[filled++] = index + 3;
                        triangles[filled++] = index + 2;
                    }
                    index += 2;
                }
            }

            mesh.Clear();
            mesh.vertices = vertices;
            mesh.colors = colours;
            mesh.triangles = triangles;
            // Geometry moves each frame, so bounds are recomputed to keep the renderer from
            // culling it against stale ones.
            mesh.RecalculateBounds();
        }

        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }
    }
}
