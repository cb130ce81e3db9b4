using System;
using Unity.Netcode;
using UnityEngine.Events;

namespace Assets.Scripts.Units
{
    /// <summary>
    /// Точка захвата: каждый ход приносит владельцу очки, если в её зоне нет врага.
    /// </summary>
    public class IsCapturable : UnitData
    {
        public int scoreAddToOwner = 10;

        // в зоне точки враг — очки за ход не начисляются
        public NetworkVariable<bool> ScoreBlocked = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // на клиентах: изменился ход захвата, владелец или ScoreBlocked
        public UnityEvent<IsCapturable> OnCaptureStatusChanged = new UnityEvent<IsCapturable>();

        public int GetScorePerTurn()
        {
            return scoreAddToOwner;
        }

        public bool IsScoreBlockedByEnemy()
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        public void PublishScoreBlockedLog()
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        // "" — точку сейчас никто не захватывает
        public string GetCaptureStatusText(int myTeamId)
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        public string GetPointDisplayName()
        {
            return DisplayName;
        }
    }
}
