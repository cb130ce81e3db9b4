using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.UI
{
    /// <summary>
    /// Галочки опций сервера в меню разработчика. Коды — как в
    /// ServerGameManager.OptionsAnalyser (1 без лимита хода, 3 без тумана войны,
    /// 4 огонь по своим, 5 без таймера хода).
    /// </summary>
    public class CheckBoxOptionsScript : MonoBehaviour
    {
        [Serializable]
        public class OptionCheckBox
        {
            public int optionId;
            public Toggle toggle;
        }

        public List<OptionCheckBox> options = new List<OptionCheckBox>();

        /// <summary>
        /// Returns the optionId of every ticked toggle, in list order. Entries with no toggle
        /// assigned are skipped, and a repeated id is returned once per ticked entry.
        /// </summary>
        public int[] GetSelectedOptionsIndexes()
        {
            List<int> selected = new List<int>();
            foreach (OptionCheckBox option in options)
            {
                if (option.toggle != null && option.toggle.isOn)
                    selected.Add(option.optionId);
            }
            return selected.ToArray();
        }
    }
}
