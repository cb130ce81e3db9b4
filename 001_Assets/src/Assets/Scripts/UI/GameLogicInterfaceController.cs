using System;
using Assets.Scripts.UnitCommands;
using UnityEngine;

namespace Assets.Scripts.UI
{
    // Ввод игрока в бою: выбор клетки и юнита, выбор команды, цели, план хода.
    public class GameLogicInterfaceController : MonoBehaviour
    {
        private const string BattleScreen = "Battle screen and turn planning: UIScene, the game's input, the panels and the camera";

        public static GameLogicInterfaceController Instance { get; private set; }

        public event Action<HexCellRuntime> OnCellSelected;
        public HexCellRuntime selectedCell;

        private void Awake()
        {
            Instance = this;
        }

        public void SelectCell(HexCellRuntime cell) => throw new NotImplementedException(BattleScreen);

        public void commandChoise(UnitCommand command) => throw new NotImplementedException(BattleScreen);

        public void ResetCurrentCommand() => throw new NotImplementedException(BattleScreen);

        public void RemoveHighlighHelper() => throw new NotImplementedException(BattleScreen);
    }
}
