/*
 * Holds the match options as a single networked object that survives scene loads, plus a plain
 * record describing one chosen unit. The option fields are NetworkVariables with preset defaults.
 * The stage manager reads LocalMode, maxPlayers, mapUrl and mapId from here to decide when a stage
 * is finished and which map to load. SelectedUnitInfo carries a unit's type id, grid cell,
 * identifiers, offset inside the cell and option strings.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts
{
    public class ServerSettings : NetworkBehaviour
    {
        public static ServerSettings Instance { get; private set; }
        public bool LocalMode = false;
        public bool alreadySet = false;
        public bool optionsLocked = false;
        /// <summary>
        /// The first instance wins. A later duplicate destroys its whole GameObject and returns
        /// before touching Instance, so Instance keeps pointing at the survivor.
        /// </summary>
        private void Awake()
        {
            // If an instance already exists, destroy this one
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // Instance setup
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        public string mapUrl = "https://maps.example/HexaMaps";
        public string mapBuildTarget = "StandaloneWindows64";
        /// <summary>
        /// The stage manager needs this many players who are Done or disconnected before it
        /// advances a stage. With the default of 2, a one-player match never advances unless
        /// LocalMode is on.
        /// </summary>
        public NetworkVariable<int> maxPlayers = new NetworkVariable<int>(2);
        public NetworkVariable<int> teamsCounts = new NetworkVariable<int>(2);
        public NetworkVariable<FixedString128Bytes> mapName = new NetworkVariable<FixedString128Bytes>("");
        public NetworkVariable<FixedString128Bytes> mapId = new NetworkVariable<FixedString128Bytes>("");

        public NetworkVariable<int> maxUnitsPerPlayer = new NetworkVariable<int>(8);
        public NetworkVariable<bool> lobbyUnitSelection = new NetworkVariable<bool>(false); // если выбор юнитов в лобби или после начала партии
        public NetworkVariable<bool> UnitsFriendlyFire = new NetworkVariable<bool>(false);

        // usefull game options
        public NetworkVariable<bool> FogOfWar = new NetworkVariable<bool>(true);
        public NetworkVariable<int> maxCostPerMove  = new NetworkVariable<int>(70);

        //time for move
        public NetworkVariable<bool> timerMoveEnable = new NetworkVariable<bool>(true);
        public NetworkVariable<int> timeForMove = new NetworkVariable<int>(90);
        public NetworkVariable<int> scoreWinCondition = new NetworkVariable<int>(100);
        public NetworkVariable<bool> withoutMoveLimit = new NetworkVariable<bool>(false);

        public NetworkVariable<float> baseTurnDuration = new NetworkVariable<float>(15f);
    }

    public class SelectedUnitInfo
    {
        public int unitTypeId;
        public Vector2Int location;
        public string globalUnitId;
        public string callSign;
        /// <summary>
        /// The offset starts at zero and the option list starts empty, so a new instance can be
        /// filled without null checks.
        /// </summary>
        public Vector3 shiftInCell = Vector3.zero;
        public List<string> configurationOptions = new List<string>();
    }
}
