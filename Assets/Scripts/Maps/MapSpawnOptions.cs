/*
 * Turns a map's spawn points into three parallel lists (names, team ids, cell counts) plus a
 * per-player unit range. It also maps between UI choice text, spawn-point numbers and team ids.
 * FromMeta and FromDefinition fill the lists through AddSpawnPoint and then call FinishUnitLimits.
 * That call must come last because the maximum is derived from the collected cell counts.
 * Spawn-point numbers are 1-based indexes into the lists, and 0 or any out-of-range number means
 * random. BuildChoices puts the random text first, so a choice's list position equals its
 * spawn-point number.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.GameElements;
using Assets.Scripts.MapDefiners;

namespace Assets.Scripts.Maps
{
    /// <summary>
    /// Варианты точек появления карты и пределы числа юнитов на игрока.
    /// Точка появления 0 — случайная, 1..Count — по порядку в Names.
    /// </summary>
    public class MapSpawnOptions
    {
        public const int DefaultMinUnitsPerPlayer = 8;
        public const string RandomOptionText = "Random";

        /// <summary>
        /// Names, TeamIds and CellsQnt are kept the same length and indexed together; within this
        /// class only AddSpawnPoint appends to them.
        /// </summary>
        public List<string> Names { get; private set; } = new List<string>();
        public List<int> TeamIds { get; private set; } = new List<int>();
        public List<int> CellsQnt { get; private set; } = new List<int>();

        public int MinUnitsPerPlayer { get; private set; } = DefaultMinUnitsPerPlayer;
        /// <summary>
        /// Max starts equal to the default minimum, so an object built from null input still has a
        /// usable range of exactly 8 to 8.
        /// </summary>
        public int MaxUnitsPerPlayer { get; private set; } = DefaultMinUnitsPerPlayer;

        /// <summary>
        /// Set only when the entries came from the map's own spawn-point list rather than generated
        /// placeholders.
        /// </summary>
        public bool FromMapDefinition { get; private set; }

        /// <summary>
        /// Keeps the lower bound from exceeding the upper one. With a minimum of 8 and a smallest
        /// spawn area of 5 cells, MinUnits is 5, so ClampUnits returns 5 for any input.
        /// </summary>
        public int MinUnits => Math.Min(MinUnitsPerPlayer, MaxUnitsPerPlayer);

        public int Count => Names.Count;

        public static MapSpawnOptions FromMeta(MapMetaDto meta)
        {
            var options = new MapSpawnOptions();
            if (meta == null)
            {
                return options;
            }

            // Without listed points, the map gets MaxPlayers placeholder entries (2 if unset).
            // Each is named "Spawn n" with team n and zero cells, so MaxUnitsPerPlayer falls back
            // to the minimum.
            if (meta.SpawnPoints != null && meta.SpawnPoints.Count > 0)
            {
                options.FromMapDefinition = true;
                for (int index = 0; index < meta.SpawnPoints.Count; index++)
                {
                    // A null entry still takes its slot, so list positions keep matching the map's
                    // spawn-point order.
                    var point = meta.SpawnPoints[index];
                    options.AddSpawnPoint(
                        point != null ? point.Name : null,
                        point != null ? point.TeamId : 0,
                        point != null ? point.CellsQnt : 0,
                        index);
                }
            }
            else
            {
                int players = meta.MaxPlayers > 0 ? meta.MaxPlayers : 2;
                for (int index = 0; index < players; index++)
                {
                    options.AddSpawnPoint(null, 0, 0, index);
                }
            }

            options.FinishUnitLimits(meta.MinUnitsPerPlayer);
            return options;
        }

        public static MapSpawnOptions FromDefinition(MapDefinition definition)
        {
            var options = new MapSpawnOptions();
            if (definition == null)
            {
                return options;
            }

            // Unlike FromMeta, a definition without spawn points gets no placeholder entries,
            // leaving BuildChoices with only the random option.
            if (definition.SpawnPoints != null && definition.SpawnPoints.Count > 0)
            {
                options.FromMapDefinition = true;
                for (int index = 0; index < definition.SpawnPoints.Count; index++)
                {
                    SpawnPointDefinition point = definition.SpawnPoints[index];
                    // The number of hex cells in the spawn area, which later becomes the candidate
                    // upper bound for units per player.
                    int cells = point != null && point.hexCells != null ? point.hexCells.Count : 0;
                    options.AddSpawnPoint(
                        point != null ? point.name : null,
                        point != null ? point.teamId : 0,
                        cells,
                        index);
                }
            }

            options.FinishUnitLimits(definition.MinUnitsPerPlayer);
            return options;
        }

        private void AddSpawnPoint(string name, int teamId, int cellsQnt, int index)
        {
            // A blank name becomes "Spawn n" with n = index + 1, and a repeated name gets " #n"
            // appended so TextToSpawnPoint, which looks up by text, can tell entries apart.
            // Example: two points named "North" at indexes 0 and 1 become "North" and "North #2".
            string displayName = string.IsNullOrWhiteSpace(name)
                ? string.Format("Spawn {0}", index + 1)
                : name.Trim();
            if (Names.Contains(displayName))
            {
                displayName = string.Format("{0} #{1}", displayName, index + 1);
            }

            Names.Add(displayName);
            // A team id of 0 or less is replaced by the 1-based index, so each point without a
            // team forms its own team.
            TeamIds.Add(teamId > 0 ? teamId : index + 1);
            CellsQnt.Add(cellsQnt);
        }

        private void FinishUnitLimits(int mapMinUnits)
        {
            // A map minimum of 0 or less means the default of 8 applies.
            MinUnitsPerPlayer = mapMinUnits > 0 ? mapMinUnits : DefaultMinUnitsPerPlayer;
            MaxUnitsPerPlayer = CalcMaxUnits(CellsQnt, MinUnitsPerPlayer);
        }

        /// Наименьшее ненулевое число клеток среди точек; если таких нет — minUnits.
        private static int CalcMaxUnits(List<int> cellsQnt, int minUnits)
        {
            // int.MaxValue marks that nothing has been found yet. For example, cell counts {0, 12,
            // 9} give 9, while {0, 0} give back minUnits.
            int smallest = int.MaxValue;
            foreach (int cells in cellsQnt)
            {
                if (cells > 0 && cells < smallest)
                {
                    smallest = cells;
                }
            }

            return smallest == int.MaxValue ? minUnits : smallest;
        }

        public int ClampUnits(int value)
        {
            // Clamps into the range from MinUnits to MaxUnitsPerPlayer. With a range of 8 to 12,
            // inputs 0 and 5 give 8, 20 gives 12, and 10 stays 10.
            if (value <= 0 || value < MinUnits)
            {
                return MinUnits;
            }

            if (value > MaxUnitsPerPlayer)
            {
                return MaxUnitsPerPlayer;
            }

            return value;
        }

        public List<string> BuildChoices()
        {
            var choices = new List<string>(Names.Count + 1) { RandomOptionText };
            choices.AddRange(Names);
            return choices;
        }

        public string SpawnPointToText(int spawnPoint)
        {
            // Spawn point n maps to Names[n - 1]; 0, negatives and numbers past the end all
            // display as the random option.
            int index = spawnPoint - 1;
            return index >= 0 && index < Names.Count ? Names[index] : RandomOptionText;
        }

        public int TextToSpawnPoint(string text)
        {
            // Empty or unknown text maps to 0, the random spawn point. That includes the random
            // option text itself, unless a spawn point carries the same name.
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            int index = Names.IndexOf(text);
            return index < 0 ? 0 : index + 1;
        }

        public int SpawnPointToTeamId(int spawnPoint)
        {
            // Random or out-of-range spawn points give team 0, a value AddSpawnPoint never stores,
            // so 0 means no fixed team.
            int index = spawnPoint - 1;
            return index >= 0 && index < TeamIds.Count ? TeamIds[index] : 0;
        }
    }
}
