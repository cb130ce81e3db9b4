using System.Collections;
using Assets.Scripts.Units;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Снаряд (сервер): летит к targetPosition прямо или по дуге высотой apexHeight;
    /// при damageByPhysics наносит урон тому, в кого попал.
    /// </summary>
    public class Projectile : NetworkBehaviour
    {
        public enum ShootType
        {
            Direct,
            Ballistic
        }

        public UnitData launchedUnit;
        public Vector3 targetPosition;
        public ShootType shotType;
        public float speed;
        public float attackPower;
        public bool groupModify;
        public PlayerInfo playerOwner; // владелец — для защиты от дружественного огня
        public bool damageByPhysics = true;
        public float apexHeight;

        public override void OnNetworkSpawn()
        {
            if (IsServer)
                StartCoroutine(Fly());
        }

        private IEnumerator Fly()
        {
            Vector3 start = transform.position;
            Vector3 flat = targetPosition - start;
            flat.y = 0f;
            float length = shotType == ShootType.Ballistic ? flat.magnitude : Vector3.Distance(start, targetPosition);
            float duration = length / Mathf.Max(speed, 0.01f);
            float elapsed = 0f;
            Vector3 previous = start;
            bool hit = false;

            while (elapsed < duration && !hit)
            {
                yield return null;
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                Vector3 position = Vector3.Lerp(start, targetPosition, t);
                if (shotType == ShootType.Ballistic)
                    position.y += 4f * apexHeight * t * (1f - t);   // дуга: вершина apexHeight на середине пути
                transform.position = position;
                if (damageByPhysics)
                    hit = HitOnTheWay(previous, position);
                previous = position;
            }

            OnLanded();
            if (NetworkObject.IsSpawned)
                NetworkObject.Despawn();
        }

        // первый юнит на отрезке пути получает урон; свой юнит и своя команда (без friendly fire) пропускаются
        private bool HitOnTheWay(Vector3 from, Vector3 to)
        {
            Vector3 direction = to - from;
            float distance = direction.magnitude;
            if (distance <= 0f)
                return false;

            RaycastHit[] hits = Physics.RaycastAll(from, direction / distance, distance);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hitInfo in hits)
            {
                UnitData unit = hitInfo.collider.GetComponentInParent<UnitData>();
                if (unit == null || unit == launchedUnit || unit.isDead())
                    continue;
                if (playerOwner != null && !ServerSettings.Instance.UnitsFriendlyFire.Value
                    && unit.getPlayerTeam() == playerOwner.TeamId)
                    continue;
                unit.ChangeHealth(-attackPower, playerOwner, groupModify, "projectile", launchedUnit);
                return true;
            }
            return false;
        }

        // снаряд долетел (или попал)
        protected virtual void OnLanded()
        {
        }
    }
}
