namespace Assets.Scripts.UnitCommands
{
    // Зажигательный снаряд: поджигает клетку, куда упал
    public class ProjectileFire : Projectile
    {
        public HexCellRuntime targetCell;
    }
}
