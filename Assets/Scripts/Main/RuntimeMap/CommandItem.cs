/*
 * Holds one unit order and converts it to and from the NetworkCommand form sent over Netcode.
 * ToNetworkCommand stores the command component's assembly-qualified type name and the cells as
 * offset coordinates. BuildFromNetworkCommand reverses this: it finds the spawned object by
 * network id and resolves the type name through a reflection cache. It then picks the matching
 * UnitCommand component on that unit and looks up cells in the runtime hex grid.
 * GetUnitDataFromNetworkCommand attaches the rebuilt item to the unit.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Assets.Scripts.UnitCommands;
using Assets.Scripts.Units;


public class CommandItem
{
    public int Cost = 1;
    /// <summary>
    /// A component instance on the unit; only its runtime type goes over the network.
    /// </summary>
    public UnitCommand CommandType;
    public bool HaveTarget = true;
    public HexCellRuntime TargetCell;
    public string source = "";
    public List<HexCellRuntime> way;
    public OptionClass options; //options of between - like take or not take container in ZoneActionInstantly 

    /// <summary>
    /// Built on first lookup and shared by all callers for the rest of the run; each concrete
    /// command type is stored under both its assembly-qualified name and its full name.
    /// </summary>
    private static Dictionary<string, System.Type> knownCommandTypes;

    public NetworkCommand ToNetworkCommand(ulong unitNetworkId)
    {
        NetworkCommand command = new()
        {
            CommandType = CommandType.GetType().AssemblyQualifiedName,
            HaveTarget = HaveTarget,
            Cost = Cost,
            UnitNetworkId = unitNetworkId
        };

        // When there is no target, TargetCoordinates keeps its default value.
        if (HaveTarget && TargetCell != null)
        {
            command.TargetCoordinates = TargetCell.OffsetCoordinates;

        }

        // An empty path is sent as null, so the rebuilt item gets a null way rather than an empty
        // list.
        if (way != null && way.Count > 0)
        {
            command.way = new List<Vector2Int>();
            foreach (var cell in way)
            {
                command.way.Add(cell.OffsetCoordinates);
            }
        }

        return command;
    }

    /// <summary>
    /// Prefers an exact type match; otherwise it returns the first component assignable to the
    /// type, so asking for a base type gives the first derived command found. Null entries are
    /// skipped.
    /// </summary>
    public static UnitCommand FindCommandComponent(UnitData unitData, System.Type type)
    {
        if (unitData == null || type == null)
        {
            return null;
        }

        UnitCommand assignableComponent = null;
        foreach (UnitCommand component in unitData.GetComponents<UnitCommand>())
        {
            if (component == null)
            {
                continue;
            }

            if (component.GetType() == type)
            {
                return component;
            }

            if (assignableComponent == null && type.IsAssignableFrom(component.GetType()))
            {
                assignableComponent = component;
            }
        }

        return assignableComponent;
    }

    public static System.Type ResolveCommandType(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            return null;
        }

        if (knownCommandTypes == null)
        {
            knownCommandTypes = new Dictionary<string, System.Type>();
            foreach (System.Type type in typeof(UnitCommand).Assembly.GetTypes())
            {
                // Abstract types are left out, because the lookup must end on a concrete component
                // type.
                if (typeof(UnitCommand).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    knownCommandTypes[type.AssemblyQualifiedName] = type;
                    knownCommandTypes[type.FullName] = type;
                }
            }
        }

        // An unknown name leaves resolvedType null.
        knownCommandTypes.TryGetValue(typeName, out System.Type resolvedType);
        return resolvedType;
    }

    public static UnitData GetUnitDataFromNetworkCommand(NetworkCommand command)
    {
        CommandItem commandItem = BuildFromNetworkCommand(command, out UnitData unitData);
        if (commandItem == null)
        {
            return null;
        }

        // Any command item the unit held before is replaced.
        unitData.commandItem = commandItem;

        return unitData;
    }

    public static CommandItem BuildFromNetworkCommand(NetworkCommand command, out UnitData unitData)
    {
        unitData = null;

        // A missing id leaves networkUnit null, which is logged below.
        NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(command.UnitNetworkId, out NetworkObject networkUnit);
        if (networkUnit == null)
        {
            Debug.LogError("Can not find unit by ObjNetwID: " + command.UnitNetworkId);
            return null;
        }

        unitData = networkUnit.GetComponent<UnitData>();
        if (unitData == null)
        {
            Debug.LogError("Can not find UnitData for ObjNetwID: " + command.UnitNetworkId);
            return null;
        }

        System.Type commandType = ResolveCommandType(command.CommandType);
        if (commandType == null)
        {
            Debug.LogError("Can not receive type: " + command.CommandType);
            return null;
         }

        UnitCommand uCommand = FindCommandComponent(unitData, commandType);
        if (uCommand == null)
        {
            Debug.LogError("Component " + command.CommandType + " not found");
           return null;
        }

        // options is not part of the network form and stays null here; source marks the order as
        // coming from a player.
        return new CommandItem
        {
            CommandType = uCommand,
            TargetCell = command.HaveTarget
                ? HexGridManagerRuntime.Instance.GetHexCell(command.TargetCoordinates)
                : null,
            Cost = command.Cost,
            HaveTarget = command.HaveTarget,
            way = command.way != null
                ? command.way.ConvertAll(coord => HexGridManagerRuntime.Instance.GetHexCell(coord))
                : null,
            source = "player"
        };
    }

    /// <summary>
    /// The path list is copied, but the cells, the command component and the target are shared.
    /// Options are cloned, or replaced by a new OptionClass when null, so a clone always has
    /// options.
    /// </summary>
    public CommandItem Clone()
    {
        return new CommandItem
        {
            CommandType = CommandType,
            TargetCell = TargetCell,
            Cost = Cost,
            HaveTarget = HaveTarget,
            way = way != null ? new List<HexCellRuntime>(way) : null,
            options = options != null ? options.Clone() : new OptionClass(),
            source = source
        };
    }
}
