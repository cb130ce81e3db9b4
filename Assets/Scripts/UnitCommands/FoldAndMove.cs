/*
 * Adds a fold step to movement: execution first runs the unit's Unfold command to completion and
 * then the base movement along the same path. Planning and cost estimates both add FoldCost to the
 * base movement cost.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Units;
namespace Assets.Scripts.UnitCommands
{
    class FoldAndMove : Move
    {
        public int FoldCost=5;
        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            Unfold unfoldCommand = this.GetComponent<Unfold>();
            // Unfold gets no path and is awaited fully before the movement starts.
            yield return StartCoroutine(unfoldCommand.Execute(null, options));
            yield return StartCoroutine(base.Execute(way, options));
        }
        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            CommandItem item = base.Prepare(targetCell, options);
            if (item != null)
            {
                // For example, a base cost of 7 becomes 12 with the default FoldCost.
                item.Cost += FoldCost;
                return item;
            }
            else return null;
        }
        public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null) => base.CalculateCost(way, targetCell) + FoldCost;
    }
}
