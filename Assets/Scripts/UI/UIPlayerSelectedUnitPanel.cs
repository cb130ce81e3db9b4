/*
 * Shows one player's name and the icons of the units they picked: Awake finds the "Panel" child as
 * the icon container and the first TMP_Text below this object as the name label, and
 * AddSelectedUnit adds one prefab copy per known unit id.
 */
using Assets.Scripts.Units;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.UI
{
    public class UIPlayerSelectedUnitPanel : MonoBehaviour
    {
        public PlayerInfo playerInfo;
        public Transform playerPanel;
        public GameObject unitItemPrefab;

        public TMP_Text txtPlayerName;

        public void Awake()
        {
            playerPanel = transform.Find("Panel");
            txtPlayerName = GetComponentInChildren<TMP_Text>();
        }
        public void Start()
        {

        }
        public void Setup(PlayerInfo playerInfo)
        {
            // Appends to whatever text the prefab label already holds rather than replacing it.
            if (txtPlayerName != null)
                txtPlayerName.text += playerInfo.Name;



        }

        public void AddSelectedUnit(int unitID)
        {

            UnitData unit = UnitManager.Instance.GetUnitByID(unitID);
            // An id that UnitManager does not know adds nothing.
            if (unit != null)
            {
                GameObject unitItem = Instantiate(unitItemPrefab, playerPanel);
                Image unitIcon = unitItem.GetComponentInChildren<Image>();
                if (unitIcon != null)
                {
                    unitIcon.sprite = unit.icon1;
                }
            }
        }


    }
}
