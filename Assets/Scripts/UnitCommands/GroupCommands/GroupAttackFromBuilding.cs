/*
 * Lets a garrisoned building fire at hex cells, with each soldier inside using one fire-position
 * object. Prepare builds a queued list of target cells, at most one per soldier. Execute fires at
 * that list, or in passive mode at targets found by GetAutoTarget. FireAtCells hands targets to
 * soldiers in turn, reserves a fire position for each by tagging it "placed", and starts one
 * AttackPosition coroutine per reserved position. The shared counter _activeAttacks counts running
 * attacks, and every AttackPosition ends in ReleaseFirePosition so the counter returns to zero and
 * FireAtCells can finish.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Units;
using UnityEngine;

namespace Assets.Scripts.UnitCommands.GroupCommands;

internal class GroupAttackFromBuilding : AttackSimple
{
	/// <summary>
	/// Candidate muzzle points. A tag of "placed" marks one as taken for the current volley, and
	/// "Untagged" marks it as free.
	/// </summary>
	public List<GameObject> FirePositions = new List<GameObject>();

	/// <summary>
	/// Cursor into the target list for handing out targets in turn; reset at the start of each
	/// volley.
	/// </summary>
	private int currentTargetIndex;

	private int _activeAttacks;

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
			// Keeps the command available only while the garrison holds at least one soldier;
			// called whenever the soldier set changes.
			canExecute.Value = garrison.GetSoldierCount() > 0;
		}
	}

	public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
	{
		// Range is measured from the building's own cell, not from previously queued targets.
		int distance = HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), targetCell.getCubeCoordinates());
		if (distance > MaxDistanceForStep)
		{
			return null;
		}
		GarrisonBuilding garrison = unitData as GarrisonBuilding;
		if (garrison == null)
		{
			Debug.LogError("GroupAttackFromBuilding command can be used only by UnitContainer units.");
			return null;
		}
		List<HexCellRuntime> cells;
		// With a plan already queued, the new target is appended, so targets accumulate across
		// calls.
		if (unitData.commandItem != null && unitData.commandItem.way != null)
		{
			cells = new List<HexCellRuntime>(unitData.commandItem.way);
			cells.Add(targetCell);
		}
		else
		{
			cells = new List<HexCellRuntime> { targetCell };
		}
		// Allows one target per soldier: with two soldiers a third target is refused.
		if (cells.Count <= garrison.GetSoldierCount())
		{
			CommandItem commandItem = new CommandItem();
			commandItem.CommandType = this;
			commandItem.way = cells;
			// The first target costs distance times list size (distance 3, one cell: 3). Later
			// targets add their own distance to the prior cost, e.g. 3 + 2 = 5.
			if (unitData.commandItem == null)
			{
				commandItem.Cost = distance * cells.Count;
			}
			else
			{
				commandItem.Cost = unitData.commandItem.Cost + distance;
			}
			// Sets the same shift flag that LeaveContainer.Prepare checks when extending an
			// existing plan.
			commandItem.options = new OptionClass
			{
				keyShiftPressed = true
			};
			return commandItem;
		}
		return null;
	}

	public override int CalculateCost(List<HexCellRuntime> way, HexCellRuntime targetCell = null) => DistanceSum(way);

	public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
	{
		GarrisonBuilding unitGroup = unitData as GarrisonBuilding;
		if (unitGroup == null || unitGroup.GetSoldierCount() == 0)
		{
			yield break;
		}
		if (options != null && options.passiveMode)
		{
			int step = 0;
			// Charges for the turn are declared first. A negative ChargesLeft is then treated as
			// no limit and capped by maxAttacksForPassiveStep.
			unitData.DeclareCharges(this, ChargesPerTurn(true));
			int allowed = unitData.ChargesLeft(this);
			if (allowed < 0)
			{
				allowed = maxAttacksForPassiveStep;
			}
			while (ServerGameManager.isExecuteMode() && step < allowed)
			{
				step++;
				// A charge is spent on every step, even when no target is found and the loop only
				// waits a second.
				unitData.SpendCharge(this);
				if (unitData.isDead() || unitGroup.GetSoldierCount() == 0)
				{
					yield break;
				}
				HexCellRuntime autoTarget = GetAutoTarget();
				if (autoTarget == null)
				{
					yield return new WaitForSeconds(1f);
				}
				else
				{
					yield return FireAtCells(unitGroup, new List<HexCellRuntime> { autoTarget }, attackPowerPassive, 1);
				}
			}
			yield break;
		}
		if (way != null && way.Count != 0)
		{
			// Active fire uses the queued cells for maxAttacksForActiveStep rounds and pays with
			// this command's own charges.
			yield return FireAtCells(unitGroup, way, attackPower, maxAttacksForActiveStep, ownCharges: true);
		}
	}

	private IEnumerator FireAtCells(GarrisonBuilding unitGroup, List<HexCellRuntime> targetCells, float power, int rounds, bool ownCharges = false)
	{
		// Clears all reservations and the counter so positions left over from an earlier volley
		// stay usable.
		currentTargetIndex = 0;
		foreach (GameObject firePosition in FirePositions)
		{
			if (firePosition != null)
			{
				firePosition.tag = "Untagged";
			}
		}
		_activeAttacks = 0;
		if (ownCharges)
		{
			// Rounds are cut to the charges left when that count is known: 3 rounds with 2 charges
			// left gives 2.
			unitData.DeclareCharges(this, rounds);
			int chargesLeft = unitData.ChargesLeft(this);
			if (chargesLeft >= 0 && chargesLeft < rounds)
			{
				rounds = chargesLeft;
			}
		}
		int soldierCount = unitGroup.GetSoldierCount();
		bool countCharges = ownCharges;
		// Soldiers share targets in turn: 3 soldiers and targets A, B fire at A, B, A. A soldier
		// that gets no free fire position does not fire.
		for (int i = 0; i < soldierCount; i++)
		{
			HexCellRuntime nextTarget = getNextTarget(targetCells);
			GameObject targetFirePosition = getFirePosition(nextTarget);
			if (targetFirePosition != null)
			{
				_activeAttacks++;
				StartCoroutine(AttackPosition(nextTarget, targetFirePosition, power, rounds, countCharges));
				// Only the first started attack spends charges, so one charge pays for one round
				// of the whole volley.
				countCharges = false;
			}
		}
		// Waits until every started AttackPosition has called ReleaseFirePosition.
		while (_activeAttacks > 0)
		{
			yield return null;
		}
	}

	private HexCellRuntime getNextTarget(List<HexCellRuntime> way)
	{
		if (way == null || way.Count == 0)
		{
			return null;
		}
		if (currentTargetIndex >= way.Count)
		{
			currentTargetIndex = 0;
		}
		HexCellRuntime result = way[currentTargetIndex];
		currentTargetIndex++;
		return result;
	}

	private GameObject getFirePosition(HexCellRuntime target)
	{
		if (target == null || FirePositions == null || FirePositions.Count == 0)
		{
			return null;
		}
		GameObject closest = null;
		float closestDistance = float.MaxValue;
		Vector3 targetCenter = target.getWorldCoordCenter();
		foreach (GameObject firePosition in FirePositions)
		{
			if (firePosition != null && firePosition.tag != "placed")
			{
				// Skips a position when the ray toward the target first hits this building or one
				// of its children.
				Vector3 direction = (target.transform.position - firePosition.transform.position).normalized;
				float distance = Vector3.Distance(firePosition.transform.position, target.transform.position);
				if (Physics.Raycast(firePosition.transform.position, direction, out RaycastHit hit, distance) && hit.collider != null)
				{
					Transform hitTransform = hit.collider.transform;
					if (hitTransform == unitData.transform || hitTransform.IsChildOf(unitData.transform))
					{
						continue;
					}
				}
				// Among the remaining positions, the one nearest the cell centre wins; squared
				// distance is enough for comparison.
				float sqrDistance = (firePosition.transform.position - targetCenter).sqrMagnitude;
				if (sqrDistance < closestDistance)
				{
					closestDistance = sqrDistance;
					closest = firePosition;
				}
			}
		}
		if (closest != null)
		{
			// Reserves the position so the next soldier in the same volley picks another one.
			closest.tag = "placed";
		}
		return closest;
	}

	public IEnumerator AttackPosition(HexCellRuntime targetCell, GameObject firePos, float power, int rounds, bool countCharges = false)
	{
		// Releases even on bad input, because FireAtCells has already counted this attack.
		if (targetCell == null || firePos == null)
		{
			ReleaseFirePosition(firePos);
			yield break;
		}
		try
		{
			Vector3 targetPosition = targetCell.getWorldCoordCenter();
			for (int round = 0; round < rounds; round++)
			{
				if (countCharges)
				{
					unitData.SpendCharge(this);
				}
				// Each round fires attackQueue shots 0.15 s apart. The loop stops early when the
				// game leaves execute mode or the unit dies.
				for (int shot = 0; shot < attackQueue; shot++)
				{
					if (!ServerGameManager.isExecuteMode() || unitData.isDead())
					{
						yield break;
					}
					Vector3 direction = targetPosition - firePos.transform.position;
					ShootStart(firePos.transform.position, Quaternion.LookRotation(direction.normalized, Vector3.up), targetPosition, power, targetCell);
					yield return new WaitForSeconds(0.15f);
				}
				if (attackDelayAfterShoot > 0f)
				{
					yield return new WaitForSeconds(attackDelayAfterShoot);
				}
			}
		}
		finally
		{
			// Every exit from the body, including yield break, frees the position and decrements
			// the counter.
			ReleaseFirePosition(firePos);
		}
	}

	public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
	{
		List<HexCellRuntime> cellsInRange = null;
		List<HexCellRuntime> result = new List<HexCellRuntime>();
		List<HexCellRuntime> plannedCells = new List<HexCellRuntime>();
		if (unitData.commandItem != null && unitData.commandItem.way != null)
		{
			plannedCells = new List<HexCellRuntime>(unitData.commandItem.way);
			// Offers no further targets once the queued list reaches maxAttacksForActiveStep.
			if (plannedCells.Count >= maxAttacksForActiveStep)
			{
				return new List<HexCellRuntime>();
			}
		}
		if (plannedCells.Count < maxAttacksForActiveStep)
		{
			cellsInRange = GameMapController.GetCellsInCubeRange(unitData.location, MaxDistanceForStep);
		}
		foreach (HexCellRuntime cell in cellsInRange)
		{
			// commandScore is added to the hex distance and compared with the per-move cost cap:
			// distance 2 with a score of 3 passes a cap of 6.
			if (cell.isOK() && cell != unitData.location && HexMetrics.HexDistance(unitData.location.getCubeCoordinates(), cell.getCubeCoordinates()) + commandScore <= ServerSettings.Instance.maxCostPerMove.Value)
			{
				result.Add(cell);
			}
		}
		return result;
	}

	public override void VisualisationHide()
	{
		CommandItem visualisedCommand = VisualisedCommand;
		// Only acts when the plan has cells; it then clears the highlight on every queued target.
		if (visualisedCommand?.way != null && visualisedCommand.way.Count > 0)
		{
			base.VisualisationHide();
			foreach (HexCellRuntime cell in visualisedCommand.way)
			{
				cell.SetSelectionHighlight(false);
			}
		}
	}

	public override void Visualise()
	{
		CommandItem visualisedCommand = VisualisedCommand;
		// Only acts when the plan has cells; it then highlights every queued target.
		if (visualisedCommand?.way != null && visualisedCommand.way.Count > 0)
		{
			base.Visualise();
			foreach (HexCellRuntime cell in visualisedCommand.way)
			{
				cell.SetSelectionHighlight(true);
			}
		}
	}

	private void ReleaseFirePosition(GameObject firePos)
	{
		if (firePos != null)
		{
			firePos.tag = "Untagged";
		}
		// Balances the increment made in FireAtCells for each started attack.
		_activeAttacks--;
	}
}
