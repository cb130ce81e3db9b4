/*
 * Reports whether the mouse is over UGUI graphics by raycasting at the mouse position through the
 * current EventSystem. It returns false when no EventSystem exists.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Assets.Scripts.UI
{
    public static class PointerOverUI
    {
        static PointerEventData pointerData;
        static EventSystem pointerDataOwner;

        // Reuses one pointer event per event system.
        public static bool OverUGUI()
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null)
                return false;

            // The event is rebuilt whenever EventSystem.current changes, because a
            // PointerEventData is created for one specific system.
            if (pointerData == null || pointerDataOwner != eventSystem)
            {
                pointerData = new PointerEventData(eventSystem);
                pointerDataOwner = eventSystem;
            }
            pointerData.position = Input.mousePosition;
            raycastResults.Clear();

            eventSystem.RaycastAll(pointerData, raycastResults);

            // Считаются только попадания в UGUI-графику (GraphicRaycaster).
            foreach (RaycastResult result in raycastResults)
            {
                if (result.module is UnityEngine.UI.GraphicRaycaster)
                    return true;
            }

            return false;
        }

        // GC-free: переиспользуем буфер вместо нового списка на каждый рейкаст.
        private static readonly List<RaycastResult> raycastResults = new List<RaycastResult>(8);
    }
}
