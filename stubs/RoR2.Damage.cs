// Stands in for the game's damage (RoR2): HealthComponent, DamageInfo and its damage types,
// DamageReport, GlobalEventManager, SetStateOnHurt, CharacterDeathBehavior and DotController.
//
// HealthComponent.TakeDamage runs the On.RoR2.HealthComponent.TakeDamage hooks around the game's
// own handling, which drops rejected hits, rejects hits on a body with HiddenInvincibility, reduces
// the damage by armour (doubled on a crit), lowers health, pushes the body by the hit's force,
// reports the damage, stuns on Stun1s and kills at zero health.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        /// <summary>
        /// These bit values belong to this stub. In the game, bit 1 is NonLethal, so a mask saved
        /// under the game's numbers, or compared against them, means something different here.
        /// </summary>
        Stun1s = 1,
        BypassBlock = 2,
    }

    public enum DamageTypeExtended : uint
    {
        Generic = 0,
    }

    public enum DamageSource : byte
    {
        NoneSpecified,
        Primary,
        Utility,
        Special,
    }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) =>
            new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
    }

    public enum DamageColorIndex : byte
    {
        Default,
        Fragile,
    }

    public class DotController
    {
        public enum DotIndex
        {
            None = -1,
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public HurtBox inflictedHurtbox;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public bool canRejectForce;
        public bool rejected;

        // A hit on a weak point deals half as much again.
        public void ModifyDamageInfo(HurtBox.DamageModifier damageModifier)
        {
            if (damageModifier == HurtBox.DamageModifier.Weak) damage *= 1.5f;
        }
    }

    public class DamageReport
    {
        public readonly CharacterBody victimBody;
        public readonly TeamIndex victimTeamIndex;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageDealt = damageDealt;
            victimBody = victim.body;
            victimTeamIndex = TeamComponent.GetObjectTeam(victim.gameObject);
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(damageInfo.attacker);
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onServerDamageDealt;

        void Awake() => instance = this;

        // The stand-in has no items, so nothing procs on a hit.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        /// <summary>
        /// This is empty as well. The game's OnHitAll runs the attacker's item effects that trigger
        /// on any hit.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }

    public class HealthComponent : MonoBehaviour
    {
        // Full when the body starts.
        [NonSerialized] public float health;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>
        /// Shield is not counted. The game adds the body's full shield to full health here, so only
        /// in this stub does this equal fullHealth.
        /// </summary>
        public float fullCombinedHealth => fullHealth;

        void FixedUpdate()
        {
            if (alive && body) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        /// <summary>
        /// The game's TakeDamage acts only on the server and returns with a warning anywhere else.
        /// This stub runs the hooks and the damage wherever it is called.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo) => global::On.RoR2.HealthComponent.Run(this, damageInfo);

        internal void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected) return;
            CharacterBody victim = body;
            if (victim && victim.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            {
                damageInfo.rejected = true;
                return;
            }
            float armor = victim ? victim.armor : 0f;
            float damage = damageInfo.damage * (damageInfo.crit ? 2f : 1f)
                * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
            damage = Mathf.Max(0f, damage);
            health = Mathf.Max(0f, health - damage);
            if (damageInfo.force != Vector3.zero) TakeDamageForce(damageInfo.force);
            GlobalEventManager.ServerDamageDealt(new DamageReport(damageInfo, this, damage));
            if (!alive)
            {
                CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
                if (death) death.OnDeath();
                return;
            }
            SetStateOnHurt hurt = GetComponent<SetStateOnHurt>();
            if (hurt && (damageInfo.damageType.damageType & DamageType.Stun1s) != 0) hurt.SetStun(1f);
        }

        // Nothing pushes a body that has no motor.
        public bool IsImmuneToPhysicsForces() => !body || !body.characterMotor;

        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (!IsImmuneToPhysicsForces()) body.characterMotor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned;

        // The target machine is stunned for duration and the others drop what they are doing.
        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine) return;
            if (!targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun)) return;
            foreach (EntityStateMachine machine in idleStateMachine)
                if (machine) machine.SetNextState(new Idle());
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));

        internal void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetNextState(EntityStateMachine.Create(deathState));
            foreach (EntityStateMachine machine in idleStateMachine)
                if (machine) machine.SetNextState(new Idle());
        }
    }
}
