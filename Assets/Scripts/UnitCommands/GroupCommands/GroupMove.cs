/*
 * Group movement command that reuses Move unchanged; LeaveContainer runs it on deployed squads.
 */
using Assets.Scripts.Units;

namespace Assets.Scripts.UnitCommands.GroupCommands;

internal class GroupMove : Move
{
}
