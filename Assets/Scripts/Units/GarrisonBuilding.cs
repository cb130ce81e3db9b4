/*
 * Lets a building take soldier squads in as its garrison and send them out again as one new squad.
 * AcceptUnitInContainer checks the squad, moves soldiers in and gives the building to the squad's
 * player. A change of playerInfo runs a handler that moves per-team visibility counts on the
 * building's cells, refreshes fog on clients, raises the visibility-zone event and recolors the
 * flag. DeployAllUnitsFromContainer spawns a squad on a free cell and moves the soldiers into it.
 * Both paths report to MatchRecorder.
 */
using Assets.Scripts.MatchRecord;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.Units
{
    internal class GarrisonBuilding : UnitContainer
    {
        /// <summary>
        /// The flag is white for no owner or team 0, and otherwise takes the owner's palette color.
        /// </summary>
        [SerializeField]
        public Renderer flagRenderer;

        /// <summary>
        /// Id префаба отряда, который получается при высадке из здания
        /// </summary>
        [Tooltip("Id префаба отряда, в который высаживается гарнизон (SoldiersGroupMain c emptyConfiguration)")]
        public int deployGroupUnitTypeId = 555;



        /// <summary>
        /// The flag starts white here and is recolored only by the owner change handler; removing
        /// before adding keeps a single subscription if spawn runs again.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (IsClient)
            {
                Debug.Log(unitName + " spawned on client " + OffsetCoordinates);
            }
            base.OnNetworkSpawn();
            if(flagRenderer != null)
                flagRenderer.material.color = Color.white;
            
            playerInfo.OnValueChanged -= OnOwnerPlayerIDChanged;
            playerInfo.OnValueChanged += OnOwnerPlayerIDChanged;
        }

        private void OnOwnerPlayerIDChanged(PlayerInfo oldOwner, PlayerInfo newOwner)
        {
            //Видимость
            Debug.Log("Owner изменился с " + oldOwner?.Name + " на " + newOwner?.Name);

            // The visible cell list is built on first use from the building's cell and its
            // visibility radius.
            if (visibleCells == null || visibleCells.Count == 0)
            {
                visibleCells = GameMapController.GetCellsInCubeRange(location, visibilityRadius);
            }

            foreach (var cell in visibleCells)
            {
                // The old team loses one count on a cell only when it actually loses the building
                // (new owner null or on another team) and is not team 0. Example: a cell that team
                // 2 sees with count 1 ends as {2:0, 3:1} when the building passes to team 3.
                if (oldOwner != null && (newOwner == null || oldOwner.TeamId != newOwner.TeamId) && oldOwner.TeamId != 0)
                {
                    if (cell.isVisibleForPlayer(oldOwner))
                    {
                        cell.visibleForTeams[oldOwner.TeamId]--;

                    }

                }

                if (newOwner != null)
                {
                    if (newOwner.TeamId != 0)
                    {
                        // Team 0 is never counted; a team missing from the cell's dictionary
                        // starts at 1.
                        if (cell.visibleForTeams.ContainsKey(newOwner.TeamId))
                        {
                            cell.visibleForTeams[newOwner.TeamId]++;
                        }
                        else
                        {
                            cell.visibleForTeams.Add(newOwner.TeamId, 1);
                        }
                    }
                }

                //проверка попадает ли юнит под видимость клиента
                if (IsClient)
                {
                    // Each client re-fogs or reveals the cells for its own team once the counts
                    // have changed.
                    if (!cell.isVisibleForTeam(ClientManager.Instance.getMyTeamId()))
                        cell.SetFog(true);
                    else
                        cell.SetFog(false);
                }

            }
            //на сервере вызываем пересчет видимости для новых клиентов
            UnitData.OnUnitVisibilityZoneChanged?.Invoke(this);


            //обновляем визуал флага
            if(flagRenderer != null)
                flagRenderer.material.color = newOwner == null || newOwner.TeamId == 0 ? 
                    Color.white : PlayerColorPalette.GetUnityColor(newOwner.ColorId);
        }

        /// <summary>
        /// Принять в здание отряд.
        /// </summary>
        public override bool AcceptUnitInContainer(UnitData unitToCheck)
        {
            // Checks run in order: allowed unit type, same owner or a team-0 building, the unit is
            // a SoldierSquad, and at least one soldier fits. The first three return false before
            // anything is moved.
            if (!canContainUnitTypes.Contains(unitToCheck.unitID))
            {
                Debug.Log("Unit " + unitToCheck.unitName + " can not be accepted in container " + unitName);
                return false;
            }

            if (!playerInfo.Value.Equals(unitToCheck.playerInfo.Value)
                && playerInfo.Value.TeamId != 0)
            {
                Debug.Log("Unit " + unitToCheck.unitName + " can not be accepted in container " + unitName
                          + ": чужое здание");
                return false;
            }

            // Контейнер вмещает только отряд (SoldiersGroupMain).
            SoldierSquad soldiersInGarrison = unitToCheck as SoldierSquad;
            if (soldiersInGarrison == null)
            {
                Debug.LogWarning("AcceptUnitInContainer: юнит " + unitToCheck.unitName
                                 + " (id " + unitToCheck.unitID + ") не отряд, но числится в canContainUnitTypes здания "
                                 + unitName);
                return false;
            }

            int enteredCount = soldiersInGarrison.TransferSoldiersTo(this);
            if (enteredCount == 0)
            {
                Debug.Log("AcceptUnitInContainer: в здании " + unitName + " нет места для отряда "
                          + soldiersInGarrison.unitName);
                return false;
            }

            // Гарнизонный юнит принимает сторону отряда-захватчика
            if (soldiersInGarrison.playerInfo.Value.TeamId != 0)
            {
                // The building takes the squad's player unless the squad is on team 0; visibility
                // and flag color then follow through the owner change handler.
                playerInfo.Value = soldiersInGarrison.playerInfo.Value;
            }

            //запись действия 
            bool wholeUnitEntered = soldiersInGarrison.GetSoldierCount() == 0;
            MatchRecorder.RecordGarrisonEnter(soldiersInGarrison, this, enteredCount, wholeUnitEntered);

            if (wholeUnitEntered)
            {
                // Весь отряд перешёл в здание; shell захватчика снимается с карты.
                soldiersInGarrison.RemoveFromMapSilently();
            }
            else
            {
                soldiersInGarrison.RefreshGroupHealth();
                Debug.Log("AcceptUnitInContainer: здание " + unitName + " заполнено, часть отряда осталась снаружи");
            }

            Debug.Log("Squad " + soldiersInGarrison.unitName + " accepted in container " + unitName
                      + " (" + enteredCount + " бойцов)");
            return true;
        }

        /// <summary>
        /// Высадить весь гарнизон одним отрядом на клетку [targetCell] (если она свободна).
        /// Отряд создаётся конфигурацией emptyConfiguration и сразу заполняется солдатами и опытом.
        /// </summary>
        public SoldierSquad DeployAllUnitsFromContainer(HexCellRuntime targetCell)
        {
            // Returns null with the garrison untouched when it is empty, the exit cell is occupied
            // or the spawn fails; if no soldier moves, the spawned squad is removed again and null
            // is returned.
            if (soldiers.Count == 0)
            {
                Debug.Log("No units in container " + unitName + " to deploy.");
                return null;
            }

            if (!targetCell.isFree())
            {
                // проверка и выход из функции, если клетка выхода занята
                Debug.LogWarning("DeployAllUnitsFromContainer: клетка выхода " + targetCell.OffsetCoordinates
                                 + " занята — высадка из " + unitName + " отменена");
                return null;
            }

            // создаём конфигурацию отряда на клетке выхода
            SelectedUnitInfo info = new SelectedUnitInfo();
            info.unitTypeId = deployGroupUnitTypeId;
            info.location = targetCell.OffsetCoordinates;
            info.configurationOptions.Add("emptyConfiguration");

            // The new squad is owned by the building's current player.
            SoldierSquad targetUnit = UnitManager.Instance.SpawnUnitOnHex(info, playerInfo.Value) as SoldierSquad;
            if (targetUnit == null)
            {
                Debug.LogError("DeployAllUnitsFromContainer: не удалось заспавнить отряд id " + deployGroupUnitTypeId);
                return null;
            }

            // перенос солдат и опыта полной цепочкой, затем прописываем отряд на карте
            int movedCount = TransferSoldiersTo(targetUnit);
            if (movedCount == 0)
            {
                targetUnit.RemoveFromMapSilently();
                return null;
            }

            // The cell is claimed only after soldiers have moved, so a failed deployment leaves it
            // free.
            targetCell.unitData = targetUnit;

            //запись действия 
            MatchRecorder.RecordGarrisonDeploy(this, targetUnit, movedCount);

            return targetUnit;
        }

        #region OnValidate
        private void OnValidate()
        {
            // In the editor, snaps the building to its assigned cell's position whenever inspector
            // values change.
            if (location != null)
            {
                this.transform.position = location.transform.position;
            }
        }

        #endregion

    }
}
