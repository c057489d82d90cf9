// Stands in for the character motor package (KinematicCharacterController): the motor under the
// game's CharacterMotor, holding the body's position and the request to leave the ground.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        float ungroundFor;
        bool mustUnground;

        // The position the motor is moving the body to; here the body's own.
        public Vector3 TransientPosition => transform.position;
        public void SetPosition(Vector3 position) => transform.position = position;

        // Stops ground snapping for the given time, so a body can leave the floor.
        public void ForceUnground(float time = 0.1f)
        {
            mustUnground = true;
            ungroundFor = time;
        }
        public bool MustUnground() => mustUnground || ungroundFor > 0f;

        void FixedUpdate()
        {
            mustUnground = false;
            ungroundFor -= Time.fixedDeltaTime;
        }
    }
}
