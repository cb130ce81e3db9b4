// Stand-in for uGUI (UnityEngine.UI), TextMeshPro (TMPro) and the EventSystem: components that hold their
// text, values and click listeners; the player's console reads and clicks them.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Image image => GetComponent<Image>();
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // What a click on the screen does: the listeners run when the button can be pressed.
        public void Press()
        {
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable
    {
        public bool isOn { get; set; }
    }

    public class GraphicRaycaster : BaseRaycaster { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public int value { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseRaycaster : UIBehaviour { }

    public class BaseInputModule : UIBehaviour { }

    public class StandaloneInputModule : BaseInputModule { }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    // The screen's uGUI hit test: the player marks the screen area that a shown canvas covers.
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current => FindAnyObjectByType<EventSystem>();

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            foreach (UI.GraphicRaycaster raycaster in FindObjectsByType<UI.GraphicRaycaster>(FindObjectsSortMode.InstanceID))
            {
                if (!raycaster.isActiveAndEnabled) continue;
                foreach (UI.Graphic g in raycaster.GetComponentsInChildren<UI.Graphic>())
                    if (g.isActiveAndEnabled && g.GetComponent<ScreenArea>() is ScreenArea area && area.rect.Contains(eventData.position))
                        raycastResults.Add(new RaycastResult { gameObject = g.gameObject, module = raycaster });
            }
        }
    }

    // The area of the screen that a uGUI element covers (RectTransform's layout, which is not computed here).
    public class ScreenArea : MonoBehaviour
    {
        public Rect rect;
    }
}
