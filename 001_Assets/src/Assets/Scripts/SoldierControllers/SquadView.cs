using System;
using UnityEngine;

namespace Assets.Scripts.SoldierControllers
{
    // Визуал пехотного отряда: модели бойцов по слотам
    public class SquadView : MonoBehaviour
    {
        // точка вылета пули бойца в слоте [slotIndex]
        public Vector3 GetMuzzlePosition(int slotIndex)
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }
    }
}
