/*
 * Holds one player's identity, team, color and per-player state, serializable through Netcode and
 * compared by global id. NetworkSerialize carries only client id, global id, name, clan tag, team
 * and color, and every other field stays local to each instance. Clone copies those same fields
 * plus the AI flag and spawn point, and leaves status, connection, surrender and the unit lists at
 * their defaults.
 */
using Assets.Scripts;
using Assets.Scripts.GameEvents;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class PlayerInfo : INetworkSerializable, IEquatable<PlayerInfo>
{
    public string Name;

    public string ClanTag;

    public ulong ClientId;

    public string PlayerGlobalId;

    public int TeamId;

    public int ColorId;

    public PlayerStatus status;    

    public bool IsAI;

    public bool IsConnected = true;

    public bool Surrendered;
    public int SurrenderedAtTurn;

    public List<SelectedUnitInfo> selectedUnits = new();
    public List<PlannedUnit> plannedUnits = new();

    private PlayerSpawnPoint playerSpawnPoint;

    public PlayerInfo()
    {
        Name = "";
        PlayerGlobalId = "";
        ClanTag = "";
        ClientId = 0;
        ColorId = 0;
        TeamId = 0;
    }
    public PlayerInfo(ulong _clientid, string _playerid, string _name, string _clantag)
    {
        Name = _name;
        ClanTag = _clantag;
        ClientId = _clientid;
        PlayerGlobalId = _playerid;
        ColorId = 0;
        TeamId = 0;
    }

    public void setPlayerSpawnPoint(PlayerSpawnPoint playerSpawnPoint)
    {
        this.playerSpawnPoint = playerSpawnPoint;
    }

    public bool haveSpawnPoint()
    {
        return playerSpawnPoint != null;
    }

    public PlayerSpawnPoint getPlayerSpawnPoint()
    {
        return playerSpawnPoint;
    }

    public enum PlayerStatus
    {
        None,
        InitByServer,
        Done
    }

    /// <summary>
    /// Reading and writing both run this same sequence, so the order of these calls is the wire
    /// layout and must match on every peer.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref ClientId);
        serializer.SerializeValue(ref PlayerGlobalId);
        serializer.SerializeValue(ref Name);
        serializer.SerializeValue(ref ClanTag);
        serializer.SerializeValue(ref TeamId);
        serializer.SerializeValue(ref ColorId);
    }

    public PlayerInfo Clone()
    {
        return new PlayerInfo
        {
            Name = Name,
            PlayerGlobalId = PlayerGlobalId,
            ClanTag = ClanTag,
            ClientId = ClientId,
            TeamId = TeamId,
            ColorId = ColorId,
            IsAI = IsAI,
            playerSpawnPoint = playerSpawnPoint
        };
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(PlayerGlobalId);   // как Equals: один игрок — один глобальный id
    }

    /// <summary>
    /// Players with equal PlayerGlobalId count as equal whatever their other fields hold; other
    /// must not be null, since it is dereferenced.
    /// </summary>
    public bool Equals(PlayerInfo other)
    {
        return this.PlayerGlobalId == other.PlayerGlobalId;
    }
}
