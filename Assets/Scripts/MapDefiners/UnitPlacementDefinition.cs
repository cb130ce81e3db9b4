/*
 * Serializable record holding one unit's ID, grid coordinates, health values and player ID.
 */
using System;
using UnityEngine;

[Serializable]
public class UnitPlacementDefinition
{
    public int unitID;

    public Vector2Int locationCoords;

    public int healthType;
    public int maxHealth;
    public int currentHealth;
    public int playerID;
}
