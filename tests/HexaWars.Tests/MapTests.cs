/*
 * Loads map scenes through Bootstrap from the map server and checks the results: the hex grid,
 * spawn zones, unit limit, unit placements and the address rewriting the loader installs into
 * Addressables. Each load runs in a client that is also started as a network server at the map
 * loading stage. RunUntil is the frame pump that other test classes use too; it steps the engine
 * while downloads run on other threads. LoadMap listens to the debug log only during the load and
 * returns its lines, so a test can look for stage completion or the loader's error. Each test
 * calls LoadMap or StartClient before reading singletons such as Bootstrap.Instance or
 * HexGridManagerRuntime.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Assets.Scripts;
using Assets.Scripts.Maps;
using Assets.Scripts.MapDefiners;
using HexaWars.Player;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.SceneManagement;
using Xunit;
using static Assets.Scripts.MapDefiners.HexCell;

namespace HexaWars.Tests
{
    public class MapTests
    {
        /// <summary>
        /// The map server URL of a fresh PlayerOptions; the expected download and rewrite paths are
        /// built from it.
        /// </summary>
        internal static string MapsUrl => new PlayerOptions().MapServerUrl;

        // Runs frames until done, giving the downloads (on other threads) real time.
        internal static bool RunUntil(Func<bool> done, int seconds = 20)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            // done is checked before each frame and once more at the end, so a condition met on
            // the last frame still counts. Each frame steps 1/60 s, then a 1 ms sleep lets other
            // threads run.
            while (!done() && DateTime.UtcNow < deadline)
            {
                Engine.Frame(1f / 60f);
                Thread.Sleep(1);
            }
            return done();
        }

        // BootstrapScene with a game server at its map loading stage, then Bootstrap.LoadSelectedMap; frames run
        // until UIScene is loaded or the loader's error is logged. Returns the log.
        internal static List<string> LoadMap(string mapId, string url = "", int maxUnitsPerPlayer = 8)
        {
            StartTests.StartClient();
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetConnectionData("127.0.0.1", 0);
            // StartServer must succeed, because the map load below runs in server mode.
            Assert.True(NetworkManager.Singleton.StartServer());
            ServerStageManager.setStage("MapLoadingStage", PlayerInfo.PlayerStatus.InitByServer);
            // This is the requested limit. Loading then fits it to the map: 20 becomes 8 on
            // TestMap01, and 1 becomes 3 on kidsroom1.
            ServerSettings.Instance.maxUnitsPerPlayer.Value = maxUnitsPerPlayer;
            var log = new List<string>();
            Action<LogType, string> collect = (_, line) => log.Add(line);
            Debug.LogWritten += collect;
            try
            {
                Bootstrap.Instance.LoadSelectedMap(url, mapId);
                // Stops at UIScene or at the loader's error line, whichever comes first, or after
                // RunUntil's 20 seconds; the result is not checked here.
                RunUntil(() => SceneManager.GetSceneByName("UIScene").isLoaded || log.Any(l => l.StartsWith("Error on map loading")));
                // Two more frames run so the work that follows the scene load can finish.
                Engine.RunFrames(2);
            }
            finally { Debug.LogWritten -= collect; }
            return log;
        }

        [Fact]
        public void TestMap01_OnTheServer_BuildsTheGrid_SetsSpawnPointsAndUnitLimit_AndLoadsUIScene()
        {
            List<string> log = LoadMap("TestMap01", maxUnitsPerPlayer: 20);

            ExternalMapLoader.LoadResult map = Bootstrap.Instance.loadedMap;
            Assert.Equal("Test map 01", map.Meta.MapName);
            Assert.Equal("TestMap01/TestMap01", map.ResolvedSceneKeyOrName);
            Assert.True(map.Scene.Scene.isLoaded);
            Assert.Equal("TestMap01", map.Scene.Scene.name);
            Assert.True(SceneManager.GetSceneByName("UIScene").isLoaded);
            Assert.Contains("ServerGameStageComplete called: stage MapLoadingStage", log);
            Assert.NotNull(Terrain.activeTerrain);

            HexGridManagerRuntime grid = HexGridManagerRuntime.Instance;
            Assert.Equal((10, 8, HexMetrics.HexOrientation.FlatTop), (grid.Width, grid.Height, grid.Orientation));
            MapArea area = UnityEngine.Object.FindAnyObjectByType<MapArea>();
            Assert.Equal(80, area.GetComponentsInChildren<HexCellRuntime>().Length);
            // 1.5 × 20 × 9 + 2 × 20 = 270 + 40 = 310, compared to 3 decimal places.
            Assert.Equal(1.5f * 20 * 9 + 2 * 20, area.GetWidth(), 3);
            Assert.Equal(CellPassability.Blocked, grid.GetHexCell(4, 3).passability);
            Assert.Equal(CellPassability.InfantryOnly, grid.GetHexCell(1, 4).passability);
            Assert.Equal(HexMetrics.EdgeDirection.Edge4, grid.GetHexCell(9, 2).slopeDirection);
            Assert.Equal(20f, grid.GetHexCell(9, 3).transform.position.y);
            Assert.Equal((CellPassability.All, HexMetrics.EdgeDirection.None), (grid.GetHexCell(0, 0).passability, grid.GetHexCell(0, 0).slopeDirection));
            Assert.Null(grid.GetHexCell(-1, -1));

            var spawns = ServerGameManager.Instance.spawnPoints;
            // Each spawn is given as name, team id and number of cells.
            Assert.Equal(new[] { ("South", 1, 8), ("North", 2, 8) }, spawns.Select(s => (s.name, s.teamId, s.hexCells.Count)));
            // South's position lies midway between cells (2,0) and (3,1), within 0.001.
            Assert.True((spawns[0].getPosition() - (grid.GetHexCell(2, 0).transform.position + grid.GetHexCell(3, 1).transform.position) / 2).magnitude < 0.001f);
            Assert.Equal(8, ServerSettings.Instance.maxUnitsPerPlayer.Value);   // 20 asked, the smallest zone holds 8
            // Each placement is given as unit id and grid coordinates, in map order.
            Assert.Equal(new[] { (100, 4, 4), (100, 9, 4), (200, 2, 2), (200, 7, 5) },
                map.MapDefinition.placements.Select(p => (p.unitID, p.locationCoords.x, p.locationCoords.y)));
        }

        // The grid manager's instance is not set yet when the map scene has loaded: Bootstrap finds the scene's one.
        [Fact]
        public void KidsRoom_LoadsAPointyTopGrid_WithTheMapsUnitLimit()
        {
            Action<Scene, LoadSceneMode> loaded = (scene, _) =>
            {
                // Scenes other than KidsRoom leave the instance as it is.
                if (scene.name == "KidsRoom") HexGridManagerRuntime.Instance = null;
            };
            SceneManager.sceneLoaded += loaded;
            try { LoadMap("kidsroom1", maxUnitsPerPlayer: 1); }
            finally { SceneManager.sceneLoaded -= loaded; }
            HexGridManagerRuntime grid = HexGridManagerRuntime.Instance;
            Assert.Equal("KidsRoom", Bootstrap.Instance.loadedMap.Scene.Scene.name);
            Assert.Equal((12, 9, HexMetrics.HexOrientation.PointyTop), (grid.Width, grid.Height, grid.Orientation));
            Assert.Equal(HexMetrics.EdgeDirection.Edge3, grid.GetHexCell(3, 8).slopeDirection);
            Assert.Equal(CellPassability.InfantryOnly, grid.GetHexCell(8, 2).passability);
            Assert.Equal(3, ServerSettings.Instance.maxUnitsPerPlayer.Value);   // 1 asked, the map needs 3
        }

        [Fact]
        public void MissingMapId_EndsInTheLoadersError()
        {
            List<string> log = LoadMap("NoSuchMap");
            // The meta file is looked up at MapsUrl/mapId/platform/MapDefinition.json, and its
            // failure ends the load with no map kept.
            Assert.Contains(log, l => l.StartsWith("Error on map loading: Failed to download map meta json: " + MapsUrl + "/NoSuchMap/StandaloneWindows64/MapDefinition.json"));
            Assert.Null(Bootstrap.Instance.loadedMap);
        }

        /// <summary>
        /// A minimal location carrying only an id, used to call the transform directly.
        /// </summary>
        private sealed class Location : IResourceLocation
        {
            public string InternalId { get; set; }
            public string PrimaryKey => InternalId;
        }

        [Fact]
        public void TransformInternalId_PutsTheMapsIdsUnderTheMapServer()
        {
            StartTests.StartClient();
            // the loader installs its transform as it starts loading a map
            Bootstrap.Instance.StartCoroutine(ExternalMapLoader.LoadFromServerByMapIdCoroutine(MapsUrl + "/", "TestMap01", "StandaloneWindows64", null, null));
            string root = MapsUrl + "/TestMap01/StandaloneWindows64/";
            string Rewrite(string id) => Addressables.InternalIdTransformFunc(new Location { InternalId = id });

            // The placeholder base URL is replaced by the map root. Other absolute URLs pass
            // unchanged. Local build paths under aa or the Library addressables folder keep only
            // what follows the platform folder. Paths relative to the map or platform, and bare
            // names, go under the root. Other relative paths and null pass through.
            Assert.Equal(root + "a.json", Rewrite("__MAP_BASE_URL__/TestMap01/StandaloneWindows64/a.json"));
            Assert.Equal("https://cdn.example/a.bundle", Rewrite("https://cdn.example/a.bundle"));
            Assert.Equal(root + "scenes/a.bundle", Rewrite(@"D:\Game\ServerData\aa\StandaloneWindows64\scenes\a.bundle"));
            Assert.Equal(root + "a.bundle", Rewrite("Library/com.unity.addressables/aa/Windows/StandaloneWindows64/a.bundle"));
            Assert.Equal("Library/Other/a.bundle", Rewrite("Library/Other/a.bundle"));
            Assert.Equal(root + "a.bundle", Rewrite("TestMap01/StandaloneWindows64/a.bundle"));
            Assert.Equal(root + "a.bundle", Rewrite("StandaloneWindows64/a.bundle"));
            Assert.Equal(root + "a.bundle", Rewrite("a.bundle"));
            Assert.Equal("other/dir/a.bundle", Rewrite("other/dir/a.bundle"));
            Assert.Null(Rewrite(null));
        }
    }
}
