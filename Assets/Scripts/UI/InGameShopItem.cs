/*
 * Labels a shop item on a Unity UI object. On Awake it caches the object's Button and writes
 * ItemName into the first TextMeshPro text found on the object or its children, or else into a
 * legacy UI Text.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

namespace Assets.Scripts.UI
{
    public class InGameShopItem : MonoBehaviour
    {
        public string ItemName;
        public int ScoreCost;

        private CommandItem myCommandItem;
        private Button myButton;

        public void Awake()
        {
            myButton = GetComponent<Button>();

            TextMeshProUGUI textMeshProUGUI = GetComponentInChildren<TextMeshProUGUI>();
            if (textMeshProUGUI != null)
            {
                textMeshProUGUI.text = ItemName;
            }
            else
            {
                var textComp = GetComponentInChildren<Text>();
                if (textComp != null)
                    textComp.text = ItemName;
            }
        }
    }
}
