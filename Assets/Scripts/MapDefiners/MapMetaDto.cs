/*
 * Holds map metadata (ids, scene name and address, player limits, size and spawn points) and
 * parses it from JSON text or from a file on disk. LoadFromJsonFile reads the file and passes the
 * text to FromJson. FromJson deserializes with JsonUtility and then replaces null strings and a
 * null spawn list with empty values. Both methods return false and leave dto null on every failure
 * path, logging a warning when an exception is caught, so callers can rely on the bool alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Assets.Scripts.MapDefiners
{
	[Serializable]
    public class MapMetaDto
    {
        public string MapId;
        public string MapName;
        public string StartSceneName;
        public string StartSceneAddress;
        public int MaxPlayers;
        public int MinUnitsPerPlayer;
        public string Description;

        // Optional: path to a preview image on disk
        public string PreviewImagePath;

        public int Width;
        public int Height;

        public List<SpawnPointMetaDto> SpawnPoints = new List<SpawnPointMetaDto>();

        /// <summary>
        /// Null strings become empty ones, and the preview path always starts empty. Width, Height
        /// and SpawnPoints keep their field initializers.
        /// </summary>
        public MapMetaDto(string mapId, string mapName, string startSceneName, string startSceneAddress,
            int maxPlayers, int minUnitsPerPlayer, string description)
        {
            MapId = mapId ?? "";
            MapName = mapName ?? "";
            StartSceneName = startSceneName ?? "";
            StartSceneAddress = startSceneAddress ?? "";
            MaxPlayers = maxPlayers;
            MinUnitsPerPlayer = minUnitsPerPlayer;
            Description = description ?? "";
            PreviewImagePath = "";
        }

        public override string ToString()
        {
            return MapName;
        }

        public static bool FromJson(string json, out MapMetaDto dto)
        {
            dto = null;
            // Null, empty or whitespace-only text fails without attempting to parse.
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                dto = JsonUtility.FromJson<MapMetaDto>(json);
                if (dto == null)
                {
                    return false;
                }

                // Normalize nulls (JsonUtility may leave null strings/lists)
                dto.MapId = dto.MapId ?? "";
                dto.MapName = dto.MapName ?? "";
                dto.StartSceneName = dto.StartSceneName ?? "";
                dto.StartSceneAddress = dto.StartSceneAddress ?? "";
                dto.Description = dto.Description ?? "";
                dto.PreviewImagePath = dto.PreviewImagePath ?? "";
                // JsonUtility may leave the list null; replacing it lets the loop below and
                // callers iterate without null checks.
                dto.SpawnPoints = dto.SpawnPoints ?? new List<SpawnPointMetaDto>();

                foreach (SpawnPointMetaDto spawnPoint in dto.SpawnPoints)
                {
                    // Null entries stay in the list; only non-null ones get their Name normalized.
                    if (spawnPoint != null)
                    {
                        spawnPoint.Name = spawnPoint.Name ?? "";
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"MapMetaDto.FromJson: failed to parse json: {ex.Message}");
                dto = null;
                return false;
            }
        }

        public static bool LoadFromJsonFile(string fullPath, out MapMetaDto dto)
        {
            dto = null;
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return false;
            }

            try
            {
                // A missing file returns false without logging; only exceptions from the existence
                // check, the read or the parse path are logged here.
                if (!File.Exists(fullPath))
                {
                    return false;
                }

                string json = File.ReadAllText(fullPath);
                return FromJson(json, out dto);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"MapMetaDto.LoadFromJsonFile: failed to read '{fullPath}': {ex.Message}");
                dto = null;
                return false;
            }
        }
    }
}
