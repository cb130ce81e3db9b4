using System.Collections;
using Assets.Scripts.MatchRecord;
using Assets.Scripts.Units;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    // Зажигательный снаряд: поджигает клетку, куда упал
    public class ProjectileFire : Projectile
    {
        public HexCellRuntime targetCell;

        public GameObject fireEffect;             // пламя на клетке: NetworkObject + SomeNetworkObject
        public float fireDuration = 5f;           // сколько секунд горит клетка
        public float fireDamagePerSecond = 5f;    // урон юниту в горящей клетке

        protected override void OnLanded()
        {
            if (targetCell == null)
                return;
            MatchRecorder.RecordFire("fire", targetCell, playerOwner, fireDuration, fireDamagePerSecond);
            // снаряд сейчас исчезнет: пожаром занимается ServerGameManager
            ServerGameManager.Instance.StartCoroutine(Burn(targetCell, playerOwner, launchedUnit, fireEffect, fireDuration, fireDamagePerSecond));
        }

        private static IEnumerator Burn(HexCellRuntime cell, PlayerInfo owner, UnitData shooter, GameObject effectPrefab, float duration, float damagePerSecond)
        {
            SomeNetworkObject effect = null;
            if (effectPrefab != null)
            {
                effect = Instantiate(effectPrefab, cell.transform.position, Quaternion.identity).GetComponent<SomeNetworkObject>();
                effect.location = cell;
                effect.playerOwner = owner;
                effect.NetworkObject.Spawn();
                cell.AddEffect(effect);
            }

            for (float burned = 0f; burned < duration; burned += 1f)
            {
                yield return new WaitForSeconds(1f);
                UnitData unit = cell.unitData;
                if (unit == null || unit.isDead())
                    continue;
                if (owner != null && !ServerSettings.Instance.UnitsFriendlyFire.Value && unit.getPlayerTeam() == owner.TeamId)
                    continue;
                unit.ChangeHealth(-damagePerSecond, owner, false, "fire", shooter);
            }

            if (effect != null)
            {
                cell.RemoveEffect(effect);
                if (effect.IsSpawned)
                    effect.NetworkObject.Despawn();
            }
        }
    }
}
