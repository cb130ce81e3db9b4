/*
 * Serializable spawn-area data: FromHexCells stores a name and each non-null cell's offset
 * coordinates instead of HexCell references.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.MapDefiners;

namespace Assets.Scripts.GameElements
{
	[Serializable]
	public class SpawnPointDefinition
	{
		public string name;

		public List<UnityEngine.Vector2Int> hexCells = new List<UnityEngine.Vector2Int>();
		
		public int teamId;
		public bool isAIControlled;
		
		public SpawnPointDefinition()
		{
		}

		public static SpawnPointDefinition FromHexCells(string name, IEnumerable<HexCell> cells)
		{
			var dto = new SpawnPointDefinition { name = string.IsNullOrWhiteSpace(name) ? string.Empty : name };

			// A null cell sequence yields a definition with an empty cell list.
			if (cells == null) return dto;

			foreach (HexCell cell in cells)
			{
				if (cell != null)
				{
					dto.hexCells.Add(cell.OffsetCoordinates);
				}
			}

			return dto;
		}
	}
}
