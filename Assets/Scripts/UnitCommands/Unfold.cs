/*
 * Команда разворачивания/свёртывания без зависимости от способа трансформации.
 */
using Assets.Scripts.Units;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Toggles a unit between folded and unfolded, plays the matching UnfoldUnit action, and on the
    /// server switches which commands on the object may execute in each state.
    /// </summary>
    class Unfold : UnitCommand
    {
        public List<UnitCommand> unfoldActiveCommands = new List<UnitCommand>();
        public List<UnitCommand> foldActiveCommands = new List<UnitCommand>();

        /// <summary>
        /// Only the server writes this value; clients learn about a toggle through the change
        /// callback.
        /// </summary>
        public NetworkVariable<bool> IsUnfold = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public Move moveCommand;
        public UnfoldUnit unit;

        public override void Awake()
        {
            base.Awake();

            unit = GetComponent<UnfoldUnit>();
            if (unit == null)
            {
                Debug.LogError("UnitCommand can not receive UnitData");
            }

            if (moveCommand == null)
            {
                // If no Move was assigned in the inspector, one on the same object is used.
                moveCommand = GetComponent<Move>();
            }
        }

        public override void OnNetworkSpawn()
        {
            IsUnfold.OnValueChanged += UpdateUnfoldStatus;
            base.OnNetworkSpawn();
        }

        public override void OnNetworkDespawn()
        {
            IsUnfold.OnValueChanged -= UpdateUnfoldStatus;
            base.OnNetworkDespawn();
        }

        public void UpdateUnfoldStatus(bool oldValue, bool newValue)
        {
            // Clients replay Execute themselves so they play the same animation; they skip the
            // flip and read the value that has already changed. The server ran Execute itself, so
            // it skips this.
            if (!IsServer)
            {
                StartCoroutine(Execute(null));
            }
        }

        protected override float LegacyEstimateDuration(List<HexCellRuntime> way, OptionClass options = null)
        {
            // This matches the waits in Execute: 1 s before the toggle plus 0.8 s after it.
            return 1.8f; // небольшая пауза + анимация
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            Debug.Log("function transform() called");
            yield return new WaitForSeconds(1f);

            if (IsServer)
            {
                // The state flips after the one-second pause, and the match recorder logs the new
                // value.
                IsUnfold.Value = !IsUnfold.Value;
                MatchRecord.MatchRecorder.RecordEvent("unfold", new Dictionary<string, object> { { "unit", MatchRecord.MatchSnapshot.UnitRef(unit) }, { "unfolded", IsUnfold.Value } });
            }


            if (IsUnfold.Value)
                unit.UnFoldAction();
            else
                unit.FoldAction();


            if (IsServer)
            {
                // Every UnitCommand on the object is set, this one included. Any command missing
                // from the active list for the new state, this Unfold among them, gets canExecute
                // false.
                UnitCommand[] unitCommands = GetComponents<UnitCommand>();

                if (IsUnfold.Value)
                {
                    foreach (UnitCommand unitCommand in unitCommands)
                    {

                        if (unfoldActiveCommands.Contains(unitCommand))
                        {
                            unitCommand.canExecute.Value = true;
                        }
                        else
                        {
                            unitCommand.canExecute.Value = false;
                        }
                    }
                }
                else
                {
                    foreach (UnitCommand unitCommand in unitCommands)
                    {
                        if (foldActiveCommands.Contains(unitCommand))
                        {
                            unitCommand.canExecute.Value = true;
                        }
                        else
                        {
                            unitCommand.canExecute.Value = false;
                        }
                    }
                }
            }
            
            yield return new WaitForSeconds(0.8f);
        }

        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            // The command has no target cells to offer for selection.
            return new List<HexCellRuntime>();
        }

        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            // No target is needed, and the cost is FixCost whatever cell is passed.
            return new CommandItem { CommandType = this, HaveTarget = false, Cost = FixCost };
        }

        public override void Visualise()
        {

        }

        public override void ForceStopExecute() { }
    }
}
