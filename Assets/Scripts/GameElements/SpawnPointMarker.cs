using System.Collections.Generic;
using Assets.Scripts.MapDefiners;
using UnityEngine;

namespace Assets.Scripts.GameElements
{
	/// <summary>
	/// Маркер точки появления юнитов игрока/ИИ на карте.
	/// На сцене выделяем пул клеток, из которых можно спавнить юнитов этой команды,
	/// и вешаем на объект этот компонент.
	/// </summary>
	public class SpawnPointMarker : MonoBehaviour
	{
		[Tooltip("Команда. 0 - neutral")]
		public int teamId;

		[Tooltip("Если true — этим спавном управляет ИИ (компьютер), если false — человек/игрок")]
		public bool isAIControlled = false;

		[Tooltip("Имя/ID игрока (ключ). Например: player-1, player-2, player-3, player-4")]
		public string playerName = "player-1";

		/// <summary>
		/// Null entries are allowed here; FromHexCells skips them.
		/// </summary>
		[Tooltip("Клетки, на которых разрешено появление юнитов данного игрока")]
		public List<HexCell> hexCells = new List<HexCell>();
	}
}
