using Assets.Scripts.MatchRecord;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.Units
{
    /// <summary>
    /// Пехотный отряд (SoldiersGroupMain): бойцы в слотах одной клетки.
    /// Может заходить в клетки InfantryOnly и в здания-гарнизоны.
    /// Здоровье отряда — общий запас бойцов: при уроне гибнут бойцы последних слотов.
    /// </summary>
    public class SoldierSquad : UnitContainer
    {
        // клетка, по которой сейчас стреляет отряд; (-1,-1) — цели нет
        public NetworkVariable<Vector2Int> combatTargetCoords = new NetworkVariable<Vector2Int>(new Vector2Int(-1, -1),
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        [Tooltip("Радиус круга, по которому стоят бойцы в клетке")]
        public float slotRadius = 3f;

        // "emptyConfiguration": отряд создаётся без бойцов (высадка из здания)
        public override void ApplySelectedUnitInfoParams(SelectedUnitInfo sui)
        {
            base.ApplySelectedUnitInfoParams(sui);
            if (sui.configurationOptions.Contains("emptyConfiguration"))
                soldiers.Clear();
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (IsServer)
            {
                OnSoldiersChanged -= RefreshGroupHealth;
                OnSoldiersChanged += RefreshGroupHealth;
                if (soldiers.Count > 0)
                    RefreshGroupHealth();
            }
        }

        public Vector3 GetSlotPosition(int slot)
        {
            float angle = 360f * slot / Mathf.Max(1, maxSoldiers);
            return transform.position + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * slotRadius;
        }

        // позиция случайного живого бойца
        public Vector3 GetRandomAimPoint()
        {
            if (soldiers.Count == 0)
                return transform.position;
            return GetSlotPosition(soldiers[Random.Range(0, soldiers.Count)].slotIndex);
        }

        public override void ChangeHealth(float deltaHealthPoints, PlayerInfo causerPlayerInfo = null, bool groupModify = false, string source = null, UnitData causerUnit = null)
        {
            base.ChangeHealth(deltaHealthPoints, causerPlayerInfo, groupModify, source, causerUnit);
            if (IsServer && IsSpawned && deltaHealthPoints != 0f)
                SpreadHealthOverSoldiers();
        }

        // сервер: здоровье отряда делится по бойцам; кому не хватило — гибнут (с последних слотов)
        private void SpreadHealthOverSoldiers()
        {
            float perSoldier = maxHealth / Mathf.Max(1, maxSoldiers);
            int alive = Mathf.CeilToInt(CurrentHealth.Value / perSoldier - 0.001f);
            bool changed = false;
            while (soldiers.Count > Mathf.Max(0, alive))
            {
                SoldierState killed = soldiers[soldiers.Count - 1];
                soldiers.RemoveAt(soldiers.Count - 1);
                MatchRecorder.RecordSoldierKilled(this, killed);
                changed = true;
            }

            float left = CurrentHealth.Value;
            foreach (SoldierState soldier in soldiers)
            {
                soldier.health = Mathf.Min(perSoldier, left);
                left -= soldier.health;
            }
            if (changed)
                SoldiersChanged();
        }

        // убрать отряд с карты без взрыва, лога и засчитанного убийства
        public void RemoveFromMapSilently()
        {
            if (!IsServer)
                return;

            _collapseStarted = true;
            ForceStopAllTasks();
            if (location != null && location.unitData == this)
                location.unitData = null;
            ServerGameManager.Instance.AllUnitsInGame?.Remove(this);

            NetworkManager.NetworkTickSystem.Tick -= OnNetworkTick;
            NetworkObject.CheckObjectVisibility -= CheckVisibility;
            RemoveFromVisibilityCells(new List<HexCellRuntime>(visibleCells));
            visibleCells.Clear();

            if (NetworkObject.IsSpawned)
                NetworkObject.Despawn();
        }

        // здоровье отряда по оставшимся бойцам
        public void RefreshGroupHealth()
        {
            if (!IsServer)
                return;
            float health = 0f;
            foreach (SoldierState soldier in soldiers)
                health += soldier.health;
            CurrentHealth.Value = Mathf.Min(health, maxHealth);
        }
    }
}
