using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Галочки опций сервера в меню разработчика. Коды — как в
    /// ServerGameManager.OptionsAnalyser.
    /// </summary>
    public class CheckBoxOptionsScript : MonoBehaviour
    {
        public bool withoutMoveLimit;   // 1
        public bool disableFogOfWar;    // 3
        public bool friendlyFire;       // 4
        public bool disableMoveTimer;   // 5

        public int[] GetSelectedOptionsIndexes()
        {
            List<int> options = new List<int>();
            if (withoutMoveLimit)
                options.Add(1);
            if (disableFogOfWar)
                options.Add(3);
            if (friendlyFire)
                options.Add(4);
            if (disableMoveTimer)
                options.Add(5);
            return options.ToArray();
        }
    }
}
