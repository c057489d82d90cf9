using RoR2;
using UnityEngine;

namespace Shadow.RayRisk
{
    // Rey's guard gauge: blocking drains it, and when it empties the guard breaks until the gauge has
    // refilled far enough. It refills after a short pause whenever Rey is not guarding.
    public sealed class ReyBlockGauge : MonoBehaviour
    {
        // Seconds of continuous guard that drain a full gauge.
        internal const float HoldSeconds = 3f;
        /// <summary>
        /// From empty, a full refill takes 4 s.
        /// </summary>
        private const float RefillSeconds = 4f;
        private const float RefillDelay = 0.6f;     // pause before the bar starts returning
        /// <summary>
        /// A broken guard returns 0.6 s + 0.4 × 4 s = 2.2 s after the last drain.
        /// </summary>
        private const float BreakRefill = 0.4f;     // fraction needed before a broken guard is back
        internal float Value = 1f;                  // 0..1
        internal bool Broken;
        internal bool Blocking;

        private float lastUse = -99f;
        private float shownUntil;
        private CharacterBody body;
        private static Texture2D white;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        internal bool CanRaise { get { return !Broken && Value > 0f; } }

        internal void Drain(float seconds)
        {
            // Clamped at 0. One 0.02 s tick removes about 0.0067.
            Value = Mathf.Max(0f, Value - seconds / HoldSeconds);
            lastUse = Time.time;
            // Break sound plays once per break, not on every tick at zero.
            if (Value <= 0f && !Broken)
            {
                Broken = true;
                Util.PlaySound("Play_merc_sword_impact", gameObject);
            }
        }

        private void FixedUpdate()
        {
            // No refill while the Blocking flag is set, or within 0.6 s of the last drain.
            if (Blocking || Time.time - lastUse < RefillDelay) return;
            Value = Mathf.Min(1f, Value + Time.fixedDeltaTime / RefillSeconds);
            if (Broken && Value >= BreakRefill) Broken = false;
        }

        // The bar sits just below the screen centre for the local player, drawn through OnGUI, and
        // fades out shortly after the gauge is full again.
        private void OnGUI()
        {
            // OnGUI runs for several event types. The bar is drawn on Repaint only, and only for
            // the local player's own body.
            if (Event.current.type != EventType.Repaint || !body || !body.hasEffectiveAuthority || !body.isPlayerControlled)
                return;
            // Kept visible 0.5 s past the last moment the gauge was not full, fading over the
            // final 0.25 s.
            if (Blocking || Value < 1f) shownUntil = Time.time + 0.5f;
            if (Time.time > shownUntil) return;
            if (!white) white = Texture2D.whiteTexture;
            // Scaled to a 1080-pixel-high screen. At 1440 high the bar is about 213 × 9 pixels.
            float s = Screen.height / 1080f;
            float width = 160f * s, height = 7f * s;
            Rect rect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.5f + 64f * s, width, height);
            float fade = Mathf.Clamp01((shownUntil - Time.time) / 0.25f);
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f * fade);
            // Dark backing one scaled pixel larger on every side.
            GUI.DrawTexture(new Rect(rect.x - s, rect.y - s, rect.width + 2f * s, rect.height + 2f * s), white);
            GUI.color = Broken ? new Color(0.9f, 0.2f, 0.15f, 0.9f * fade)
                : Value < 0.3f ? new Color(1f, 0.6f, 0.15f, 0.9f * fade)
                : new Color(0.35f, 0.75f, 1f, 0.9f * fade);
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * Value, rect.height), white);
            if (Broken)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.7f * fade);
                // Marks the refill point at which a broken guard recovers.
                GUI.DrawTexture(new Rect(rect.x + rect.width * BreakRefill - s, rect.y, 2f * s, rect.height), white);
            }
            GUI.color = old;
        }
    }
}
