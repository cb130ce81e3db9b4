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
		(ww as GarrisonBuilding).OnSoldiersChanged += UpdateCanExecuteStatus;
	}

	public override void OnNetworkDespawn()
	{
		GarrisonBuilding garrison = ww as GarrisonBuilding;
		if (garrison != null)
		{
			garrison.OnSoldiersChanged -= UpdateCanExecuteStatus;
		}
		base.OnNetworkDespawn();
	}

	private void UpdateCanExecuteStatus()
	{
		GarrisonBuilding garrison = ww as GarrisonBuilding;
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
		UnitContainer container = ww as UnitContainer;
		if (container == null)
		{
			return null;
		}
		if (container.GetSoldierCount() == 0)
		{
			return null;
		}
		List<HexCellRuntime> list;
		if (options != null && options.keyShiftPressed && ww.commandItem != null && ww.commandItem.way != null)
		{
			list = new List<HexCellRuntime>(ww.commandItem.way);
			List<HexCellRuntime> source = GameMapController.getWay(list.Last(), targetCell, CheckWayCells);
			list.AddRange(source.Skip(1));
		}
		else
		{
			list = GameMapController.getWay(ww.location, targetCell, CheckWayCells);
		}
		if (list.Count == 0)
		{
			return null;
		}
		if (ServerSettings.Instance.withoutMoveLimit.Value || list.Count - 1 <= maxDistance)
		{
			foreach (HexCellRuntime item in list)
			{
				if (!item.isOK())
				{
					return null;
				}
			}
			if ((int)targetCell.slopeDirection != -1)
			{
				return null;
			}
			return new CommandItem
			{
				way = list,
				Cost = (list.Count - 1) * costPerCell,
				CommandType = this,
				TargetCell = targetCell
			};
		}
		return null;
	}

	public bool CheckWayCells(HexCellRuntime from, HexCellRuntime to)
	{
		UnitContainer unitContainer = to.unitData as UnitContainer;
		if (unitContainer != null)
		{
			if (unitContainer.canContainUnitTypes != null && unitContainer.canContainUnitTypes.Contains(ww.unitID))
			{
				return true;
			}
			return false;
		}
		return true;
	}

	public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
	{
		List<HexCellRuntime> list = new List<HexCellRuntime>();
		if (ww.commandItem != null)
		{
			return list;
		}
		foreach (HexCellRuntime item in GameMapController.GetCellsInCubeRange(ww.location, MaxDistanceForStep))
		{
			if (item.isOK() && !(item == ww.location) && HexMetrics.HexDistance(ww.location.getCubeCoordinates(), item.getCubeCoordinates()) * CostPerCell + commandScore <= ServerSettings.Instance.maxCostPerMove.Value)
			{
				list.Add(item);
			}
		}
		return list;
	}

	public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
	{
		GarrisonBuilding self = ww as GarrisonBuilding;
		if (self == null)
		{
			yield break;
		}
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
		canExecute.Value = false;
		GroupMove groupMove = newSquad.GetComponent<GroupMove>();
		List<HexCellRuntime> movePath = way.Skip(1).ToList();
		OptionClass internalOptions = new OptionClass();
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
