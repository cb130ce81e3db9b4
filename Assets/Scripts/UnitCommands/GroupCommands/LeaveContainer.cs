/*
 * Lets a container building unload its soldiers as a new squad and march them along a path.
 * Prepare and GetPossibleCells plan and price the path, and CheckWayCells decides which occupied
 * cells the path may cross. Execute deploys the squad on the path's second cell and runs the
 * squad's GroupMove over the rest of the path. Availability follows the soldier count through the
 * OnSoldiersChanged subscription made on spawn and removed on despawn.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Units;
using UnityEngine;

namespace Assets.Scripts.UnitCommands.GroupCommands;

internal class LeaveContainer : UnitCommand
{
	public override void OnNetworkSpawn()
	{
		base.OnNetworkSpawn();
		(unitData as GarrisonBuilding).OnSoldiersChanged += UpdateCanExecuteStatus;
	}

	public override void OnNetworkDespawn()
	{
		GarrisonBuilding garrison = unitData as GarrisonBuilding;
		if (garrison != null)
		{
			garrison.OnSoldiersChanged -= UpdateCanExecuteStatus;
		}
		base.OnNetworkDespawn();
	}

	private void UpdateCanExecuteStatus()
	{
		GarrisonBuilding garrison = unitData as GarrisonBuilding;
		if (garrison != null)
		{
			canExecute.Value = garrison.GetSoldierCount() > 0;
		}
	}

	public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
	{
		int maxDistance = MaxDistanceForStep;
		int costPerCell = CostPerCell;
		if (!canExecute.Value)
		{
			return null;
		}
		UnitContainer container = unitData as UnitContainer;
		if (container == null)
		{
			return null;
		}
		if (container.GetSoldierCount() == 0)
		{
			return null;
		}
		List<HexCellRuntime> path;
		// With shift held and a plan queued, the new leg starts from the last planned cell.
		// Skip(1) drops that cell so it is not repeated.
		if (options != null && options.keyShiftPressed && unitData.commandItem != null && unitData.commandItem.way != null)
		{
			path = new List<HexCellRuntime>(unitData.commandItem.way);
			List<HexCellRuntime> wayToTarget = GameMapController.getWay(path.Last(), targetCell, CheckWayCells);
			path.AddRange(wayToTarget.Skip(1));
		}
		else
		{
			path = GameMapController.getWay(unitData.location, targetCell, CheckWayCells);
		}
		if (path.Count == 0)
		{
			return null;
		}
		// path.Count - 1 is the number of steps. A path of 4 cells is 3 steps, allowed when
		// MaxDistanceForStep is at least 3, and it costs 3 * CostPerCell.
		if (ServerSettings.Instance.withoutMoveLimit.Value || path.Count - 1 <= maxDistance)
		{
			foreach (HexCellRuntime cell in path)
			{
				if (!cell.isOK())
				{
					return null;
				}
			}
			// A sloped cell cannot be the destination.
			if (targetCell.slopeDirection != HexMetrics.EdgeDirection.None)
			{
				return null;
			}
			return new CommandItem
			{
				way = path,
				Cost = (path.Count - 1) * costPerCell,
				CommandType = this,
				TargetCell = targetCell
			};
		}
		return null;
	}

	public bool CheckWayCells(HexCellRuntime from, HexCellRuntime to)
	{
		// A cell holding a container is passable only if that container accepts this unit's
		// unitID. Every other cell is passable.
		UnitContainer unitContainer = to.unitData as UnitContainer;
		if (unitContainer != null)
		{
			if (unitContainer.canContainUnitTypes != null && unitContainer.canContainUnitTypes.Contains(unitData.unitID))
			{
				return true;
			}
			return false;
		}
		return true;
	}

	public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
	{
		List<HexCellRuntime> result = new List<HexCellRuntime>();
		// Offers no cells while a command is already planned.
		if (unitData.commandItem != null)
		{
			return result;
		}
		foreach (HexCellRuntime cell in GameMapController.GetCellsInCubeRange(unitData.location, MaxDistanceForStep))
		{
			// The number of steps times CostPerCell, plus commandScore, must fit within
			// maxCostPerMove.
			if (cell.isOK() && cell != unitData.location && HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), cell.getCubeCoordinates()) * CostPerCell + commandScore <= ServerSettings.Instance.maxCostPerMove.Value)
			{
				result.Add(cell);
			}
		}
		return result;
	}

	public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
	{
		GarrisonBuilding self = unitData as GarrisonBuilding;
		if (self == null)
		{
			yield break;
		}
		// way[0] is the start of the planned path, so at least one more cell is needed to deploy
		// onto.
		if (way == null || way.Count < 2)
		{
			Debug.LogWarning("LeaveContainer.Execute: некорректный путь (нужно минимум 2 клетки) — команда пропущена");
			yield break;
		}
		SoldierSquad newSquad = self.DeployAllUnitsFromContainer(way[1]);
		if (newSquad == null)
		{
			yield break;
		}
		// Disabled once the soldiers have left.
		canExecute.Value = false;
		GroupMove groupMove = newSquad.GetComponent<GroupMove>();
		// The move starts at the deploy cell way[1].
		List<HexCellRuntime> movePath = way.Skip(1).ToList();
		OptionClass internalOptions = new OptionClass();
		// The squad carries this deploy plan while it moves, and the plan is cleared once the move
		// finishes.
		newSquad.commandItem = new CommandItem
		{
			CommandType = groupMove,
			way = movePath,
			options = internalOptions,
			source = "deploy"
		};
		yield return groupMove.Execute(movePath, internalOptions);
		newSquad.commandItem = null;
	}

	public override void ForceStopExecute()
	{
	}

	public override void Visualise()
	{
		CommandItem visualisedCommand = VisualisedCommand;
		if (visualisedCommand != null && visualisedCommand.way != null && visualisedCommand.way.Count > 0)
		{
			DrawPathLine(visualisedCommand.way, PlanColor(0.5f));
		}
	}
}
