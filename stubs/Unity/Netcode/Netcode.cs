// Stand-in for Netcode for GameObjects (Unity.Netcode) and its Unity Transport: NetworkManager, NetworkObject,
// NetworkBehaviour, NetworkVariable, RPC attributes and parameters, INetworkSerializable.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    internal static class Pending
    {
        public const string Title = "Netcode stand-in, and players joining a game server from the developer menu";
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }
        public NetworkVariableReadPermission ReadPerm { get; }
        public NetworkVariableWritePermission WritePerm { get; }
    }

    [Serializable]
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;

        [SerializeField]
        private T m_InternalValue;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            m_InternalValue = value;
        }

        public NetworkVariable() : this(default) { }

        public virtual T Value
        {
            get => m_InternalValue;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
                T previous = m_InternalValue;
                m_InternalValue = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        public bool IsReader => throw new NotImplementedException(Pending.Title);
        public bool IsWriter => throw new NotImplementedException(Pending.Title);
        public void SerializeValue(ref ulong value) => throw new NotImplementedException(Pending.Title);
        public void SerializeValue(ref int value) => throw new NotImplementedException(Pending.Title);
        public void SerializeValue(ref byte value) => throw new NotImplementedException(Pending.Title);
        public void SerializeValue(ref bool value) => throw new NotImplementedException(Pending.Title);
        public void SerializeValue(ref float value) => throw new NotImplementedException(Pending.Title);
        public void SerializeValue(ref double value) => throw new NotImplementedException(Pending.Title);
        public void SerializeValue(ref string value) => throw new NotImplementedException(Pending.Title);
    }

    public class NetworkTickSystem
    {
        public event Action Tick;
    }

    public struct NetworkTime
    {
        public double Time { get; internal set; }
    }

    public class NetworkConfig
    {
        public uint TickRate = 30;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public NetworkTickSystem NetworkTickSystem { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => throw new NotImplementedException(Pending.Title);
        public string DisconnectReason { get; private set; } = "";
        public NetworkTime ServerTime => throw new NotImplementedException(Pending.Title);

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        // Unity's NetworkManager keeps itself across scene loads (its DontDestroy option, on by default).
        private void Awake()
        {
            if (Singleton == null) Singleton = this;
            DontDestroyOnLoad(gameObject);
        }

        public bool StartServer() => throw new NotImplementedException(Pending.Title);
        public bool StartClient() => throw new NotImplementedException(Pending.Title);
        public void Shutdown() => throw new NotImplementedException(Pending.Title);
        public void DisconnectClient(ulong clientId) => throw new NotImplementedException(Pending.Title);

        internal void RaiseConnected(ulong id) => OnClientConnectedCallback?.Invoke(id);
        internal void RaiseDisconnected(ulong id) => OnClientDisconnectCallback?.Invoke(id);
    }

    public class NetworkObject : MonoBehaviour
    {
        public delegate bool VisibilityDelegate(ulong clientId);
        public VisibilityDelegate CheckObjectVisibility;
        public bool AlwaysVisible;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }

        public void Spawn(bool destroyWithScene = false) => throw new NotImplementedException(Pending.Title);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => throw new NotImplementedException(Pending.Title);
        public void Despawn(bool destroy = true) => throw new NotImplementedException(Pending.Title);
        public void NetworkShow(ulong clientId) => throw new NotImplementedException(Pending.Title);
        public void NetworkHide(ulong clientId) => throw new NotImplementedException(Pending.Title);
        public bool IsNetworkVisibleTo(ulong clientId) => throw new NotImplementedException(Pending.Title);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkManager != null && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : MonoBehaviour
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }
    }
}

namespace Unity.Collections
{
    // A string of at most 125 UTF-8 bytes, as Unity.Collections' FixedString128Bytes.
    [Serializable]
    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        public const int UTF8MaxLengthInBytes = 125;
        [SerializeField] private string m_Value;

        public FixedString128Bytes(string source)
        {
            m_Value = "";
            if (System.Text.Encoding.UTF8.GetByteCount(source ?? "") > UTF8MaxLengthInBytes)
                throw new ArgumentException($"String '{source}' is too long for FixedString128Bytes.");
            m_Value = source ?? "";
        }

        public bool IsEmpty => string.IsNullOrEmpty(m_Value);
        public int Length => System.Text.Encoding.UTF8.GetByteCount(m_Value ?? "");

        public void CopyFromTruncated(string source)
        {
            source ??= "";
            var sb = new System.Text.StringBuilder();
            int bytes = 0;
            foreach (var rune in source.EnumerateRunes())
            {
                bytes += rune.Utf8SequenceLength;
                if (bytes > UTF8MaxLengthInBytes) break;
                sb.Append(rune.ToString());
            }
            m_Value = sb.ToString();
        }

        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);
        public override string ToString() => m_Value ?? "";
        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString128Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
    }
}
