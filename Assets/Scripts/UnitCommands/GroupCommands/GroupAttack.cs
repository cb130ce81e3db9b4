/*
 * Runs a squad's attack as a coroutine that spends one charge per outer loop pass. Each charge
 * picks a target cell: the last cell of the path in active mode, or a fresh auto target in passive
 * mode. The target is published to the squad's networked combatTargetCoords, and then volleys are
 * fired; in each volley every soldier listed at its start shoots from its muzzle toward an aim
 * point. DeclareCharges must run before ChargesLeft is read, and the finally block resets the
 * published target however the loop ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.SoldierControllers;
using Assets.Scripts.Units;
using UnityEngine;


namespace Assets.Scripts.UnitCommands.GroupCommands
{
    class GroupAttack : AttackSimple
    {

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            SoldierSquad squad = unitData as SoldierSquad;

            // Only SoldierSquad units with at least one soldier attack; anything else ends the
            // coroutine before any charges are declared.
            if (squad == null)
            {
                yield break;
            }


            if (squad.GetSoldierCount() == 0)
            {

                yield break;
            }

            var squadView = squad.GetComponent<SquadView>();

            HexCellRuntime cellToAttack = null;
            // Passive mode ignores the path and picks a target on every charge, while active mode
            // needs a non-empty path and keeps its last cell as the target for all charges.
            bool passive = options != null && options.passiveMode;
            if (!passive)
            {
                if (way == null || way.Count == 0)
                {
                    yield break;                 
                }
                cellToAttack = way.Last();         
            }

            int i = 0;
            unitData.DeclareCharges(this, ChargesPerTurn(passive));
            // A negative ChargesLeft falls back to the per-turn count: ChargesLeft -1 with
            // ChargesPerTurn 3 gives three passes.
            int allowed = unitData.ChargesLeft(this);
            if (allowed < 0)
            {
                allowed = ChargesPerTurn(passive);
            }

            try
            {
                // Passive attacks stop as soon as execute mode ends; active ones run all their
                // charges, though the volley loop inside still requires execute mode.
                while (i < allowed && (!passive || ServerGameManager.isExecuteMode()))
                {
                    i++;
                    // The charge is spent before the target check, so a pass with no target still
                    // uses one charge and only waits one second.
                    unitData.SpendCharge(this);

                    // Подготовка цели
                    if (passive)
                    {
                        cellToAttack = GetAutoTarget();
                    }

                    if (cellToAttack == null) // some activities when target do not exist
                    {
                        SetCombatTarget(squad, null);
                        yield return new WaitForSeconds(1f);
                        continue; 
                    }

                    // Если юнит умер во время выполнения очереди — завершаем
                    if (unitData.isDead() || unitData.DisfunctionalUnit || squad.GetSoldierCount() == 0)
                    {
                        yield break;
                    }

                    // One combat-target update per shot (the view smooths between).
                    SetCombatTarget(squad, cellToAttack);
                    yield return new WaitForSeconds(0.4f);

                    int shootQnt = 0;
                    // Each charge fires up to attackQueue volleys and checks for death before each
                    // one.
                    while (shootQnt < attackQueue && ServerGameManager.isExecuteMode())
                    {
                        // Если юнит умер во время выполнения очереди — завершаем
                        if (unitData.isDead() || unitData.DisfunctionalUnit)
                        {
                            yield break;
                        }
                        shootQnt++;
                        FireVolley(squad, squadView, cellToAttack, passive);

                        // Legacy shot cadence; budget-time weapons fire once per charge.
                        yield return new WaitForSeconds(LegacyShotInterval);
                    }

                    yield return new WaitForSeconds(attackDelayAfterShoot);
                }
            }
            finally
            {
                // Also reached through every yield break inside the try, so the squad never keeps
                // showing a stale target.
                SetCombatTarget(squad, null);
            }
        }

        private void SetCombatTarget(SoldierSquad squad, HexCellRuntime targetCell)
        {
            if (!IsServer)
            {
                return;
            }
            // Only the server writes this network variable; (-1, -1) means no target.
            squad.combatTargetCoords.Value = targetCell != null
                ? targetCell.OffsetCoordinates
                : new Vector2Int(-1, -1);
        }

        private void FireVolley(SoldierSquad squad, SquadView squadView, HexCellRuntime cellToAttack, bool passive)
        {
            // Snapshot membership: ShootStart can kill a member mid-loop
            // (hit recoil → OnDestroyUnit rebuilds slotIndices).
            var firers = new List<int>();
            foreach (var soldier in squad.soldiers)
            {
                firers.Add(soldier.slotIndex);
            }

            foreach (int slotIndex in firers)
            {
                // Without a SquadView the shot starts 12 units above the soldier's slot position.
                Vector3 startPos = squadView != null
                    ? squadView.GetMuzzlePosition(slotIndex)
                    : squad.GetSlotPosition(slotIndex) + Vector3.up * 12f;

                // The aim point is computed for each soldier, so soldiers in one volley can aim at
                // different enemy soldiers.
                Vector3 aimPoint = GetAimPoint(cellToAttack);
                Vector3 direction = aimPoint - startPos;
                // This guards against a zero look vector when the muzzle sits exactly on the aim
                // point.
                Quaternion startRot = direction != Vector3.zero
                    ? Quaternion.LookRotation(direction)
                    : Quaternion.identity;

                ShootStart(startPos, startRot, aimPoint,
                    passive ? attackPowerPassive : attackPower,
                    cellToAttack);
            }
        }

        private Vector3 GetAimPoint(HexCellRuntime cellToAttack)
        {
            Vector3 aimPoint = cellToAttack.transform.position;

            // When AttackGroupModify is false and the target cell holds a squad with soldiers,
            // shots aim at one of its soldiers; otherwise they aim at the cell's position.
            if (AttackGroupModify == false)
            {
                var enemySquad = cellToAttack.unitData as SoldierSquad;
                if (enemySquad != null && enemySquad.GetSoldierCount() > 0)
                {
                    aimPoint = enemySquad.GetRandomAimPoint();
                }
            }

            return aimPoint + new Vector3(0, 9f, 0); // aim at the chest, no ground hits
        }

        public override Vector3 getWeaponPos()
        {
            // The weapon height is a fixed 13 units above the unit's origin.
            return unitData.transform.position + Vector3.up * 13f;
        }

        public override void ForceStopExecute()
        {
            if (IsServer)
            {
                SoldierSquad squad = unitData as SoldierSquad;
                if (squad != null)
                {
                    // This matches SetCombatTarget(null), so a forced stop clears the target on
                    // the server in the same way.
                    squad.combatTargetCoords.Value = new Vector2Int(-1, -1);
                }
            }
        }
    }
}
