/*
 * Plain [Serializable] data holders for unit commands; NetworkCommandList bundles a list of them
 * so a whole batch serializes as one object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class NetworkCommand
{
    public string CommandType;
    public Vector2Int TargetCoordinates;
    public List<Vector2Int> way;
    public int Cost;
    public bool HaveTarget;
    public ulong UnitNetworkId;
}

[Serializable]
public class NetworkCommandList
{
    public List<NetworkCommand> commands;

    public NetworkCommandList(List<NetworkCommand> list)
    {
        commands = list;
    }
}
