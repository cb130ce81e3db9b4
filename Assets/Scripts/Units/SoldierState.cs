using System;

namespace Assets.Scripts.Units
{
    // Один боец в контейнере: его слот, здоровье и опыт
    [Serializable]
    public class SoldierState
    {
        public int slotIndex;
        public float health;
        public float experience;
    }
}
