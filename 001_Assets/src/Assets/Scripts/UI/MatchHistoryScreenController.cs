using System;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// История матчей игрока; выбранный матч открывается экраном статистики
    /// (MatchStatsScreenController).
    /// </summary>
    public class MatchHistoryScreenController
    {
        /// <summary>Игрок хочет обратно в главное меню.</summary>
        public event Action BackRequested;

        public void Initialize(VisualElement root) =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void Show() =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void Hide() =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");
    }
}
