/*
 * Runtime state of one map cell: the unit standing on it, per-team visibility counters, attached
 * effect objects and an event carrying the cell. Passability checks decide which units may enter.
 * Visibility checks ignore the counters entirely when fog of war is turned off in the server
 * settings.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.MapDefiners;
using Assets.Scripts.Units;
using UnityEngine;

public class HexCellRuntime : HexCell
{
    public UnitData unitData;
		
    [SerializeField] public OnUnitInCellEvent OnUnitInCell = new OnUnitInCellEvent();
    /// <summary>
    /// A team sees the cell only while its count is above zero; a missing key means not visible.
    /// </summary>
    public Dictionary<int, int> visibleForTeams = new Dictionary<int, int>(); // TeamId and how many units can see it
    public List<SomeNetworkObject> effects = new List<SomeNetworkObject>();
    
    public class OnUnitInCellEvent: UnityEngine.Events.UnityEvent<HexCellRuntime>
    {
		
    }
    protected void Awake()
    {
        isBorderVisible = false;
    }

    public bool IsPassableFor(UnitData unit)
    {
        if (passability == CellPassability.Blocked)
            return false;

        if (passability == CellPassability.All)
            return true;

        // InfantryOnly admits only SoldierSquad units, and any passability value other than
        // Blocked or All returns false.
        return passability == CellPassability.InfantryOnly && unit is SoldierSquad;
    }

    public bool ContainEffect(string effectName)
    {
        return GetEffect(effectName) != null;
    }

    /// <summary>
    /// Scans backwards so null entries can be removed during the loop without skipping elements.
    /// When several effects share a name, the most recently added one is returned.
    /// </summary>
    public SomeNetworkObject GetEffect(string effectName)
    {
        for (int i = effects.Count - 1; i >= 0; i--)
        {
            SomeNetworkObject effect = effects[i];
            if (effect == null)
            {
                effects.RemoveAt(i);
                continue;
            }
            if (effect.objectName == effectName)
                return effect;
        }

        return null;
    }

    /// <summary>
    /// Null and already-present effects are ignored, so each effect appears at most once.
    /// </summary>
    public void AddEffect(SomeNetworkObject effect)
    {
        if (effect != null && !effects.Contains(effect))
            effects.Add(effect);
    }

    public void RemoveEffect(SomeNetworkObject effect)
    {
        effects.Remove(effect);
    }

    /// <summary>
    /// InfantryOnly cells count as free here whatever unit would enter.
    /// </summary>
    public bool isFree()
    {
        return passability != CellPassability.Blocked && unitData == null;
    }

    public bool isVisibleForPlayer(PlayerInfo _player)
    {
        if (!ServerSettings.Instance.FogOfWar.Value)
            return true;
        return visibleForTeams.ContainsKey(_player.TeamId) && visibleForTeams[_player.TeamId] > 0;
    }

    public bool isVisibleForTeam(int teamId)
    {
        if (!ServerSettings.Instance.FogOfWar.Value)
            return true;
        return visibleForTeams.ContainsKey(teamId) && visibleForTeams[teamId] > 0;
    }
}
