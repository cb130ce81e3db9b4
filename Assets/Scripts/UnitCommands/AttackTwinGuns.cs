/*
 * Fires an attack from two muzzle points instead of one shared point, and aims the turret by
 * writing a yaw offset instead of rotating it directly. Awake resolves the left and right muzzles
 * once. On every shot, ShootOnce gets them from GetBarrels in firing order, then either alternates
 * between them by shot index or fires from all of them with the power split. RotateTurretSmoothly
 * hands the chassis and the non-offset mode back to the base class; otherwise it turns a
 * TurretAimOffset toward the target once per network tick.
 */
using Assets.Scripts.MatchRecord;
using Assets.Scripts.Projectiles;
using Assets.Scripts.Units;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Атака со спаренными пушками: выстрелы идут по очереди из левого и правого
    /// дула либо из обоих сразу (fireBothAtOnce, урон делится между дулами).
    /// Башня доводится к цели через TurretAimOffset.
    /// Всё остальное — как у обычного AttackSimple.
    /// </summary>
    class AttackTwinGuns : AttackSimple
    {
        public GameObject firePointLeft;
        public GameObject firePointRight;

        public bool fireBothAtOnce;

        /// <summary>
        /// Child names that Awake searches for when the matching muzzle field is empty; the search
        /// also covers inactive children.
        /// </summary>
        public string firePointLeftName = "firePointL";
        public string firePointRightName = "firePointR";

        /// <summary>
        /// Puts this side first in GetBarrels, so when shots alternate it fires on even shot
        /// indexes.
        /// </summary>
        public bool startFromLeft = true;

        public bool aimOverAnimation = true;

        public float aimYawOffset = 0f;

        /// <summary>
        /// Reused and cleared by GetBarrels on every call, so its contents are valid only until the
        /// next shot.
        /// </summary>
        private List<Transform> barrels;

        public override void Awake()
        {
            base.Awake();

            if (firePointLeft == null) firePointLeft = FindChildByName(firePointLeftName);
            if (firePointRight == null) firePointRight = FindChildByName(firePointRightName);

            // The warning appears only when both muzzles are missing; with one muzzle, ShootOnce
            // fires every shot from it.
            if (firePointLeft == null && firePointRight == null)
            {
                Debug.LogWarning($"AttackTwinGuns: у юнита {(unitData != null ? unitData.unitName : gameObject.name)} " +
                                 $"не найдены дула ({firePointLeftName} / {firePointRightName}), стреляем из общей точки");
            }
        }

        protected override IEnumerator RotateTurretSmoothly(Transform weapon, Vector3 targetPosition, float rotationSpeed = 20f)
        {
            // Корпус машины и режим без aimOverAnimation — как у базового класса
            if (!aimOverAnimation || weapon == null || weapon == unitData.transform)
            {
                yield return base.RotateTurretSmoothly(weapon, targetPosition, rotationSpeed);
                yield break;
            }

            Vector3 toTarget = targetPosition - weapon.position;
            toTarget.y = 0f;
            Vector3 chassisForward = unitData.transform.forward;
            chassisForward.y = 0f;
            // A target straight above or below the weapon, or a chassis pointing straight up,
            // gives no horizontal direction, so the turret stays where it is.
            if (toTarget.sqrMagnitude < 0.0001f || chassisForward.sqrMagnitude < 0.0001f)
            {
                yield break;
            }

            TurretAimOffset aim = weapon.GetComponent<TurretAimOffset>();
            if (aim == null)
            {
                aim = weapon.gameObject.AddComponent<TurretAimOffset>();
            }

            // Computed once, before the loop, relative to chassis forward; the goal is not
            // refreshed if the chassis turns during the loop.
            float targetYaw = Vector3.SignedAngle(chassisForward, toTarget, Vector3.up) + aimYawOffset;
            float tickDt = 1f / NetworkManager.NetworkConfig.TickRate;

            while (Mathf.Abs(Mathf.DeltaAngle(aim.yawDegrees, targetYaw)) > 0.1f)
            {
                // Each tick moves rotationSpeed / TickRate degrees; at 20 deg/s and 30 ticks a
                // second that is about 0.67 degrees, so a 90 degree turn takes about 135 ticks.
                aim.yawDegrees = Mathf.MoveTowardsAngle(aim.yawDegrees, targetYaw, rotationSpeed * tickDt);
                yield return new WaitForNetworkTick(1);
            }
            // The loop exits within 0.1 degrees of the goal, so the final value is snapped exactly
            // onto it.
            aim.yawDegrees = targetYaw;
        }

        protected override void ShootOnce(int shootIndex, Quaternion rotation, Vector3 targetPosition, float power, HexCellRuntime targetCell)
        {
            List<Transform> barrels = GetBarrels();

            if (barrels.Count == 0)
            {
                // Дула не нашлись — обычный выстрел из общей точки
                base.ShootOnce(shootIndex, rotation, targetPosition, power, targetCell);
                return;
            }

            if (fireBothAtOnce)
            {
                // With power 10 and both muzzles, each projectile carries 5; with only one muzzle,
                // it carries all 10.
                float powerPerBarrel = power / barrels.Count;
                foreach (Transform barrel in barrels)
                {
                    ShootStart(barrel.position, rotation, targetPosition, powerPerBarrel, targetCell);
                }
            }
            else
            {
                // With two muzzles and startFromLeft set, shots 0, 2, 4 leave the left muzzle and
                // 1, 3, 5 the right one.
                int index = Mathf.Abs(shootIndex) % barrels.Count;
                ShootStart(barrels[index].position, rotation, targetPosition, power, targetCell);
            }
        }

        /// <summary>
        /// Дула в порядке стрельбы: первым — стартовое (startFromLeft).
        /// </summary>
        private List<Transform> GetBarrels()
        {
            if (barrels == null) barrels = new List<Transform>(); else barrels.Clear();

            GameObject first = startFromLeft ? firePointLeft : firePointRight;
            GameObject second = startFromLeft ? firePointRight : firePointLeft;

            if (first != null) barrels.Add(first.transform);
            if (second != null) barrels.Add(second.transform);

            return barrels;
        }

        private GameObject FindChildByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // The result includes this object's own transform, and the first name match in
            // hierarchy order wins.
            Transform[] allTransforms = GetComponentsInChildren<Transform>(true);
            foreach (Transform t in allTransforms)
            {
                if (t.name == name)
                {
                    return t.gameObject;
                }
            }
            return null;
        }
    }
}
