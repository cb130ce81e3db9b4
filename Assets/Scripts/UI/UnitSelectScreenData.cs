/*
 * Plain data passed to the unit-select screen. SquadPickItem describes one pickable unit,
 * UnitSelectPlayerView holds one player's entry and picks, and UnitSelectState holds the pool, the
 * players and the rules for the round. FindMe links them by returning this player's entry.
 */
using System.Collections.Generic;
namespace Assets.Scripts.UI
{
    public class SquadPickItem
    {
        public int UnitType;
        /// <summary>
        /// When empty, CountInSquad treats the item as one of its UnitType rather than as a
        /// specific unit.
        /// </summary>
        public string GlobalUnitId = "";
        public int Stars;
        public bool Unique;
        public string TypeLabel = "";
        public string Name = "";
        public string Summary = "";
        public int Durability = -1;
        public int MaxDurability = -1;
        public bool Available = true;
        public string UnavailableReason = "";
    }

    public class UnitSelectPlayerView
    {
        public string PlayerId = "";
        public string Name = "";
        public string Color = "";
        public string Side = "";
        public bool IsMe;
        public bool IsAi;
        public bool Ready;
        public List<SquadPickItem> Units = new List<SquadPickItem>();
    }

    public class UnitSelectState
    {
        public string Title = "";
        public string MyPlayerId = "";
        /// <summary>
        /// Zero or below means the controller applies no squad cap and never enables confirm.
        /// </summary>
        public int UnitsPerPlayer;
        public bool PicksAreFinal;
        /// <summary>
        /// Unix seconds. Zero or below hides the countdown.
        /// </summary>
        public long DeadlineUnix;
        public bool ShowLeaveButton = true;
        public bool ShowConfirmButton = true;
        public List<SquadPickItem> Pool = new List<SquadPickItem>();
        public List<UnitSelectPlayerView> Players = new List<UnitSelectPlayerView>();
        public string Notice = "";
        /// <summary>
        /// Returns the first player whose PlayerId equals MyPlayerId, or null when none does.
        /// </summary>
        public UnitSelectPlayerView FindMe()
        {
            foreach (UnitSelectPlayerView player in Players)
            {
                if (player.PlayerId == MyPlayerId)
                {
                    return player;
                }
            }

            return null;
        }
    }
}
