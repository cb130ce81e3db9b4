using System;

namespace Assets.Scripts.MapDefiners
{
    // Точка появления в MapMetaDto: имя, команда и число клеток (предел юнитов на игрока).
    [Serializable]
    public class SpawnPointMetaDto
    {
        /// <summary>
        /// Public fields, so JsonUtility can fill them from the map meta file.
        /// </summary>
        public string Name;
        public int TeamId;
        public int CellsQnt;
    }
}
