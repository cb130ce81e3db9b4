// The scene of a map (what a map's Addressables scene holds), registered under the name its catalog gives.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HexaWars.Player
{
    public static class MapScenes
    {
        // The scenes that the maps' scene files name (maps/<mapId>/<buildTarget>/*.scene.json), each with the
        // size of its terrain, which lies under the whole grid of the map's definition.
        private static readonly (string Name, Vector3 TerrainSize)[] Maps =
        {
            ("TestMap01", new Vector3(370f, 100f, 360f)),
            ("KidsRoom", new Vector3(500f, 100f, 340f)),
        };

        public static void Register(PlayerOptions options)
        {
            foreach (var (name, terrainSize) in Maps)
                SceneManager.RegisterScene(name, _ => Build(terrainSize));
        }

        // The terrain, "MapArea" (Bootstrap builds the cells under it) and the grid manager.
        private static void Build(Vector3 terrainSize)
        {
            var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("Terrain") };
            terrain.transform.position = new Vector3(-40f, 0f, -40f);
            terrain.AddComponent<Terrain>().terrainData.size = terrainSize;
            new GameObject("MapArea").AddComponent<MapArea>();
            new GameObject("HexGrid").AddComponent<HexGridManagerRuntime>();
        }
    }
}
