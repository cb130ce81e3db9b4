using System.Collections.Generic;
using Assets.Scripts.GameElements;
using UnityEngine;

namespace Assets.Scripts.MapDefiners
{
    /// <summary>
    /// Определение карты: сетка клеток, точки появления и юниты карты.
    /// Лежит в Addressables карты; читается JsonUtility (только публичные поля).
    /// </summary>
    [CreateAssetMenu(menuName = "Game/Map Definition", fileName = "MapDefinition")]
    public class MapDefinition : ScriptableObject
    {
        /// <summary>
        /// Public fields only, because JsonUtility reads nothing else.
        /// </summary>
        public List<SpawnPointDefinition> SpawnPoints = new List<SpawnPointDefinition>();
        public int MinUnitsPerPlayer;

        // Сетка: x в [0, width), z в [0, height); координаты - как в HexMetrics.
        public int width;
        public int height;
        public float hexSize = 1f;
        public HexMetrics.HexOrientation orientation = HexMetrics.HexOrientation.FlatTop;

        // Клетки с их высотой, склоном и проходимостью; не указанная клетка - ровная и проходимая (как по умолчанию в HexCell).
        // В JSON перечисления - числами: SlopeDirection -1 = ровная, Passability 0 = Blocked, 1 = All, 2 = InfantryOnly.
        public List<HexCellDefinition> cells = new List<HexCellDefinition>();

        // Юниты и здания самой карты.
        public List<UnitPlacementDefinition> placements = new List<UnitPlacementDefinition>();

        // Имя файла с MapMetaDto рядом с catalog.json: {mapUrl}/{mapId}/{buildTarget}/MapDefinition.json
        public static string GetMetaJsonFileName()
        {
            // A fixed name: every map's meta file has it, and only the folder path differs.
            return "MapDefinition.json";
        }

        // Адреса в каталоге карты: "{contentMapId}/{sceneName}" и "{contentMapId}/MapDefinition".
        public static string GetSceneAddress(string contentMapId, string sceneName)
        {
            // Plain concatenation: "TestMap01" and "Main" give "TestMap01/Main". A trailing '/' on
            // the id would double the separator.
            return contentMapId + "/" + sceneName;
        }

        public static string GetMapDefinitionAddress(string contentMapId)
        {
            // Same prefix as GetSceneAddress, so both assets sit under one map id; e.g.
            // "kidsroom1/MapDefinition".
            return contentMapId + "/MapDefinition";
        }
    }
}
