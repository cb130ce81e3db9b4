/*
 * Gives shop scripts fixed string IDs, so callers can use a named constant for each script instead
 * of typing the raw string.
 */
namespace Assets.Scripts.NakamaDir
{
    /// <summary>
    /// Known IDs of shop scripts.
    /// </summary>
    public static class ShopScript
    {
        public const string GrantUnit       = "grant_unit";
        public const string ExpandGarage    = "expand_garage";
        public const string ExpandWorkshop  = "expand_workshop";
        public const string RepairUnit      = "repair_unit";
        public const string GrantCredits    = "grant_credits";
    }
}
