/*
 * Builds team-list rows the same way: InitPlayer clones the prefab under playersPanel, sets the
 * name through UIPlayerItem.Setup, activates the copy so an inactive prefab shows, and returns it.
 */
using Assets.Scripts.Units;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.UI
{
    public class UIPlayersTeamsListScript : MonoBehaviour
    {
        public Transform playersPanel;
        public GameObject playerItemPrefub;
        private void Awake()
        {

        }

        public GameObject InitPlayer(PlayerInfo playerInfo)
        {
            GameObject newPlayerItem = Instantiate(playerItemPrefub, playersPanel);
            UIPlayerItem playerItem = newPlayerItem.GetComponent<UIPlayerItem>();
            playerItem.Setup(playerInfo);
            newPlayerItem.SetActive(true);
            return newPlayerItem;
        }
    }
}
