using System;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Assets.Scripts.MapDefiners
{
    /// <summary>
    /// Размещение юнита/здания на карте.
    /// Объект уже физически лежит внутри клетки, указанной в <see cref="location"/>.
    /// </summary>
    public class UnitPlacement : MonoBehaviour
    {        
        public int unitID;
        [Header("Placement")]
        public HexCell location;

        // Продвинутая система контроля здоровья
        public enum HealthControlType
        {
            FullHealth,                         // 1. Стартуем со здоровьем полность. Чиним до полного при ремонте от источника
            Immortal,                           // 2. Бесмертие. не может ломаться и получать урон
            CustomFullAndCurrentHealthHP,       // 3. Вручную задаем здоровье юнита. CurrentHealthInHP <= MaxHealthInHP
            CustomCurrentHealthInHP,            // 4. Задаем номинально максимальное здоровье юнита. а текущее задаем в хп. CurrentHealthInHP <= MaxHealthInHP
            CustomCurrentHealthInPercent,       // 5. Задаем номинально максимальное здоровье юнита. а текущее задаем в процентах. CurrentHealthInPercent <= 1
        }

        /// <summary>
        /// Decides which of maxHealth and currentHealth apply; see the enum comments.
        /// </summary>
        public HealthControlType healthType;
        public int maxHealth;
        public int currentHealth;
        
        // Автоматический пересчет ячейки при каждом перемещении
        public Vector2Int locationCoords = new Vector2Int(-1, -1);

        [Tooltip("Дальность поиска вниз (Raycast) при привязке к клетке.")]
        public float snapRaycastDistance = 2000f;

        [Tooltip("Смещение старта луча вверх, чтобы гарантированно начать над террейном/клеткой.")]
        public float raycastStartHeight = 50f;

        public int playerID;
        
        /// <summary>
        /// Editor callback on load and on inspector edits. It keeps locationCoords in step with
        /// location; a null location leaves the coords as they were.
        /// </summary>
        private void OnValidate()
        {
            if (location != null) locationCoords = location.OffsetCoordinates;
        }

        /// <summary>
        /// Returns true and sets location and locationCoords only when a HexCell lies below;
        /// otherwise both are left unchanged. The ray starts at least 0.01 above the object, so a
        /// zero or negative raycastStartHeight still casts from above.
        /// </summary>
        public bool SnapToCellNow()
        {
            // Luch idyot vniz s samogo verha
            Vector3 rayOrigin = transform.position + Vector3.up * Mathf.Max(0.01f, raycastStartHeight);
            // ~0 tests every layer. Triggers are ignored, so trigger volumes can't pass for the
            // cell.
            RaycastHit[] hits = Physics.RaycastAll(new Ray(rayOrigin, Vector3.down), snapRaycastDistance, ~0, QueryTriggerInteraction.Ignore);

            if (hits == null || hits.Length == 0)
            {
                return false;
            }

            // Берем ближайшее попадание.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            
            // RaycastAll returns hits in no set order, hence the sort above. The first hit
            // belonging to a HexCell wins, so props lying over the cell are skipped.
            HexCell nearestCell = null;
            for (int i = 0; i < hits.Length; i++)
            {        
                // Дай клетку из обьекта или его родителя
                HexCell cell = hits[i].collider.GetComponent<HexCell>();
                if (cell == null) cell = hits[i].collider.GetComponentInParent<HexCell>();   // == у Unity видит и «ненастоящий» null
                if (cell != null)
                {
                    nearestCell = cell;
                    break;
                }
            }

            // Выходим
            if (nearestCell == null)
            {
                return false;
            }

            // Подсеч координат 
            location = nearestCell;
            locationCoords = nearestCell.OffsetCoordinates;

            return true;
        }
    }
}
