using System;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.Units
{
    /// <summary>
    /// Пехотный отряд (SoldiersGroupMain): бойцы в слотах одной клетки.
    /// Может заходить в клетки InfantryOnly и в здания-гарнизоны.
    /// </summary>
    public class SoldierSquad : UnitContainer
    {
        // клетка, по которой сейчас стреляет отряд; (-1,-1) — цели нет
        public NetworkVariable<Vector2Int> combatTargetCoords = new NetworkVariable<Vector2Int>(new Vector2Int(-1, -1),
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        public Vector3 GetSlotPosition(int slot)
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        // позиция случайного живого бойца
        public Vector3 GetRandomAimPoint()
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        // убрать отряд с карты без взрыва, лога и засчитанного убийства
        public void RemoveFromMapSilently()
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        // здоровье отряда по оставшимся бойцам
        public void RefreshGroupHealth()
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }
    }
}
