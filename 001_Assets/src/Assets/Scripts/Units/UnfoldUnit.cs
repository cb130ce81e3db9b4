namespace Assets.Scripts.Units
{
    // Юнит, который разворачивается и сворачивается (команда Unfold)
    public class UnfoldUnit : UnitData
    {
        // свернуться: по умолчанию — анимация "fold"
        public virtual void FoldAction()
        {
            RunAnimation("fold");
        }

        // развернуться: по умолчанию — анимация "unfold"
        public virtual void UnFoldAction()
        {
            RunAnimation("unfold");
        }
    }
}
