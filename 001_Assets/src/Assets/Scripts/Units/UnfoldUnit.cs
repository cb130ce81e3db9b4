using System;

namespace Assets.Scripts.Units
{
    // Юнит, который разворачивается и сворачивается (команда Unfold)
    public class UnfoldUnit : UnitData
    {
        public virtual void FoldAction()
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }

        public virtual void UnFoldAction()
        {
            throw new NotImplementedException("Units: the unit catalog and prefabs, spawning, and the unit classes that are missing");
        }
    }
}
