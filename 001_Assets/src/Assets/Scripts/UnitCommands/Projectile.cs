using System;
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
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }
    }
}
