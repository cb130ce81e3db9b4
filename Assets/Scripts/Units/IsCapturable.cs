using System.Collections.Generic;
using Assets.Scripts.GameLog;
using Assets.Scripts.MatchRecord;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace Assets.Scripts.Units
{
    /// <summary>
    /// Точка захвата: каждый ход приносит владельцу очки, если в её зоне нет врага.
    /// Захват — в конце хода: если в зоне стоят юниты одной чужой команды и больше ничьих,
    /// через turnsToCapture ходов подряд точка переходит к ней. Любая другая команда в зоне
    /// (в том числе владелец) срывает захват.
    /// </summary>
    public class IsCapturable : UnitData
    {
        public int scoreAddToOwner = 10;

        [Tooltip("Радиус зоны точки в клетках")]
        public int captureRadius = 1;

        [Tooltip("Сколько ходов подряд команда должна держать зону, чтобы захватить точку")]
        public int turnsToCapture = 2;

        // в зоне точки враг — очки за ход не начисляются
        public NetworkVariable<bool> ScoreBlocked = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // команда, которая сейчас захватывает точку (0 — никто), и сколько ходов она уже держит зону
        public NetworkVariable<int> CapturingTeam = new NetworkVariable<int>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public NetworkVariable<int> CaptureProgress = new NetworkVariable<int>(0,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // на клиентах: изменился ход захвата, владелец или ScoreBlocked
        public UnityEvent<IsCapturable> OnCaptureStatusChanged = new UnityEvent<IsCapturable>();

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (IsServer)
                ServerGameManager.Instance.OnTurnEnd.AddListener(UpdateCapture);
            if (IsClient)
            {
                CapturingTeam.OnValueChanged += OnCaptureValueChanged;
                CaptureProgress.OnValueChanged += OnCaptureValueChanged;
                ScoreBlocked.OnValueChanged += OnScoreBlockedChanged;
                playerInfo.OnValueChanged += OnOwnerChanged;
            }
        }

        public override void OnNetworkDespawn()
        {
            if (IsServer && ServerGameManager.Instance != null)
                ServerGameManager.Instance.OnTurnEnd.RemoveListener(UpdateCapture);
            if (IsClient)
            {
                CapturingTeam.OnValueChanged -= OnCaptureValueChanged;
                CaptureProgress.OnValueChanged -= OnCaptureValueChanged;
                ScoreBlocked.OnValueChanged -= OnScoreBlockedChanged;
                playerInfo.OnValueChanged -= OnOwnerChanged;
            }
            base.OnNetworkDespawn();
        }

        private void OnCaptureValueChanged(int oldValue, int newValue) => OnCaptureStatusChanged.Invoke(this);
        private void OnScoreBlockedChanged(bool oldValue, bool newValue) => OnCaptureStatusChanged.Invoke(this);
        private void OnOwnerChanged(PlayerInfo oldOwner, PlayerInfo newOwner) => OnCaptureStatusChanged.Invoke(this);

        // точка — объект карты: её видят все игроки матча
        public override bool CheckVisibility(ulong clientId)
        {
            return IsSpawned && ServerGameManager.Instance.getPlayerInfoByClientID(clientId) != null;
        }

        public int GetScorePerTurn()
        {
            return scoreAddToOwner;
        }

        // сервер: в зоне стоит юнит соперника владельца; результат уходит клиентам в ScoreBlocked
        public bool IsScoreBlockedByEnemy()
        {
            bool blocked = FindEnemyOfOwnerInZone() != null;
            if (IsServer)
                ScoreBlocked.Value = blocked;
            return blocked;
        }

        public void PublishScoreBlockedLog()
        {
            UnitData blocker = FindEnemyOfOwnerInZone();
            Publish(GameLogger.EventTypes.ControlPointScoreBlocked,
                blocker != null ? blocker.getPlayerInfo() : null, getPlayerInfo(), scoreAddToOwner);
        }

        // "" — точку сейчас никто не захватывает
        public string GetCaptureStatusText(int myTeamId)
        {
            if (CapturingTeam.Value == 0)
                return "";
            string progress = CaptureProgress.Value + "/" + turnsToCapture;
            if (CapturingTeam.Value == myTeamId)
                return "Capturing: " + progress;
            if (myTeamId > 0 && getPlayerTeam() == myTeamId)
                return "Enemy capturing: " + progress;
            return "Team " + CapturingTeam.Value + " capturing: " + progress;
        }

        public string GetPointDisplayName()
        {
            return DisplayName;
        }

        // сервер, конец хода (после начисления очков): ход захвата
        private void UpdateCapture()
        {
            if (!IsSpawned || location == null)
                return;

            int owner = getPlayerTeam();
            UnitData contender = null;
            UnitData blocker = null;
            foreach (UnitData unit in UnitsInZone())
            {
                int unitTeam = unit.getPlayerTeam();
                if (unitTeam == owner)
                    blocker = unit;
                else if (contender == null)
                    contender = unit;
                else if (contender.getPlayerTeam() != unitTeam)
                    blocker = unit;
            }

            if (contender == null || blocker != null)
            {
                // захватывать некому или захват сорван другой командой
                if (CapturingTeam.Value != 0 && blocker != null)
                    Publish(GameLogger.EventTypes.ControlPointCaptureBlocked,
                        TeamPlayer(CapturingTeam.Value, contender), blocker.getPlayerInfo(), CaptureProgress.Value);
                CapturingTeam.Value = 0;
                CaptureProgress.Value = 0;
                IsScoreBlockedByEnemy();
                return;
            }

            int team = contender.getPlayerTeam();
            if (CapturingTeam.Value != team)
            {
                CapturingTeam.Value = team;
                CaptureProgress.Value = 0;
                Publish(GameLogger.EventTypes.ControlPointCaptureStarted, contender.getPlayerInfo(), getPlayerInfo(), 0);
            }
            CaptureProgress.Value++;

            if (CaptureProgress.Value >= turnsToCapture)
            {
                PlayerInfo previousOwner = getPlayerInfo();
                setPlayerInfo(contender.getPlayerInfo());
                CapturingTeam.Value = 0;
                CaptureProgress.Value = 0;
                Debug.Log($"[IsCapturable] {unitName} {location.OffsetCoordinates}: захвачена командой {team}");
                Publish(GameLogger.EventTypes.ControlPointCaptured, contender.getPlayerInfo(), previousOwner, scoreAddToOwner);
            }
            IsScoreBlockedByEnemy();
        }

        // живые юниты команд (не здания и не точки) в зоне точки
        private List<UnitData> UnitsInZone()
        {
            List<UnitData> units = new List<UnitData>();
            foreach (HexCellRuntime cell in GameMapController.GetCellsInCubeRange(location, captureRadius))
            {
                UnitData unit = cell.unitData;
                if (unit == null || unit == this || unit.isDead() || unit.isBuilding || unit is IsCapturable)
                    continue;
                if (unit.getPlayerTeam() > 0)
                    units.Add(unit);
            }
            return units;
        }

        private UnitData FindEnemyOfOwnerInZone()
        {
            int owner = getPlayerTeam();
            if (owner <= 0 || location == null)
                return null;
            foreach (UnitData unit in UnitsInZone())
                if (unit.getPlayerTeam() != owner)
                    return unit;
            return null;
        }

        // игрок команды: юнит-претендент, иначе любой игрок этой команды
        private static PlayerInfo TeamPlayer(int teamId, UnitData unitOfTeam)
        {
            if (unitOfTeam != null && unitOfTeam.getPlayerTeam() == teamId)
                return unitOfTeam.getPlayerInfo();
            foreach (PlayerInfo player in ServerGameManager.Instance.playersList.Values)
                if (player.TeamId == teamId)
                    return player;
            return new PlayerInfo { TeamId = teamId };
        }

        private void Publish(string eventType, PlayerInfo actor, PlayerInfo target, int amount)
        {
            MatchRecorder.RecordEvent(eventType, new Dictionary<string, object>
            {
                { "unit", MatchSnapshot.UnitRef(this) },
                { "actor_team", actor != null ? actor.TeamId : -1 },
                { "target_team", target != null ? target.TeamId : -1 },
                { "amount", amount }
            });
            if (ClientManager.Instance == null)
                return;
            GameLogger.GameLogEventDto dto = GameLogger.Create(eventType, string.Empty);
            dto.actorTeamId = actor != null ? actor.TeamId : -1;
            dto.actorPlayerGlobalId = actor?.PlayerGlobalId ?? string.Empty;
            dto.actorPlayerName = actor?.Name ?? string.Empty;
            dto.targetTeamId = target != null ? target.TeamId : -1;
            dto.targetPlayerId = target?.PlayerGlobalId ?? string.Empty;
            dto.targetPlayerName = target?.Name ?? string.Empty;
            dto.unitName = unitName ?? string.Empty;
            dto.unitNetworkId = IsSpawned ? NetworkObjectId : 0UL;
            dto.pointName = GetPointDisplayName() ?? string.Empty;
            dto.cell = location != null ? location.OffsetCoordinates : new Vector2Int(-1, -1);
            dto.amount = amount;
            ClientManager.Instance.PublishGameLogEvent(dto);
        }
    }
}
