/*
 * Creates one player panel per call: InitPlayer clones the prefab under playersPanel, fills it
 * through UIPlayerSelectedUnitPanel.Setup, activates the copy so an inactive prefab becomes
 * visible, and returns it for the caller to track.
 */
using Assets.Scripts.Units;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.UI
{
    public class UIPlayersListScript : MonoBehaviour
    {
        public Transform playersPanel;
        public GameObject playerWindowPrefub;
        private void Awake()
        {

        }

        public GameObject InitPlayer(PlayerInfo playerInfo)
        {
            GameObject newPlayerItem = Instantiate(playerWindowPrefub, playersPanel);
            UIPlayerSelectedUnitPanel playerItem = newPlayerItem.GetComponent<UIPlayerSelectedUnitPanel>();
            playerItem.Setup(playerInfo);
            newPlayerItem.SetActive(true);
            return newPlayerItem;
        }
    }
}
