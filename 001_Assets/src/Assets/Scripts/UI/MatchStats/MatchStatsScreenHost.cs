using System;
using Assets.Scripts.NakamaDir;
using UnityEngine;

namespace Assets.Scripts.UI.MatchStats
{
    /// <summary>
    /// Держит экран статистики матча (Resources "UI/MatchStats") на своём UIDocument,
    /// переживая смену сцен. Пара к UnitSelectScreenHost.
    /// </summary>
    public class MatchStatsScreenHost : MonoBehaviour
    {
        private static MatchStatsScreenHost instance;

        /// <summary>Никогда не null: при первом обращении создаётся сам.</summary>
        public static MatchStatsScreenHost Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject hostObject = new GameObject("[MatchStatsScreen]");
                    DontDestroyOnLoad(hostObject);
                    instance = hostObject.AddComponent<MatchStatsScreenHost>();
                }
                return instance;
            }
        }

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        /// <summary>false — нет ресурсов экрана.</summary>
        public bool Open(string matchId, Action onClosed, MatchStatsResponse snapshot) =>
            throw new NotImplementedException("Match end: win, draw, surrender, abandon, the result and the match stats screen");
    }
}
