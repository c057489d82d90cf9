/*
 * Holds a baked animation as per-frame direction vectors for twelve body segments, plus an
 * optional per-frame root offset and a hit window given in frames. RootAt and Sample turn an
 * elapsed time into a fractional frame index, clamp it to the clip, and blend the two neighbouring
 * frames. Mirrored builds a new clip with left and right swapped, sharing the fps and hit frames.
 */
using RoR2;
using UnityEngine;

namespace Shadow.RayRisk
{
    // A baked animation clip: per-frame segment directions, optional root motion, and the frames
    // during which a swing hits.
    internal sealed class ReyClip
    {
        /// <summary>
        /// These indices select a segment within each frame's inner array, and SegmentCount sizes
        /// the arrays that Mirrored builds.
        /// </summary>
        internal const int LeftUpperArm = 0, LeftLowerArm = 1, RightUpperArm = 2, RightLowerArm = 3;
        internal const int LeftThigh = 4, LeftShin = 5, RightThigh = 6, RightShin = 7;
        internal const int ChestUp = 8, ChestRight = 9, Blade = 10, HipRight = 11;
        internal const int SegmentCount = 12;

        internal string name;
        internal float fps;
        internal int hitStartFrame, hitEndFrame;
        internal Vector3[][] frames;                          // frames[frame][segment]
        internal Vector3[] root;                              // root[frame]: offset from the first frame

        // The clip's root motion at an elapsed time, as an offset from the clip's first frame.
        internal Vector3 RootAt(float time)
        {
            if (root == null) return Vector3.zero;
            // At 30 fps, time 0.25 gives t = 7.5, which blends frames 7 and 8 equally; past the
            // end, t stays on the last frame.
            float t = Mathf.Clamp(time * fps, 0f, root.Length - 1);
            int at = Mathf.FloorToInt(t);
            int next = Mathf.Min(at + 1, root.Length - 1);
            return Vector3.Lerp(root[at], root[next], t - at);
        }

        /// <summary>
        /// The last root entry is the whole displacement over the clip, since every entry is
        /// measured from the first frame.
        /// </summary>
        internal Vector3 NetMove { get { return root == null ? Vector3.zero : root[root.Length - 1]; } }

        // The clip mirrored left-to-right: left and right segments swap, and the sideways axes flip.
        internal ReyClip Mirrored()
        {
            System.Func<Vector3, Vector3> mirror = v => new Vector3(-v.x, v.y, v.z);
            ReyClip m = new ReyClip { name = name + "_Mirrored", fps = fps, hitStartFrame = hitStartFrame, hitEndFrame = hitEndFrame,
                frames = new Vector3[frames.Length][], root = root == null ? null : System.Array.ConvertAll(root, v => mirror(v)) };
            for (int f = 0; f < frames.Length; f++)
            {
                Vector3[] s = frames[f], o = new Vector3[SegmentCount];
                o[LeftUpperArm] = mirror(s[RightUpperArm]); o[RightUpperArm] = mirror(s[LeftUpperArm]);
                o[LeftLowerArm] = mirror(s[RightLowerArm]); o[RightLowerArm] = mirror(s[LeftLowerArm]);
                o[LeftThigh] = mirror(s[RightThigh]); o[RightThigh] = mirror(s[LeftThigh]);
                o[LeftShin] = mirror(s[RightShin]); o[RightShin] = mirror(s[LeftShin]);
                o[ChestUp] = mirror(s[ChestUp]); o[Blade] = mirror(s[Blade]);
                // Negating after mirroring keeps x and flips y and z for these two sideways
                // segments.
                o[ChestRight] = -mirror(s[ChestRight]); o[HipRight] = -mirror(s[HipRight]);
                m.frames[f] = o;
            }
            return m;
        }

        /// <summary>
        /// Counts intervals rather than frames, so 31 frames at 30 fps last 1 s.
        /// </summary>
        internal float Length { get { return (frames.Length - 1) / fps; } }
        internal float HitStart { get { return hitStartFrame / fps; } }
        internal float HitEnd { get { return hitEndFrame / fps; } }

        internal Vector3 Sample(float time, int segment)
        {
            float t = Mathf.Clamp(time * fps, 0f, frames.Length - 1);
            int a = Mathf.FloorToInt(t);
            int b = Mathf.Min(a + 1, frames.Length - 1);
            // Slerp blends the two directions, and normalizing keeps the sample at unit length.
            return Vector3.Slerp(frames[a][segment], frames[b][segment], t - a).normalized;
        }
    }
}
