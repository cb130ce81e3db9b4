using Assets.Scripts.Units;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.UnitCommands
{
    /// <summary>
    /// Assault = Move + охранение после движения.
    ///
    /// Юнит проходит путь, затем встаёт в охранение (тег "Guarding"). Если у AttackSimple есть
    /// цель в текущем диапазоне, сразу запускается ответная атака в пассивном режиме.
    /// Охранение, выставленное этой командой, снимается в конце раунда.
    /// </summary>
    internal class Assault : Move
    {
        /// <summary>
        /// Awake raises any inspector Cooldown below this value to it; higher values are kept.
        /// </summary>
        public const int MinCooldown = 3;

        [Tooltip("Команда атаки, которой юнит отстреливается из охранения. Если пусто — берётся AttackSimple с этого же юнита")]
        public AttackSimple attackCommand;

        [Tooltip("Оставлять юнита в охранении после того, как он отстрелялся по цели. false — как у обычного Guard: охранение расходуется на первую же атаку")]
        public bool KeepGuardingAfterAttack = false;

        // Remembers that this command added the "Guarding" tag, so OnTurnEnd removes it.
        private bool guardingSetByAssault;

        /// <summary>
        /// The Cooldown floor and the AttackSimple fallback are applied after base.Awake, so they
        /// override whatever the base sets up.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            if (Cooldown < MinCooldown) Cooldown = MinCooldown;
            if (attackCommand == null) attackCommand = GetComponent<AttackSimple>();
        }

        public override List<HexCellRuntime> GetPossibleCells(int commandScore = -1)
        {
            // While the command is on cooldown, no cells are offered and Prepare returns null, so
            // it can be neither shown nor planned.
            if (getCurrentCooldown() > 0)
            {
                return new List<HexCellRuntime>();
            }
            return base.GetPossibleCells(commandScore);
        }

        public override CommandItem Prepare(HexCellRuntime targetCell, OptionClass options = null)
        {
            if (getCurrentCooldown() > 0) return null;
            return base.Prepare(targetCell, options);
        }

        public override IEnumerator Execute(List<HexCellRuntime> way, OptionClass options = null)
        {
            if (attackCommand != null)
            {
                // priorityUnitToAttack из прошлого хода не должна влиять на выбор цели после пути.
                attackCommand.priorityUnitToAttack = null;
            }

            yield return base.Execute(way, options);

            // The unit can die or be removed during the path. In that case it gets no guard and
            // makes no reaction shot.
            if (unitData == null || unitData.isDead()) yield break;

            EnterGuardMode();

            // EnterGuardMode can refuse, for example for a disfunctional unit or one not recorded
            // as its cell's occupant. Without the tag there is no reaction attack.
            if (!unitData.unitTags.Contains("Guarding"))
            {
                yield break;
            }

            if (attackCommand == null || unitData.DisfunctionalUnit) yield break;

            if (attackCommand.GetAutoTarget() == null) yield break;

            // Removing the tag before the shot means the guard is spent on this one attack.
            // guardingSetByAssault stays set, so OnTurnEnd still runs its cleanup.
            if (!KeepGuardingAfterAttack)
            {
                unitData.unitTags.Remove("Guarding");
            }

            var attackOptions = new OptionClass { passiveMode = true };
            // The reaction runs as a separate task with a null way in passive mode, so
            // AttackSimple chooses its own target.
            Spawn(attackCommand.Execute(null, attackOptions), TaskKind.Active, attackCommand, -1f, "assault_reaction", null, attackOptions);
        }

        public override void ForceStopExecute()
        {
            base.ForceStopExecute();
            // A stopped move still leaves the unit guarding on whatever cell it reached.
            if (unitData == null || unitData.isDead()) return;
            EnterGuardMode();
        }

        /// <summary>
        /// Ставит юниту тег "Guarding", если он боеспособен и стоит в своей клетке.
        /// </summary>
        private void EnterGuardMode()
        {
            if (unitData.DisfunctionalUnit) return;
            // The unit must be the unit its location cell points back to. Otherwise the tag is not
            // set.
            if (unitData.location == null || unitData.location.unitData != unitData) return;
            if (!unitData.unitTags.Contains("Guarding"))
            {
                unitData.unitTags.Add("Guarding");
                guardingSetByAssault = true;   // снимаем в конце хода только свою охрану
            }
        }

        /// <summary>
        /// Конец раунда: если охранение выставила эта команда — снимаем его.
        /// </summary>
        public override void OnTurnEnd()
        {
            base.OnTurnEnd();

            if (!guardingSetByAssault) return;
            // The flag is cleared before the tag is removed, so a repeated OnTurnEnd does nothing.
            guardingSetByAssault = false;
            if (unitData != null) unitData.unitTags.Remove("Guarding");
        }

        /// <summary>
        /// Визуализация: линия пути закрашивается цветом плана, чтобы было видно, куда
        /// Assault доведёт юнита в этом раунде.
        /// </summary>
        public override void Visualise()
        {
            var item = VisualisedCommand;
            if (item != null && item.way != null && item.way.Count > 0)
            {
                DrawPathLine(item.way, PlanColor(0.6f));
            }
        }
    }
}
