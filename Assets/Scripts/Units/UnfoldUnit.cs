namespace Assets.Scripts.Units
{
    // Юнит, который разворачивается и сворачивается (команда Unfold)
    public abstract class UnfoldUnit : UnitData
    {
        public abstract void FoldAction();     // свернуться
        public abstract void UnFoldAction();   // развернуться
    }
}
