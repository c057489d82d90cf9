// Stands in for the game's movement (RoR2): CharacterMotor, CharacterDirection, InputBankTest,
// IPhysMotor and LayerIndex.
//
// Each FixedUpdate the motor turns its velocity toward moveDirection at the body's speed (with
// little control in the air), adds gravity while airborne, and moves the body by its velocity
// plus any root motion and displacement. World colliders stop it along the flat axes and the
// first one below its feet is its ground; landing resets the jump count.
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;

        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };
    }

    public interface IPhysMotor
    {
        Vector3 velocity { get; set; }
        float mass { get; }
    }

    public class CharacterMotor : MonoBehaviour, IPhysMotor
    {
        public Vector3 velocity;
        public Vector3 rootMotion;
        public Vector3 moveDirection;
        public float walkSpeedPenaltyCoefficient = 1f;
        public float mass = 100f;
        public float airControl = 0.25f;
        public int jumpCount;
        public bool disableAirControlUntilCollision;
        [System.NonSerialized] Vector3 displacement;

        public bool isGrounded { get; private set; }
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();

        Vector3 IPhysMotor.velocity { get => velocity; set => velocity = value; }
        float IPhysMotor.mass => mass;

        // Moved once, with the next step's motion.
        public void AddDisplacement(Vector3 displacement) => this.displacement += displacement;

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            velocity += force / mass;
            this.disableAirControlUntilCollision |= disableAirControlUntilCollision;
        }

        void FixedUpdate()
        {
            float step = Time.fixedDeltaTime;
            CharacterBody body = GetComponent<CharacterBody>();
            Vector3 target = moveDirection * ((body ? body.moveSpeed : 7f) * walkSpeedPenaltyCoefficient);
            float control = isGrounded ? 1f : disableAirControlUntilCollision ? 0f : airControl;
            Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(target.x, 0f, target.z),
                (body ? body.acceleration : 80f) * control * step);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (!isGrounded) velocity += Physics.gravity * step;
            Vector3 move = velocity * step + rootMotion + displacement;
            rootMotion = displacement = Vector3.zero;
            Move(move, body ? body.Extents() : new Vector3(0.5f, 1f, 0.5f));
        }

        void Move(Vector3 move, Vector3 extents)
        {
            Vector3 position = transform.position;
            // Along each flat axis in turn, so that a body moving slantwise along a wall slides
            // on it rather than into it.
            foreach (Vector3 axis in new[] { Vector3.right, Vector3.forward })
            {
                float distance = Vector3.Dot(move, axis);
                if (Mathf.Abs(distance) < 1e-6f) continue;
                Vector3 direction = axis * Mathf.Sign(distance);
                if (Physics.Raycast(position, direction, out RaycastHit wall, Mathf.Abs(distance) + extents.x,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    distance = Mathf.Sign(distance) * Mathf.Max(0f, wall.distance - extents.x);
                    // The part of the velocity going into the wall is lost.
                    velocity -= wall.normal * Mathf.Min(0f, Vector3.Dot(velocity, wall.normal));
                    disableAirControlUntilCollision = false;
                }
                position += axis * distance;
            }
            bool wasGrounded = isGrounded;
            KinematicCharacterMotor motor = Motor;
            isGrounded = false;
            // Only a body that is not rising, nor told to leave the ground, finds the ground.
            if (move.y <= 0f && !(motor && motor.MustUnground()) && Physics.Raycast(position, Vector3.down, out RaycastHit ground,
                extents.y + 0.05f - move.y, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                position.y = ground.point.y + extents.y;
                if (velocity.y < 0f) velocity.y = 0f;
                isGrounded = true;
                if (!wasGrounded)
                {
                    jumpCount = 0;
                    disableAirControlUntilCollision = false;
                }
            }
            else position.y += move.y;
            transform.position = position;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        [System.NonSerialized] float yaw = float.NaN;

        // The facing, flat; setting it turns the model at once.
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, Yaw(), 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        float Yaw()
        {
            if (float.IsNaN(yaw)) yaw = (targetTransform ? targetTransform : transform).eulerAngles.y;
            return yaw;
        }

        void Apply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        // The model turns toward moveVector.
        void FixedUpdate()
        {
            Vector3 move = new Vector3(moveVector.x, 0f, moveVector.z);
            if (move.sqrMagnitude < 1e-6f) return;
            float turn = Mathf.DeltaAngle(Yaw(), Mathf.Atan2(move.x, move.z) * Mathf.Rad2Deg);
            yaw += Mathf.Clamp(turn, -turnSpeed * Time.fixedDeltaTime, turnSpeed * Time.fixedDeltaTime);
            Apply();
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        // A button as the player's controller pushes it, once a frame.
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        Vector3 m_AimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump;

        public Vector3 aimDirection { get => m_AimDirection; set => m_AimDirection = value.normalized; }
        public Vector3 aimOrigin => transform.position;
    }
}
