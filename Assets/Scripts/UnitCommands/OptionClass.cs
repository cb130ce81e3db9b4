/*
 * Carries per-command flags (shift chaining, start delay, passive mode, track mode); Clone returns
 * a new instance with all four values copied.
 */
namespace Assets.Scripts.UnitCommands
{
    public class OptionClass
    {
        public bool keyShiftPressed = false;
        public float delayBeforeStart = 0;
        public bool passiveMode = false;
        public bool isTrack = false;

        public OptionClass Clone()
        {
            return new OptionClass() {keyShiftPressed = keyShiftPressed, delayBeforeStart = delayBeforeStart, passiveMode = passiveMode, isTrack = isTrack};
        }
    }
}
