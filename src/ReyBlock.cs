using EntityStates;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Shadow.RayRisk
{
    // Rey's block: hold to guard. Hits from the front are negated, hits from behind deal a fraction of
    // their damage. Holding drains the guard gauge; when it empties the guard breaks until it refills.
    public sealed class ReyBlock : BaseSkillState
    {
        private enum Stance { Ground, Walk, Air }

        internal const float BackDamageTaken = 0.2f; // fraction of damage that still leaks through from behind
        private const float MoveSpeedFactor = 0.45f;
        private const float EnterSpeed = 2.5f;
        private const float ExitSpeed = 2f;
        private const float ReactionSpeed = 1.3f;   // recoil playback speed
        private const float HeavyHitFraction = 0.15f;
        private const float ReactionRestart = 0.15f;
        private const float KnockbackScale = 0.4f;
        private const float KeyGrace = 0.1f;
        private const float WalkStart = 1.2f;       // horizontal speed that switches ground→walk until back down
        private const float WalkStop = 0.6f;
        internal const float ParryWindow = 0.3f;    // seconds of each guard during which a hit is parried
        private const float ParryRadius = 7f;       // how far around Rey a shot is deflected
        private const float ParryStun = 0.5f;       // melee attackers stunned when parried
        private const float ParrySpeed = 1.4f;
        private const float KnockbackParrySpeed = 2f; // melee parry playback speed
        private const float RaiseCost = 0.35f;        // guard stamina spent on each new raise

        /// <summary>
        /// Each shot is reflected at most once per guard, even though it stays inside the radius
        /// for several ticks after being sent back.
        /// </summary>
        private readonly HashSet<ProjectileController> reflected = new HashSet<ProjectileController>();
        /// <summary>
        /// Parry window counts from entering this state, so every raise opens a fresh 0.3 s window,
        /// even a quick re-raise.
        /// </summary>
        private bool Parrying => fixedAge < ParryWindow;
        /// <summary>
        /// Shared by every guard and reused each query. Beyond 64 overlapping colliders in one
        /// tick, the extra ones are not seen.
        /// </summary>
        private static readonly Collider[] overlap = new Collider[64];
        private bool parryAlt;

        private ReyHenryModel rig;
        private float holdAt;   // time after which the loop starts
        private bool holding;
        private float reactionSpeed = ReactionSpeed;
        private bool slowed;
        private float lastPenalty = 1f;
        private ReyClip reaction;
        private float reactionEnd = -1f;
        private float reactionStart = -1f;
        private Vector3 reactionPush, lastPush;
        /// <summary>
        /// -1 matches no stance, so the first pose update after the Enter clip always starts a
        /// loop.
        /// </summary>
        private Stance stance, heldStance = (Stance)(-1);
        private static float lastUnblockedLog;
        private ReyBlockGauge gauge;
        private bool refused;

        // Guarding states by body, consulted by the damage hook on the server.
        private static readonly Dictionary<GameObject, ReyBlock> active = new Dictionary<GameObject, ReyBlock>();

        internal static void Init()
        {
            On.RoR2.HealthComponent.TakeDamage += TakeDamage;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            gauge = GetComponent<ReyBlockGauge>();
            // A refused guard stays inert: nothing is registered or slowed, FixedUpdate hands back
            // to main, and OnExit skips the cleanup.
            if (gauge && !gauge.CanRaise)
            {
                // Guard broken: Rey cannot raise it again until its recovery finishes.
                refused = true;
                return;
            }
            if (gauge)
            {
                gauge.Blocking = true;
                // Drain takes seconds of hold, so each raise costs 0.35 / 3 ≈ 0.12 of the gauge on
                // top of the hold drain.
                gauge.Drain(RaiseCost);
            }
            // Registered only after the gauge check, so a refused raise never shields. A newer
            // guard on the same body replaces the entry.
            active[gameObject] = this;
            Template.Log.Info("Block raised (authority " + isAuthority + ", host " + NetworkServer.active + ").");
            if (characterBody) characterBody.isSprinting = false;
            if (characterMotor)
            {
                // Saved so OnExit can restore whatever penalty was in place before the guard.
                lastPenalty = characterMotor.walkSpeedPenaltyCoefficient;
                characterMotor.walkSpeedPenaltyCoefficient = MoveSpeedFactor;
                slowed = true;
            }
            // The guard started from the ground, a walk, or a jump; play the matching Enter clip.
            stance = CurrentStance(Stance.Ground);
            ReyClip enter = ReyClips.BlockClip(stance == Stance.Air ? ReyClips.BlockAirEnter
                : stance == Stance.Walk ? ReyClips.BlockWalkEnter : ReyClips.BlockEnter)
                ?? ReyClips.BlockClip(ReyClips.BlockEnter);
            if (Rig() && enter != null)
            {
                rig.PlayClip(enter, EnterSpeed, false, 0f, stance == Stance.Air);
                rig.ClipLegWeight = LegWeight();
                // Loop waits until the Enter clip has played at EnterSpeed. In the air the Enter
                // pose itself is held, so no loop is swapped in unless the stance changes. Without
                // a rig or clip, holdAt stays 0 and the loop starts at once.
                holdAt = enter.Length / EnterSpeed;
                heldStance = stance == Stance.Air ? Stance.Air : (Stance)(-1);
                holding = stance == Stance.Air;
            }
            Util.PlaySound("Play_merc_shift_start", gameObject);
        }

        private Stance CurrentStance(Stance previous)
        {
            // Airborne always counts as Air, whatever the horizontal speed.
            if (characterMotor && !characterMotor.isGrounded) return Stance.Air;
            float speed = 0f;
            if (characterMotor)
            {
                Vector3 v = characterMotor.velocity; v.y = 0f;
                speed = v.magnitude;
            }
            // Hysteresis so the walk pose does not flicker at the threshold.
            return previous == Stance.Walk ? (speed > WalkStop ? Stance.Walk : Stance.Ground)
                : (speed > WalkStart ? Stance.Walk : Stance.Ground);
        }

        private ReyHenryModel Rig()
        {
            if (!rig)
            {
                Transform model = GetModelTransform();
                rig = model ? model.GetComponentInChildren<ReyHenryModel>() : null;
            }
            return rig;
        }

        private float LegWeight()
        {
            if (stance == Stance.Air) return 1f;
            if (stance == Stance.Walk || !characterMotor) return stance == Stance.Walk ? 0f : 1f;
            Vector3 v = characterMotor.velocity; v.y = 0f;
            // On the ground, leg weight falls from 1 at rest to 0 at 2 units/s. At 1 unit/s it is
            // 0.5. Ground stance ends at 1.2 units/s, where the weight is still 0.4.
            return 1f - Mathf.Clamp01(v.magnitude / 2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (refused)
            {
                // Only the authority may change state. Other peers just idle until the exit
                // arrives.
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            if (characterBody)
            {
                // Holding a guard must not count as sprinting.
                characterBody.isSprinting = false;
            }
            // Drain runs every tick and refreshes the gauge's last-use time, so the gauge cannot
            // refill while the guard is up.
            if (gauge) gauge.Drain(Time.fixedDeltaTime);
            // Parry shots on the server so reflections deal the correct damage.
            if (NetworkServer.active && Parrying) ReflectShots();
            if (isAuthority)
            {
                // An empty gauge ends the guard at once, ahead of aiming and key checks.
                if (gauge && gauge.Broken)
                {
                    outer.SetNextStateToMain();
                    return;
                }
                StartAimMode();
                if (characterDirection && inputBank)
                {
                    // Face the flat aim direction while guarding.
                    Vector3 aim = inputBank.aimDirection;
                    aim.y = 0f;
                    // Aiming straight up or down leaves no flat direction, so the previous facing
                    // is kept.
                    if (aim.sqrMagnitude > 0.0001f)
                    {
                        characterDirection.forward = aim.normalized;
                        characterDirection.moveVector = aim.normalized;
                    }
                }
                // A recoil pushes Rey along his facing while it plays, spread over the clip's length.
                if (reaction != null && characterMotor)
                {
                    // Push fraction is elapsed time × speed / clip length, clamped to 1. For a 0.5
                    // s clip at 1.3, after 0.2 s that is 0.52. The 0.01 floor guards single-frame
                    // clips, whose Length is 0.
                    Vector3 push = reactionPush * Mathf.Clamp01((Time.time - reactionStart) * reactionSpeed / Mathf.Max(0.01f, reaction.Length));
                    // Only the change since the last tick is added, so the total push over the
                    // clip equals reactionPush.
                    characterMotor.rootMotion += push - lastPush;
                    lastPush = push;
                }
                // Lower the guard once the key is released, after a short grace period.
                if (fixedAge >= KeyGrace && !IsKeyDownAuthority())
                {
                    outer.SetNextStateToMain();
                    return;
                }
            }
            // The pose is updated in both FixedUpdate and Update, so stance changes show between
            // physics ticks.
            UpdatePose();
        }

        public override void Update()
        {
            base.Update();
            if (refused) return;
            UpdatePose();
        }

        private void UpdatePose()
        {
            if (!Rig() || ReyClips.Block == null) return;
            stance = CurrentStance(stance);
            rig.ClipLegWeight = LegWeight();
            // The guard faces the aim, looking up and down included.
            if (inputBank) rig.Look(inputBank.aimDirection, 1f);
            // When a reaction clip ends, holding is cleared so the loop for the current stance
            // restarts.
            if (reaction != null && Time.time >= reactionEnd)
            {
                reaction = null;
                holding = false;
            }
            if (reaction == null && age >= holdAt)
            {
                // The loop is restarted only when nothing is held or the stance changed, so a
                // playing loop is not reset every frame.
                if (!holding || heldStance != stance)
                {
                    ReyClip loop;
                    if (stance == Stance.Air)
                    {
                        // Air has no loop clip. The air Enter clip is reused, given its full
                        // length rather than looping.
                        loop = ReyClips.BlockClip(ReyClips.BlockAirEnter);
                        if (loop != null) rig.PlayClip(loop, 1f, false, loop.Length, true);
                    }
                    else
                    {
                        loop = ReyClips.BlockClip(stance == Stance.Walk ? ReyClips.BlockWalkHold : ReyClips.BlockHold)
                            ?? ReyClips.BlockClip(ReyClips.BlockHold);
                        if (loop != null) rig.PlayClip(loop, 1f, true);
                    }
                    holding = true;
                    heldStance = stance;
                }
            }
        }

        /// <summary>
        /// Same facing rule as in TakeDamage; the two must stay in step or parries and blocks
        /// disagree. With no direction at all, world forward is used.
        /// </summary>
        private Vector3 GuardFacing()
        {
            Vector3 facing = characterDirection ? characterDirection.forward : transform.forward;
            if (inputBank)
            {
                Vector3 aim = inputBank.aimDirection;
                aim.y = 0f;
                if (aim.sqrMagnitude > 0.0001f) facing = aim;
            }
            facing.y = 0f;
            return facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
        }

        private void ReflectShots()
        {
            if (!characterBody) return;
            Vector3 center = characterBody.corePosition;
            Vector3 facing = GuardFacing();
            TeamIndex team = characterBody.teamComponent ? characterBody.teamComponent.teamIndex : TeamIndex.Player;
            // Triggers are included so trigger-collider projectiles are found too.
            int n = Physics.OverlapSphereNonAlloc(center, ParryRadius, overlap, LayerIndex.projectile.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                // The hit collider may sit on a child of the projectile.
                ProjectileController projectile = overlap[i] ? overlap[i].GetComponentInParent<ProjectileController>() : null;
                // Skips missing controllers, shots already reflected, shots without a team filter,
                // and Rey's own team.
                if (!projectile || reflected.Contains(projectile) || !projectile.teamFilter || projectile.teamFilter.teamIndex == team)
                    continue;
                Vector3 incoming = projectile.transform.position - center;
                Vector3 flat = new Vector3(incoming.x, 0f, incoming.z);
                // The guard covers the facing: a shot behind Rey's back thumps into him, it does not
                // bounce off the shield he is not holding.
                if (flat.sqrMagnitude > 0.01f && Vector3.Dot(flat.normalized, facing) < 0f) continue;
                // Marked before sending, so a shot is never sent back twice in one guard.
                reflected.Add(projectile);
                // Reflected shots go back at a living shooter, otherwise along Rey's aim.
                CharacterBody shooter = projectile.owner ? projectile.owner.GetComponent<CharacterBody>() : null;
                Vector3 back = shooter && shooter.healthComponent && shooter.healthComponent.alive
                    ? shooter.corePosition - projectile.transform.position
                    : inputBank ? inputBank.aimDirection : facing;
                ForceDashField.Send(projectile, characterBody, back);
                Template.Log.Info("Parry: reflected " + projectile.name + (shooter ? " at " + shooter.name : "") + ".");
                // Direction in guard space: x is sideways, y is up, z is along the facing.
                Parried(Quaternion.Inverse(Quaternion.LookRotation(facing)) * incoming.normalized, true);
            }
        }

        // A parry: the clip is picked by the side the hit came from, Rey's stance, and whether it was a shot.
        private void Parried(Vector3 local, bool shot)
        {
            Util.PlaySound("Play_merc_sword_impact", gameObject);
            // The sound always plays. A new clip cannot cut in within 0.15 s of the last reaction.
            if (reaction != null && Time.time - reactionStart < ReactionRestart) return;
            string side = local.x < -0.4f ? "L" : local.x > 0.4f ? "R" : "C";
            // Successive parries alternate the 01 and 02 variants.
            parryAlt = !parryAlt;
            string variant = parryAlt ? "01" : "02";
            ReyClip parry;
            if (shot)
                parry = ReyClips.ParryClip(stance == Stance.Air ? "hero_DEF_Reflect_Air_C_" + variant
                    : side != "C" ? "hero_DEF_Reflect_" + side
                    : stance == Stance.Walk ? "hero_DEF_Reflect_NAV_C_" + variant
                    : "hero_DEF_Reflect_C_" + variant);
            else parry = ReyClips.ParryClip("hero_DEF_ParryNeutral_Knockback_" + (local.y > 0.6f ? "C" : side));
            if (parry != null) PlayReaction(parry, shot ? ParrySpeed : KnockbackParrySpeed, true);
        }

        // A recoil: small or large by the hit's damage and by side for hits from the front; hits from
        // behind always use the large centred clip.
        private void React(Vector3 local, bool front, bool heavy)
        {
            if (reaction != null && Time.time - reactionStart < ReactionRestart) return;
            string size, direction;
            if (!front)
            {
                size = "Large";
                direction = "C";
            }
            else
            {
                // Above 0.6 up counts as an overhead hit before any side check. Sideways beyond
                // ±0.4 picks a side.
                direction = local.y > 0.6f ? "U" : local.x < -0.4f ? "L" : local.x > 0.4f ? "R" : "C";
                size = heavy ? "Large" : "Small";
            }
            ReyClip clip = ReyClips.BlockClip(front
                ? "hero_DEF_" + (size == "Large" ? "blockReaction_Large_" : "BlockReactionSmall_") + direction + (size == "Large" && (direction == "L" || direction == "R") ? "_Anim" : "")
                : "hero_DEF_blockReaction_Large_" + direction);
            Util.PlaySound(front ? "Play_merc_sword_impact" : "Play_merc_m1_hard_swing", gameObject);
            // The sound plays even when the clip is missing.
            if (clip == null) return;
            PlayReaction(clip, ReactionSpeed, front);
        }

        // Plays a recoil or a parry: the clip drives the pose and pushes Rey along his own facing
        // (see FixedUpdate).
        private void PlayReaction(ReyClip clip, float speed, bool front)
        {
            if (!Rig()) return;
            reaction = clip;
            reactionSpeed = speed;
            reactionStart = Time.time;
            // Wall-clock end of the clip. A 0.6 s clip at 1.3 ends after about 0.46 s.
            reactionEnd = Time.time + clip.Length / speed;
            holding = false;
            rig.PlayClip(clip, speed);
            // 40% of the clip's own root travel, kept horizontal.
            Vector3 offset = clip.NetMove * KnockbackScale;
            offset.y = 0f;
            if (!front) offset.z = -offset.z; // hits from behind push him the other way
            // Turned into world space by the facing at the moment of the hit. Without a direction
            // component there is no push.
            reactionPush = characterDirection ? Quaternion.LookRotation(characterDirection.forward) * offset : Vector3.zero;
            // Reset so the per-tick delta in FixedUpdate starts from zero.
            lastPush = Vector3.zero;
        }

        public override void OnExit()
        {
            if (refused)
            {
                base.OnExit();
                return;
            }
            if (gauge) gauge.Blocking = false;
            // Removed only if this instance is still registered, so a newer guard on the same body
            // keeps its entry.
            if (active.TryGetValue(gameObject, out ReyBlock current) && current == this) active.Remove(gameObject);
            Template.Log.Info("Block lowered after " + fixedAge.ToString("0.00") + " s.");
            // Restored only if this state applied the slowdown.
            if (slowed && characterMotor) characterMotor.walkSpeedPenaltyCoefficient = lastPenalty;
            slowed = false;
            if (Rig()) rig.Look(Vector3.zero, 0f);
            if (Rig() && ReyClips.Block != null)
            {
                ReyClip exit = ReyClips.BlockClip(stance == Stance.Air ? ReyClips.BlockAirExit
                    : stance == Stance.Walk ? ReyClips.BlockWalkExit : ReyClips.BlockExit)
                    ?? ReyClips.BlockClip(ReyClips.BlockExit);
                if (exit != null) rig.PlayClip(exit, ExitSpeed);
                else rig.StopClip();
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only skills of PrioritySkill or higher may interrupt the guard.
            return InterruptPriority.PrioritySkill;
        }

        // Every hit lands here on the server before health is touched. While Rey guards, hits from the
        // front are negated and hits from behind reduced; damage over time and block-bypassing damage
        // pass through untouched.
        private static void TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Hits already rejected elsewhere are skipped, so they are neither blocked nor parried
            // again.
            if (NetworkServer.active && self && self.body && damageInfo != null && !damageInfo.rejected
                && damageInfo.dotIndex == DotController.DotIndex.None
                && (damageInfo.damageType.damageType & DamageType.BypassBlock) == 0)
            {
                active.TryGetValue(self.gameObject, out ReyBlock blocking);
                // Throttled to one log per second, shared by all bodies.
                if (blocking == null && self.body.baseNameToken == Plugin.ReyNameToken && Time.time - lastUnblockedLog > 1f)
                {
                    lastUnblockedLog = Time.time;
                    EntityStateMachine weapon = EntityStateMachine.FindByCustomName(self.gameObject, "Weapon");
                    Template.Log.Info("Rey hit while not blocking (Weapon state " + (weapon && weapon.state != null ? weapon.state.GetType().Name : "none") + ", " + damageInfo.damage.ToString("0.#") + " damage).");
                }
                // A broken guard exposes Rey: no reduction, no parry, until it recovers.
                if (blocking != null && blocking.gauge && blocking.gauge.Broken) blocking = null;
                if (blocking != null)
                {
                    // Kept for the log, since damage is changed below.
                    float incoming = damageInfo.damage;
                    var body = self.body;
                    Vector3 victim = body.corePosition;
                    Vector3 hitter = damageInfo.position;
                    GameObject source = damageInfo.inflictor ? damageInfo.inflictor : damageInfo.attacker;
                    // The inflictor, such as a projectile, decides the side, then the attacker. A
                    // self-inflicted hit or no source falls back to the hit position.
                    if (source && source != self.gameObject) hitter = source.transform.position;
                    Vector3 toAttacker = hitter - victim;
                    // The shield faces the aim, not the body, so hits are judged against it.
                    Vector3 facing = blocking.characterDirection ? blocking.characterDirection.forward : self.transform.forward;
                    if (blocking.inputBank)
                    {
                        Vector3 aim = blocking.inputBank.aimDirection;
                        aim.y = 0f;
                        if (aim.sqrMagnitude > 0.0001f) facing = aim;
                    }
                    facing.y = 0f;
                    facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
                    Vector3 fromThreat = toAttacker; fromThreat.y = 0f;
                    // Exactly side-on hits (dot 0) and hits from straight above or below count as
                    // front.
                    bool front = fromThreat.sqrMagnitude < 0.01f || Vector3.Dot(fromThreat.normalized, facing) >= 0f;
                    // Judged on damage before reduction. With 1000 combined health, 150 or more is
                    // heavy.
                    bool heavy = damageInfo.damage >= self.fullCombinedHealth * HeavyHitFraction;
                    Vector3 localHit = Quaternion.Inverse(Quaternion.LookRotation(facing)) * (toAttacker.sqrMagnitude > 0.0001f ? toAttacker.normalized : Vector3.forward);
                    // Front hits are rejected outright. From behind, 50 damage becomes 10.
                    if (front) { damageInfo.rejected = true; damageInfo.damage = 0f; }
                    else damageInfo.damage *= BackDamageTaken;
                    // Only a hit from the front can be parried, and only a melee one stuns its attacker.
                    if (front && blocking.Parrying)
                    {
                        // Melee means an attacker with no separate inflictor, or one that is the
                        // attacker itself. Anything else is treated as a shot.
                        bool melee = damageInfo.attacker && (!damageInfo.inflictor || damageInfo.inflictor == damageInfo.attacker);
                        CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
                        if (melee && attacker)
                        {
                            SetStateOnHurt hurt = attacker.GetComponent<SetStateOnHurt>();
                            // Only attackers that can be stunned are.
                            if (hurt && hurt.canBeStunned) hurt.SetStun(ParryStun);
                        }
                        Template.Log.Info("Parry: " + (melee ? "melee hit" : "shot") + " from " + (source ? source.name : "unknown") + " parried.");
                        blocking.Parried(localHit, !melee);
                    }
                    else
                    {
                        Template.Log.Info("Block: hit from the " + (front ? "front" : "back") + " by " + (source ? source.name : "unknown") + ", " + incoming.ToString("0.#") + " damage -> " + damageInfo.damage.ToString("0.#") + ".");
                        blocking.React(localHit, front, heavy);
                    }
                }
            }
            // orig always runs, rejected hits included.
            orig(self, damageInfo);
        }
    }
}
