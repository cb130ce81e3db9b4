using UnityEngine;

namespace Assets.Scripts.GameElements
{
	/// <summary>
	/// База юнитов и зданий. Юнитами считаются и здания тоже. Просто нет передвижения
	/// База содержит префабы/спрайты для дальнейшего появления внезапно в мире в виде Юнита
	/// </summary>        
	[CreateAssetMenu(menuName = "Game/Unit Database", fileName = "UnitDatabase_SO")]
	public class UnitDatabase : ScriptableObject
	{
		/// <summary>
		/// Entries are kept in asset order; nothing here checks that unitID values are unique.
		/// </summary>
		public UnitDefinition[] units;
	}
}
