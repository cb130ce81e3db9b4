// The scene of a map (what a map's Addressables scene holds), registered under the name its catalog gives.
namespace HexaWars.Player
{
    public static class MapScenes
    {
        public static void Register(PlayerOptions options)
        {
        }
    }
}
