/*
 * Each physics step on the authoritative instance either advances an active run or tests for a new
 * one once the cooldown has expired. TryStart requires an airborne body in GenericCharacterMain,
 * held movement, enough horizontal speed, no steep fall and no rig clip already playing. It then
 * probes left before right for a near-vertical world surface and stores the side, normal,
 * direction and speed that Run reuses. Run steers the motor along the face each step until a spent
 * jump, lost wall, landing, released input, time limit or state change hands off to JumpOff or
 * Stop.
 */
using RoR2;
using UnityEngine;
using EntityStates;

namespace Shadow.RayRisk
{
    /// <summary>
    /// Auto wall-run: moving fast past a wall while airborne, Rey rides along its face. Jumping kicks her off the wall, and leaving the wall either way refunds one air-jump.
    /// </summary>
    public sealed class ReyWallRun : MonoBehaviour
    {
        const float WallReach = 1.1f;
        /// <summary>
        /// Compared with the absolute vertical part of a hit normal: 0.3 accepts faces tilted up to
        /// about 17 degrees from vertical and rejects floors, ceilings and steeper slopes.
        /// </summary>
        const float MaxWallSlope = 0.3f;
        const float MinStartSpeed = 6f;
        const float MaxStartFall = -10f;
        const float SpeedOverSprint = 1.35f;
        const float StartRise = 4f;
        const float EndFall = -4f;
        const float MaxDuration = 1.6f;
        const float JumpUp = 15f;
        const float JumpAway = 11f;
        const float Cooldown = 0.35f;
        const float BlendTime = 0.12f;
        const float EnterSpeed = 1.8f;

        CharacterBody body;
        CharacterMotor motor;
        InputBankTest input;
        ModelLocator modelLocator;
        EntityStateMachine bodyMachine;
        ReyHenryModel rig;
        bool running;
        bool wallOnLeft;
        Vector3 wallNormal;
        Vector3 runDirection;
        float runSpeed;
        float runTime;
        float startRise;
        float cooldown;
        /// <summary>
        /// Jump count recorded at start; any higher count seen during the run means a jump was
        /// spent and triggers the kick-off.
        /// </summary>
        int jumpsAtStart;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
            modelLocator = GetComponent<ModelLocator>();
        }

        ReyHenryModel Rig()
        {
            if (!rig)
            {
                var model = modelLocator ? modelLocator.modelTransform : null;
                rig = model ? model.GetComponentInChildren<ReyHenryModel>() : null;
            }
            return rig;
        }

        bool FreeToRun()
        {
            // Cached once found; a run may only start or continue while the state machine named
            // Body is in GenericCharacterMain.
            if (!bodyMachine) bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            return bodyMachine && bodyMachine.state is GenericCharacterMain;
        }

        bool FindWall(Vector3 side, out Vector3 normal)
        {
            normal = Vector3.zero;
            var from = body.corePosition;
            var range = WallReach + body.radius;
            if (!Physics.Raycast(from, side, out var hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (Mathf.Abs(hit.normal.y) > MaxWallSlope)
            {
                return false;
            }
            normal = hit.normal;
            return true;
        }

        void FixedUpdate()
        {
            if (!body || !motor || !body.hasEffectiveAuthority)
            {
                return;
            }
            // Counts down even while running; Stop and JumpOff reset it, so a new run can begin
            // about 0.35 s after leaving a wall.
            cooldown -= Time.fixedDeltaTime;
            if (running)
            {
                Run();
                return;
            }
            TryStart();
        }

        void TryStart()
        {
            if (cooldown > 0f || motor.isGrounded || !FreeToRun())
            {
                return;
            }
            if (!input || input.moveVector.sqrMagnitude < 0.25f)
            {
                return;
            }
            var velocity = motor.velocity;
            var horizontal = new Vector3(velocity.x, 0f, velocity.z);
            if (horizontal.magnitude < MinStartSpeed || velocity.y < MaxStartFall)
            {
                return;
            }
            if (Rig() && rig.ClipPlaying)
            {
                return;
            }
            // Perpendicular to travel and pointing right, so its negation probes left; a wall on
            // both sides is taken as the left one.
            var along = Vector3.Cross(Vector3.up, horizontal.normalized);
            bool onLeft;
            Vector3 normal;
            if (FindWall(-along, out normal))
            {
                onLeft = true;
            }
            else if (FindWall(along, out normal))
            {
                onLeft = false;
            }
            else
            {
                return;
            }
            var direction = Vector3.Cross(normal, Vector3.up).normalized;
            if (Vector3.Dot(direction, horizontal) < 0f)
            {
                direction = -direction;
            }
            // Travel must be within 60 degrees of the wall's direction, so heading straight into a
            // wall does not start a run.
            if (Vector3.Dot(horizontal.normalized, direction) < 0.5f)
            {
                return;
            }

            running = true;
            wallOnLeft = onLeft;
            wallNormal = normal;
            runDirection = direction;
            // Multiplied only when not sprinting, treating moveSpeed as already sprint-scaled
            // while sprinting. Example: moveSpeed 7 and multiplier 1.45 while not sprinting give
            // 10.15, and times 1.35 that is about 13.7, used unless the current horizontal speed
            // is higher.
            var sprintBase = body.moveSpeed * (body.isSprinting ? 1f : body.sprintingSpeedMultiplier);
            runSpeed = Mathf.Max(horizontal.magnitude, sprintBase * SpeedOverSprint);
            // Vertical speed is clamped to 0..4, then anything under 1 becomes 2: rising at 3
            // keeps 3, rising at 6 gives 4, and falling gives 2.
            startRise = Mathf.Clamp(velocity.y, 0f, StartRise);
            if (startRise < 1f)
            {
                startRise = 2f;
            }
            runTime = 0f;
            // Capped at maxJumpCount minus 1 and written back, so at least one jump is available
            // to kick off with.
            jumpsAtStart = Mathf.Clamp(motor.jumpCount, 0, Mathf.Max(0, body.maxJumpCount - 1));
            motor.jumpCount = jumpsAtStart;
            PlayRunClip(true);
        }

        void Run()
        {
            runTime += Time.fixedDeltaTime;
            if (motor.jumpCount > jumpsAtStart)
            {
                JumpOff();
                return;
            }
            Vector3 normal;
            var stillWall = FindWall(wallOnLeft ? -Right() : Right(), out normal);
            var steering = input && input.moveVector.sqrMagnitude > 0.1f;
            if (!stillWall || motor.isGrounded || !steering || runTime >= MaxDuration || !FreeToRun())
            {
                Stop();
                return;
            }

            wallNormal = Vector3.Slerp(wallNormal, normal, 0.5f);
            var direction = Vector3.Cross(wallNormal, Vector3.up).normalized;
            if (Vector3.Dot(direction, runDirection) < 0f)
            {
                direction = -direction;
            }
            runDirection = direction;

            if (runTime >= loopAt)
            {
                PlayRunClip(false);
            }

            var progress = runTime / MaxDuration;
            // Vertical speed eases from startRise to -4 over the run; with startRise 2 it is -1 at
            // the halfway point of 0.8 s.
            var rise = Mathf.Lerp(startRise, EndFall, Mathf.SmoothStep(0f, 1f, progress));
            var ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(runTime / BlendTime));
            var current = motor.velocity;
            // The small pull into the wall keeps the body close enough for the next probe to hit.
            var target = runDirection * runSpeed + Vector3.up * rise - wallNormal * 1.5f;
            // The blend factor never drops below 0.35, so the first steps already bend the path,
            // and it reaches 1 after 0.12 s, when velocity equals the target outright.
            motor.velocity = Vector3.Lerp(current, target, Mathf.Max(ramp, 0.35f));

            if (body.characterDirection)
            {
                body.characterDirection.forward = runDirection;
            }
        }

        Vector3 Right()
        {
            return Vector3.Cross(Vector3.up, runDirection);
        }

        void JumpOff()
        {
            running = false;
            cooldown = Cooldown;
            // Keeps the run speed along the wall and adds 11 away from it and 15 upward.
            motor.velocity = runDirection * runSpeed + wallNormal * JumpAway + Vector3.up * JumpUp;
            // Restores the count from before the triggering jump, ahead of the refund call.
            motor.jumpCount = jumpsAtStart;
            ReyDoubleJump.RefundAirJump(motor, body);
            var clip = ReyClips.WallRunClip(wallOnLeft ? ReyClips.WallJumpOffLeft : ReyClips.WallJumpOffRight);
            if (clip != null && Rig())
            {
                rig.PlayClip(clip, 1.3f);
                rig.ClipLegWeight = 1f;
            }
            else if (Rig())
            {
                rig.StopClip();
            }
        }

        void Stop()
        {
            running = false;
            cooldown = Cooldown;
            ReyDoubleJump.RefundAirJump(motor, body);
            if (Rig()) rig.StopClip();
        }

        float loopAt = float.PositiveInfinity;

        void PlayRunClip(bool enter)
        {
            loopAt = float.PositiveInfinity;
            if (!Rig()) return;
            if (enter)
            {
                var entry = ReyClips.WallRunClip(wallOnLeft ? ReyClips.WallEnterLeft : ReyClips.WallEnterRight);
                if (entry != null)
                {
                    rig.PlayClip(entry, EnterSpeed);
                    rig.ClipLegWeight = 1f;
                    // Hands over to the loop at 85 percent of the sped-up entry: a 1 s clip at
                    // speed 1.8 switches after about 0.47 s.
                    loopAt = entry.Length / EnterSpeed * 0.85f;
                    return;
                }
            }
            var run = ReyClips.WallRunClip(wallOnLeft ? ReyClips.WallRunLeft : ReyClips.WallRunRight);
            if (run == null) return;
            // Playback follows run speed against the clip's native speed, kept within 0.8 to 2.2;
            // the divisor is at least 1.
            var speed = Mathf.Clamp(runSpeed / Mathf.Max(1f, ReyClips.WallRunNativeSpeed), 0.8f, 2.2f);
            rig.PlayClip(run, speed, true);
            rig.ClipLegWeight = 1f;
        }

        void OnDisable()
        {
            // Ends a run in progress so the clip stops and the jump refund still happens.
            if (running) Stop();
        }
    }
}
