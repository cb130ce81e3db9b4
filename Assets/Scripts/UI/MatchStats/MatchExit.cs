using Assets.Scripts.NakamaDir;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.Scripts.UI.MatchStats
{
    /// <summary>
    /// Выход из матча: единая точка для кнопки "Выйти в меню" как в панели боя, так и на
    /// экране результата — останавливает сеть Netcode (иначе при возврате в лобби
    /// NetworkManager остался бы запущенным), выходит из лобби Nakama, сбрасывает игровое
    /// состояние и только потом грузит LobbyMenuScene.
    /// </summary>
    public static class MatchExit
    {
        const string LobbySceneName = "LobbyMenuScene";
        static bool leaving;

        /// <summary>Идентификатор последнего матча, статистику которого показывает
        /// экран результата.</summary>
        public static string LastMatchId { get; private set; } = "";

        public static void RememberMatch(string matchId)
        {
            // Blank ids are ignored, so an earlier remembered id survives a later empty one.
            if (!string.IsNullOrWhiteSpace(matchId)) LastMatchId = matchId;
        }

        /// <summary>Матч закончился обычным способом: сначала его полный состав, потом лобби.</summary>
        public static void ShowMatchStatsThenReturnToMenu()
        {
            // Falls back to the lobby id when no match was remembered, and to an empty string when
            // neither exists.
            string matchId = !string.IsNullOrEmpty(LastMatchId) ? LastMatchId
                           : ClientManager.Instance != null ? ClientManager.Instance.LobbyId : "";

            if (PlayerPanel.Instance != null)
            {
                PlayerPanel.Instance.HideGameResultPanel();
                PlayerPanel.Instance.SetLegacyCanvasVisible(false);
            }

            // If the stats screen fails to open, the menu is entered directly so the player is
            // never left on a finished match. On success, ReturnToMainMenu runs later as its close
            // callback.
            if (!MatchStatsScreenHost.Instance.Open(matchId, ReturnToMainMenu, LocalMatchStats.Current))
            {
                Debug.LogWarning("[MatchExit] Экран статистики не открылся — возвращаемся в меню без него.");
                ReturnToMainMenu();
            }
        }

        /// <summary>Главное меню из lobby-режима — матч шёл в лобби, туда и возвращаемся,
        /// повторно создавать/подключаться к лобби не нужно. Если матч шёл без лобби
        /// (запуск сцены напрямую из редактора), идти некуда — выходим из приложения.</summary>
        public static void ReturnToMainMenu()
        {
            // Blocks re-entry while this call runs; cleared at the end so a later exit still
            // works.
            if (leaving) return;
            leaving = true;

            bool nakamaAlive = MyNakamaManager.Instance != null && MyNakamaManager.Instance.Session != null;
            if (!nakamaAlive)
            {
                Debug.Log("[MatchExit] Матч шёл вне лобби Nakama — в главное меню идти некуда, выходим.");
                // Cleared before quitting because Application.Quit does nothing in the editor, and
                // the button must keep working there.
                leaving = false;
                QuitApplication();
                return;
            }

            Debug.Log("[MatchExit] Выход из матча в главное меню.");
            ClientManager.Instance?.BeginLeavingMatch();
            ShutdownNetwork();
            LeaveNakamaLobby();
            ResetMatchState();
            // The scene loads last, after the network, the lobby and the match state are torn
            // down.
            SceneManager.LoadScene(LobbySceneName, LoadSceneMode.Single);
            leaving = false;
        }

        public static void QuitApplication()
        {
            Application.Quit();
        }

        // Без явного Shutdown сетевая сессия NetworkManager пережила бы смену сцены.
        static void ShutdownNetwork()
        {
            try
            {
                // Shutdown runs only on a session that is actually listening.
                if (Unity.Netcode.NetworkManager.Singleton != null &&
                    Unity.Netcode.NetworkManager.Singleton.IsListening)
                    Unity.Netcode.NetworkManager.Singleton.Shutdown();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MatchExit] Shutdown сети: " + e.Message);
            }
        }

        // Уход из лобби и командного чата запускается без ожидания, сцена важнее их
        // завершения: даже при ошибке возвращаемся в меню.
        static void LeaveNakamaLobby()
        {
            var myNakama = MyNakamaManager.Instance;
            if (myNakama == null || myNakama.Session == null) return;

            try
            {
                if (myNakama.Chat != null) myNakama.Chat.LeaveTeamRoomAsync();
                myNakama.LeaveLobbyAsync();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MatchExit] Выход из лобби Nakama: " + e.Message);
            }
        }

        // Состояние клиента и выведенные из строя юниты переживают смену сцены — без явного
        // сброса состояние этого матча перешло бы в следующий.
        static void ResetMatchState()
        {
            ClientManager.Instance?.ResetForNextMatch();
            ClientStageManager.ResetForNextMatch();
            ClientSquadSelection.Clear();
            Assets.Scripts.Units.UnitData.ClearAllDeactivated();
        }
    }
}
