/*
 * Lobby row for one player with name, team and color dropdowns; Setup(ulong) records clientId and
 * appends it to the label, while Setup(PlayerInfo) replaces the label with the player's name and
 * leaves clientId as it was.
 */
using TMPro;
using UnityEngine;

namespace Assets.Scripts.UI
{
    public class UIPlayerItem: MonoBehaviour
    {
        public TMP_Text txtPlayerName;

        public TMP_Dropdown teamSelector;
        public TMP_Dropdown colorMapSelector;
        public ulong clientId;

        public void Setup(ulong clientID)
        {
            this.clientId = clientID;

            if (txtPlayerName != null)
                txtPlayerName.text += clientID;
        }

        public void Setup(PlayerInfo playerInfo) 
        {

            if (txtPlayerName != null)
                txtPlayerName.text = playerInfo.Name.ToString();
        }


    }
}
