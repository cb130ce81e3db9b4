using System;
using UnityEngine.UIElements;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Экран загрузки поверх меню: от старта лобби до появления поля боя.
    /// ShowError добавляет кнопку «Назад» (BackRequested).
    /// </summary>
    public class MatchLoadingOverlay
    {
        public event Action BackRequested;

        public void Initialize(VisualElement root) =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void Show(string msg) =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void ShowError(string msg) =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");

        public void Hide() =>
            throw new NotImplementedException("Rooms, lobby, squad pick, chat and match history work against the backend stand-in");
    }
}
