using Assets.Scripts.Units;
using UnityEngine;

namespace Assets.Scripts.SoldierControllers
{
    // Визуал пехотного отряда: модели бойцов по слотам
    public class SquadView : MonoBehaviour
    {
        [Tooltip("Высота ствола бойца над землёй")]
        public float muzzleHeight = 8f;

        private SoldierSquad squad;

        // точка вылета пули бойца в слоте [slotIndex]
        public Vector3 GetMuzzlePosition(int slotIndex)
        {
            // The SoldierSquad is looked up on first use and then cached.
            if (squad == null)
                squad = GetComponent<SoldierSquad>();
            // Without a SoldierSquad the object's own position stands in for the slot. A slot at y
            // 0 gives a muzzle at y 8 with the default height.
            Vector3 slot = squad != null ? squad.GetSlotPosition(slotIndex) : transform.position;
            return slot + Vector3.up * muzzleHeight;
        }
    }
}
