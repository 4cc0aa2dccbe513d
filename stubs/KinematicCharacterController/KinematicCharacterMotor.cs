// Stand-in for the Kinematic Character Controller's motor: here only the ground release that
// RoR2's CharacterMotor honours (ForceUnground keeps the body from snapping to the ground for a while).
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public float mustUngroundTime;
        public Vector3 CharacterUp => Vector3.up;
        public bool MustUnground => mustUngroundTime > 0f;

        public void ForceUnground(float time = 0.1f) { mustUngroundTime = Mathf.Max(mustUngroundTime, time); }
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) { transform.position = position; }
        public void SetRotation(Quaternion rotation, bool bypassInterpolation = true) { transform.rotation = rotation; }
    }
}
