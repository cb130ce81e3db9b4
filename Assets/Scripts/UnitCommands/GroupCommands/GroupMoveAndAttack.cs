/*
 * Group move-and-attack command that inherits all of its behaviour from MoveAndAttack unchanged.
 */
using Assets.Scripts.Units;

namespace Assets.Scripts.UnitCommands.GroupCommands;

internal class GroupMoveAndAttack : MoveAndAttack
{
}
