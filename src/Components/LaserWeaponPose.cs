/*
 * Records the local rotations of the upper arm, lower arm, hand and weapon prop and rewrites them
 * every frame, freezing them in the pose from SetPose or the latest Capture while enabled.
 */
using UnityEngine;

namespace EnforcerAlts.Components
{
    /// <summary>Holds the arm and weapon bones at the captured fire frame while enabled.</summary>
    public class LaserWeaponPose : MonoBehaviour
    {
        private Transform[] bones = new Transform[0];
        private Quaternion[] rotations = new Quaternion[0];

        public void SetPose(Transform upperArm, Transform lowerArm, Transform hand, Transform weaponProp)
        {
            bones = new[] { upperArm, lowerArm, hand, weaponProp };
            rotations = new Quaternion[bones.Length];
            Capture();
        }

        public void Capture()
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i]) rotations[i] = bones[i].localRotation;
            }
        }

        /// <summary>
        /// LateUpdate runs after Unity's animation update, so the stored rotations override the
        /// animator each frame; missing bones are skipped.
        /// </summary>
        private void LateUpdate()
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i]) bones[i].localRotation = rotations[i];
            }
        }
    }
}
