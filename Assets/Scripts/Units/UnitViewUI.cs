using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Units
{
    /// <summary>
    /// Клиент: полоска здоровья и кольцо цвета владельца над юнитом.
    /// </summary>
    public class UnitViewUI : MonoBehaviour
    {
        public Image healthFill;                        // заливка полоски здоровья
        public Image ownerRing;                         // кольцо цвета владельца
        public Vector3 offset = new Vector3(0f, 14f, 0f); // высота над юнитом

        private UnitData unit;

        // следовать за юнитом и сразу показать его здоровье
        public void AttachTo(UnitData unit)
        {
            this.unit = unit;
            transform.position = unit.transform.position + offset;
            changeHealth(unit.maxHealth > 0f ? unit.getHealth() / unit.maxHealth : 0f);
        }

        private void LateUpdate()
        {
            if (unit != null)
                transform.position = unit.transform.position + offset;
        }

        public void changeHealth(float fraction01)
        {
            if (healthFill != null)
                healthFill.fillAmount = Mathf.Clamp01(fraction01);
        }

        public void setRingVisible(bool visible)
        {
            if (ownerRing != null)
                ownerRing.enabled = visible;
        }

        public void setOwnerColor(Color color)
        {
            if (ownerRing != null)
                ownerRing.color = color;
        }
    }
}
