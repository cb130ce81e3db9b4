using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.Units
{
    /// <summary>
    /// Юнит, в котором есть бойцы: здание-гарнизон или пехотный отряд.
    /// Список бойцов ведёт сервер; клиентам уходит только их число.
    /// </summary>
    public abstract class UnitContainer : UnitData
    {
        // id типов юнитов, которые могут войти в контейнер
        public List<int> canContainUnitTypes = new List<int>();

        [Tooltip("Сколько бойцов вмещает контейнер")]
        public int maxSoldiers = 6;

        public List<SoldierState> soldiers = new List<SoldierState>();

        // число бойцов для клиентов (планирование команд: LeaveContainer, GroupAttackFromBuilding)
        public NetworkVariable<int> soldiersCount = new NetworkVariable<int>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // на сервере: состав бойцов изменился
        public event Action OnSoldiersChanged;

        public override void OnNetworkSpawn()
        {
            if (IsServer)
                soldiersCount.Value = soldiers.Count;
            base.OnNetworkSpawn();
        }

        public int GetSoldierCount()
        {
            return IsServer || !IsSpawned ? soldiers.Count : soldiersCount.Value;
        }

        /// <summary>
        /// Принять юнит в контейнер. По умолчанию контейнер никого не принимает.
        /// </summary>
        public virtual bool AcceptUnitInContainer(UnitData unitToCheck)
        {
            return false;
        }

        /// <summary>
        /// Переводит бойцов (с их опытом) в [target], пока там есть место.
        /// Возвращает число переведённых бойцов.
        /// </summary>
        public int TransferSoldiersTo(UnitContainer target)
        {
            if (target == null || target == this)
                return 0;

            int moved = 0;
            while (soldiers.Count > 0 && target.soldiers.Count < target.maxSoldiers)
            {
                SoldierState soldier = soldiers[0];
                soldiers.RemoveAt(0);
                soldier.slotIndex = target.GetFreeSlotIndex();
                target.soldiers.Add(soldier);
                moved++;
            }

            if (moved > 0)
            {
                SoldiersChanged();
                target.SoldiersChanged();
            }
            return moved;
        }

        // сервер: после каждой перемены в soldiers
        protected void SoldiersChanged()
        {
            if (IsServer && IsSpawned)
                soldiersCount.Value = soldiers.Count;
            OnSoldiersChanged?.Invoke();
        }

        // первый незанятый слот
        private int GetFreeSlotIndex()
        {
            int slot = 0;
            while (soldiers.Exists(s => s.slotIndex == slot))
                slot++;
            return slot;
        }
    }
}
