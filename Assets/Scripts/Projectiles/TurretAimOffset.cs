using UnityEngine;

namespace Assets.Scripts.Projectiles
{
    /// <summary>
    /// Доворот башни по горизонтали от направления корпуса (градусы).
    /// Применяется в LateUpdate, поверх позы, которую выставила анимация.
    /// </summary>
    public class TurretAimOffset : MonoBehaviour
    {
        public float yawDegrees { get; set; }

        /// <summary>
        /// This is the pose the offset is applied on top of, so yaw is never added up frame after
        /// frame.
        /// </summary>
        private Quaternion baseLocalRotation;
        private Quaternion appliedLocalRotation;
        /// <summary>
        /// False until the first LateUpdate, so the first frame takes the current pose as the base.
        /// </summary>
        private bool applied;

        private void LateUpdate()
        {
            // поворот изменился не нами (анимация) — он и есть новая база
            if (!applied || transform.localRotation != appliedLocalRotation)
                baseLocalRotation = transform.localRotation;

            // The yaw is multiplied on the right, so it turns about the local Y axis. With a base
            // of 10° and yaw 30, the result is 40° every frame.
            appliedLocalRotation = baseLocalRotation * Quaternion.Euler(0f, yawDegrees, 0f);
            transform.localRotation = appliedLocalRotation;
            applied = true;
        }
    }
}
