/*
 * Walks a unit along a route one cell at a time, asking the attack command for a target before
 * each step. With CanAttackInMove set, the first target found starts a passive attack as a
 * separate task while the walk goes on. Otherwise, if a raycast from the weapon reaches the
 * target, the unit attacks in place and stops walking. Prepared commands cost CostPerCell for each
 * route cell after the first.
 */
using Assets.Scripts.Units;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
	internal class MoveAndAttack : Move
	{
		public AttackSimple attackCommand;

		protected UnitData priorityUnitToAttack;

		[SerializeField]
		public bool CanAttackInMove = true;

		protected UnitTask attackTask;

		public new void Awake()
		{
			base.Awake();
			if (attackCommand == null)
			{
				attackCommand = GetComponent<AttackSimple>();
			}
		}

		public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
		{
			// Reset on every run, so each Execute call can spawn at most one attack task.
			bool attacked = false;
			attackTask = null;
			if (options != null && options.delayBeforeStart > 0f)
			{
				yield return new WaitForSeconds(options.delayBeforeStart);
			}
			attackCommand.priorityUnitToAttack = null;

			// The loop bound is lowered by TakePendingRouteCut after each step, so the route can
			// shrink mid-walk.
			int lastIndex = way.Count - 1;
			for (int i = 0; i <= lastIndex; i++)
			{
				HexCellRuntime cell = way[i];
				// Skips the cell the unit already stands on, such as the route start.
				if (cell == unitData.location)
				{
					continue;
				}
				// Cells still to walk, including this one.
				routeCellsLeft = lastIndex - i + 1;
				HexCellRuntime enemyCell = attackCommand.GetAutoTarget();
				if (enemyCell == null)
				{
					yield return base.Execute(new List<HexCellRuntime> { cell });
				}
				else
				{
					if (CanAttackInMove)
					{
						// Start the attack task only once; later steps keep walking
						// while that task handles the target.
						if (attackTask == null && !attacked)
						{
							OptionClass attackOptions = new OptionClass { passiveMode = true };
							attackTask = Spawn(attackCommand.Execute(new List<HexCellRuntime> { enemyCell }, attackOptions), TaskKind.Active, attackCommand, -1f, "move_and_attack", new List<HexCellRuntime> { enemyCell }, attackOptions);
							attacked = true;
						}
						if (cell == unitData.location)
						{
							continue;
						}
						Debug.Log("MoveAndAttack: moving to " + cell);
						yield return base.Execute(new List<HexCellRuntime> { cell });
					}
					else //can't attack in move, send attack action to the enemy cell
					{
						if (UnitCommand.RaycastToUnit(attackCommand.getWeaponPos(), enemyCell.unitData, unitData))
						{
							yield return attackCommand.Execute(new List<HexCellRuntime> { enemyCell }, new OptionClass { passiveMode = true });
							// Ending here also skips the idle animation below.
							yield break;
						}
						else
						{
							Debug.Log("MoveAndAttack: can't attack unit " + enemyCell.unitData.name + ", moving to " + cell);
							yield return base.Execute(new List<HexCellRuntime> { cell });
						}
					}
				}
				// Drop the route cells this command will no longer cover.
				lastIndex -= TakePendingRouteCut();
			}
			unitData.RunAnimation("idle");
		}

		// The attack keeps the unit on-site after the walk.
		protected override bool IdleAfterMove()
		{
			return false;
		}

		public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
		{
			CommandItem ret = base.Prepare(targetCell, options);
			if (ret != null)
			{
				ret.CommandType = this;
				// A way of 4 cells costs 3 × CostPerCell, since the first cell is not charged.
				ret.Cost = (ret.way.Count - 1) * CostPerCell;
			}
			return ret;
		}
	}
}
