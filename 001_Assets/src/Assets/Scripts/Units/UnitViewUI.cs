using System;
using UnityEngine;

namespace Assets.Scripts.Units
{
    /// <summary>
    /// Клиент: полоска здоровья и кольцо цвета владельца над юнитом.
    /// </summary>
    public class UnitViewUI : MonoBehaviour
    {
        // следовать за юнитом и сразу показать его здоровье
        public void AttachTo(UnitData unit)
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        public void changeHealth(float fraction01)
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        public void setRingVisible(bool visible)
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        public void setOwnerColor(Color color)
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }
    }
}
