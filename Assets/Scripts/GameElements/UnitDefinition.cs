using UnityEngine;
using Assets.Scripts.MapDefiners;

namespace Assets.Scripts.GameElements
{
	/// <summary>
	/// Определение юнита / здания
	/// ScriptableObject
	/// </summary>        
	[CreateAssetMenu(menuName = "Game/Unit Definition", fileName = "UnitDefinition_SO")]
	public class UnitDefinition : ScriptableObject
	{
		[Header("Identity")]
		// Vsegda unikalen!
		public int unitID;

		public string unitName;
		public Sprite icon;

		/// <summary>
		/// Buildings use this prefab too. The only difference from units is that they do not move.
		/// </summary>
		[Header("Prefab")]
		public GameObject prefab;

		/// <summary>
		/// Признак здания
		/// </summary>
		public bool isBuilding = false;

		[Header("Gameplay")]
		/// <summary>
		/// Damage and Repair is off
		/// </summary>
		public bool isImmortal;

		/// <summary>
		///  [Опцинально] Нужно лишь для отображения количества здоровья. Не является залогом этого количества реального
		/// </summary>
		public int maxHealth;
		
		[Header("Editor")] // Для удобства в Редакторе, не трогать 0_~
		[TextArea(2, 4)] 
		public string description;
		
		/// <summary>
		/// These defaults apply to every new asset until changed in the inspector: it counts toward
		/// victory, it is listed in the shop, and it sees 4 cells.
		/// </summary>
		[Header("Base Definitions")] // - Базовые определения
        /// <summary>
        /// Признак невикторины при гибели. Важные юнит/здание гибели на гибель игрока и поражении в партии.
        /// Определяется опциональным условием партии. Если все возможные условия выполняются,
        /// ... и не выполнятся хоть одно другое, но все важные юниты игрока противника, то побеждает и игрок. 
        /// </summary>
        public bool isImportantToWin = true;

        /// <summary>
        /// Флажок показа на панели создании юнитов данного типа. Скорее для определенных условий партии
        /// </summary>
        public bool unitInShop = true;

        /// <summary>
        /// Дальность видимости в клетках при размещении и "сразу-ходу" на клетке
        /// </summary>
        public int visibilityRadius = 4;
	}
}
