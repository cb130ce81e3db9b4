using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.Units
{
    /// <summary>
    /// Adds no members of its own; everything comes from UnitData.
    /// </summary>
    public class Building : UnitData
    {
        //Building has no specific sets
    }

}
