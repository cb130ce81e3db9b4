/*
 * Bootstrap is a persistent singleton. On launch it gives the player a fresh global id and sends
 * the client to the menu scene. When LoadSelectedMap is called, it downloads a map by id and
 * builds the hex grid from the map's definition. It then sets spawn points, adjusts the unit limit
 * and loads the UI scene on top. WaitForUIScene finishes by reporting the "MapLoadingStage" stage
 * as complete. The isMapLoading flag and loadedMap are shared between the request and its
 * callbacks, which allows only one load at a time and frees the previous map's handles.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.MapDefiners;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Assets.Scripts.GameEvents;

namespace Assets.Scripts
{
    public class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to reach Awake and kept across scene loads; later copies
        /// destroy themselves.
        /// </summary>
        public static Bootstrap Instance { get; private set; } // Синглтон
        [SerializeField] public bool debug = false; // Включение отладочного режима
        [SerializeField] public List<string> argsOverride;
        [SerializeField] private string menuSceneName = "LobbyMenuScene";
        
        /// <summary>
        /// Holds the last successful load result, so its definition and catalog handles can be
        /// released when the next map arrives.
        /// </summary>
        public ExternalMapLoader.LoadResult loadedMap;
        /// <summary>
        /// Set just before the download starts and cleared in both the success and error callbacks,
        /// so a call made during a download is ignored.
        /// </summary>
        private bool isMapLoading = false; // защита от повторной загрузки карты

        // Единственный оставшийся бутстрап-объект.
        private void Awake()
        {
            // Destroy is deferred to the end of the frame, so the rest of Awake, including the
            // NetworkManager lookup, still runs on a duplicate.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }

            // The lookup only logs on failure and keeps nothing, so later code reads
            // NetworkManager.Singleton directly.
            var netManager = FindObjectOfType<NetworkManager>();
            if (netManager == null)
            {
                Debug.LogError("!!!!! NetworkManager not found!");
                return;
            }
        }

        private void Start()
        {
            // Keeps a duplicate that is about to be destroyed from generating an id or loading the
            // menu a second time.
            if (Instance != this) return;

            // В публичной сборке Start сам решает, куда идти: в меню выбора режима.
            ClientManager.InfoAboutMe.PlayerGlobalId = System.Guid.NewGuid().ToString();

            if (debug)
                Debug.LogError("[Bootstrap] debug-режим вырезан из публичной сборки (HEXA_CLIENT_ONLY) — запускаемся обычным клиентом.");

            // Single-mode load replaces the current scenes; this object survives only because of
            // DontDestroyOnLoad.
            SceneManager.LoadSceneAsync(menuSceneName);
        }
        
        IEnumerator WaitForUIScene(AsyncOperation loadOperation, string sceneName)
        {
            // Resumes only after the additive UI scene load has finished.
            yield return loadOperation;

            Scene uiScene = SceneManager.GetSceneByName(sceneName);

            if (!uiScene.IsValid() || !uiScene.isLoaded)
            {
                Debug.LogError("Не удалось загрузить сцену: " + sceneName);
                yield break;
            }

            // Сначала делаем сцену активной
            if (NetworkManager.Singleton.IsServer)
            {
                // A host is both server and client, so it runs this block and the HideAllCells
                // block below.
                SceneManager.SetActiveScene(uiScene);
                // выключаем "туман войны" - только когда не локальный режим
                if(! ServerSettings.Instance.LocalMode)
                    foreach (var cell in HexGridManagerRuntime.Instance.hexMap)
                        cell.SetFog(false);
            }
            
            // скрываем ячейки клиентов
            if (NetworkManager.Singleton.IsClient)
            {
                HexGridManagerRuntime.Instance.HideAllCells();
            }

            // Синхронизируем этапы для всех участников
            if (NetworkManager.Singleton.IsServer)
            {
                // Сервер сам завершает этап загрузки
                ServerStageManager.Instance.ServerGameStageComplete("MapLoadingStage");
            }
            
            // The host is excluded because it has already completed the stage directly as server;
            // only pure clients send the RPC.
            if (NetworkManager.Singleton.IsClient && !NetworkManager.Singleton.IsHost)
            {
                // Клиенты отправляют ServerRpc
                ServerStageManager.Instance.PlayerGameStageCompleteServerRpc("MapLoadingStage");
            }
        }
        
        // Удаляем оставшиеся в сцене карты клетки редактора (HexCell, не являющиеся HexCellRuntime).
        private static void RemoveEditorCellsFromMapScene()
        {
            // Includes inactive objects, so disabled editor cells are found too.
            var cells = FindObjectsByType<Assets.Scripts.MapDefiners.HexCell>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            int removed = 0;
            foreach (var cell in cells)
            {
                // Runtime cells are kept; only plain HexCell objects are destroyed.
                if (cell == null || cell is HexCellRuntime) continue;
                Destroy(cell.gameObject);
                removed++;
            }

            if (removed > 0)
                Debug.LogWarning($"[Bootstrap] в сцене карты приехало {removed} клеток редактора — удалены. " +
                                 "Пометьте объект Grid в карте тегом EditorOnly и пересоберите бандл.");
        }

        // Подгоняем лимит юнитов на игрока под ограничения карты (только на сервере).
        private static void ApplyMapUnitLimitsOnServer(MapDefinition definition)
        {
            var netManager = NetworkManager.Singleton;
            // Returns silently when there is no definition, no settings or no network manager, or
            // when not running as server, so clients never change the limit.
            if (definition == null || ServerSettings.Instance == null || netManager == null || !netManager.IsServer)
                return;

            var options = Assets.Scripts.Maps.MapSpawnOptions.FromDefinition(definition);
            int wanted = ServerSettings.Instance.maxUnitsPerPlayer.Value;
            // Example: with wanted 12 and MaxUnitsPerPlayer 8, the result differs, and the warning
            // branch logs the lowered limit. Any other change is logged as a raise to the map
            // minimum.
            int clamped = options.ClampUnits(wanted);
            if (clamped == wanted)
                return;

            if (wanted > options.MaxUnitsPerPlayer)
                Debug.LogWarning($"[Bootstrap] запрошено {wanted} юнитов на игрока, но в самой тесной точке спавна " +
                                 $"{options.MaxUnitsPerPlayer} ячеек — лимит снижен до {clamped}.");
            else
                Debug.Log($"[Bootstrap] лимит юнитов на игрока поднят до минимума карты: {wanted} → {clamped}.");

            // Written only when clamping changed the value, which avoids a needless network
            // variable update.
            ServerSettings.Instance.maxUnitsPerPlayer.Value = clamped;
        }
        
        // Загружает карту с сервера по mapId; пустые url и mapId берутся из настроек сервера.
        public void LoadSelectedMap(string url = "", string mapId = "")
        {
            if (isMapLoading)
            {
                Debug.LogWarning("[Bootstrap] LoadSelectedMap: загрузка карты уже идёт — повторный вызов проигнорирован.");
                return;
            }
            
            // Empty or whitespace arguments fall back to the server settings.
            if (string.IsNullOrWhiteSpace(url))
                url = ServerSettings.Instance.mapUrl;

            // если mapId не передан — берём его из настроек сервера
            if (string.IsNullOrWhiteSpace(mapId))
                mapId = ServerSettings.Instance.mapId.Value.ToString();
            
            // Checked again after the fallback because the setting's text can be empty too.
            if (string.IsNullOrWhiteSpace(mapId))
            {
                Debug.LogError("[Bootstrap] LoadSelectedMap: не задан mapId (карта не выбрана в лобби / не передан аргумент -map) — загрузка отменена.");
                return;
            }

            string buildTarget = ServerSettings.Instance.mapBuildTarget;

            // Set only after validation, so the early returns above never leave the flag stuck on.
            isMapLoading = true;
            Debug.Log("Loading map: " + mapId + " from: " + url + " (" + buildTarget + ")");
            StartCoroutine(ExternalMapLoader.LoadFromServerByMapIdCoroutine(url, mapId, buildTarget,
                result =>
                {
                    // Cleared first, so an early return later in this callback still allows a new
                    // load.
                    isMapLoading = false;

                    // Если уже была загружена карта - сбрасываем
                    if (loadedMap != null)
                    {
                        // Releases the previous map's handles before loadedMap is overwritten;
                        // otherwise they could no longer be reached.
                        ExternalMapLoader.ReleaseMapDefinition(loadedMap.MapDefinitionHandle);
                        ExternalMapLoader.UnloadExternalCatalog(loadedMap.CatalogHandle);
                    }

                    loadedMap = result;

                    // Делаем сцену карты активной
                    if (result.Scene.Scene.IsValid())
                        SceneManager.SetActiveScene(result.Scene.Scene);
                    // Refreshes ambient lighting for the scene that has just become active.
                    DynamicGI.UpdateEnvironment();
                    GameObject mapAreaObject = GameObject.Find("MapArea");
                    if (mapAreaObject == null)
                    {
                        Debug.LogError("MapArea object not found in the scene!");
                        // Returning here leaves loadedMap set, but no grid is built and the UI
                        // scene is never loaded.
                        return;
                    }
                    
                    // Falls back to a scene search when the static instance is not yet assigned.
                    if (HexGridManagerRuntime.Instance == null)
                    {
                        // Проверяем, есть ли объект в сцене
                        HexGridManagerRuntime.Instance = FindObjectOfType<HexGridManagerRuntime>();
                        if (HexGridManagerRuntime.Instance == null)
                        {
                            Debug.LogError("HexGridManagerRuntime не найден в сцене!");
                            return;
                        }
                        Debug.LogWarning("HexGridManagerRuntime.Instance был null, восстановлен через FindObjectOfType.");
                    }

                    // Editor cells are removed before the grid is generated, so only runtime cells
                    // remain in the map scene.
                    RemoveEditorCellsFromMapScene();
                    // The grid needs areaObject set before GenerateMapFromDefinition runs.
                    HexGridManagerRuntime.Instance.areaObject = mapAreaObject;
                    HexGridManagerRuntime.Instance.GenerateMapFromDefinition(result.MapDefinition);

                    // точки спавна берём из определения карты
                    ServerGameManager.Instance.spawnPoints = PlayerSpawnPoint.GetFromMapDefinition();

                    // лимит юнитов карты — до старта матча (до UI-сцены и старта этапов)
                    ApplyMapUnitLimitsOnServer(result.MapDefinition);

                    string uiSceneName = "UIScene";
                    // The UI scene is loaded additively so the map scene stays loaded under it.
                    StartCoroutine(WaitForUIScene(SceneManager.LoadSceneAsync(uiSceneName, LoadSceneMode.Additive),
                        uiSceneName));
                },
                ex =>
                {
                    // The error path leaves loadedMap as it was, so the previous map stays in
                    // place.
                    isMapLoading = false;
                    Debug.LogError("Error on map loading: " + ex.Message + "\n" + ex.StackTrace);
                }));
        }
    }
}
