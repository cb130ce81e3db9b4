// Stand-in for Netcode for GameObjects (Unity.Netcode) and its Unity Transport: NetworkManager (server and
// client over the TCP transport of Transport.cs, messages handled in the frame loop, ticks, server time),
// NetworkObject (in-scene objects matched by their path, prefab instances spawned on the clients, per-client
// visibility), NetworkBehaviour, NetworkVariable (server writes reach the clients that see the object) and
// RPCs: stubs/NetcodeWeaver puts a call to NetworkBehaviour.__RpcIntercept at the top of each [ServerRpc] and
// [ClientRpc] method, and the call sends it instead of running it where Netcode would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour m_Behaviour;

        protected NetworkVariableBase(NetworkVariableWritePermission writePerm)
        {
            WritePerm = writePerm;
        }
        public NetworkVariableWritePermission WritePerm { get; }

        internal abstract void WriteValue(BinaryWriter writer);
        internal abstract void ReadValue(BinaryReader reader, bool notify);

        internal bool CanWrite(ulong clientId) =>
            WritePerm == NetworkVariableWritePermission.Server ? clientId == NetworkManager.ServerClientId : clientId == m_Behaviour.OwnerClientId;
    }

    [Serializable]
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;

        [SerializeField]
        private T m_InternalValue;

        /// <summary>
        /// readPerm is ignored in this stub, so every observer of the object receives the value,
        /// whereas Netcode sends a variable readable by Owner only to its owner.
        /// </summary>
        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(writePerm)
        {
            m_InternalValue = value;
        }

        public NetworkVariable() : this(default) { }

        public virtual T Value
        {
            get => m_InternalValue;
            set
            {
                bool spawned = m_Behaviour != null && m_Behaviour.IsSpawned;
                if (spawned && !CanWrite(m_Behaviour.NetworkManager.LocalClientId))
                    throw new InvalidOperationException("Client is not allowed to write to this NetworkVariable");
                if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
                T previous = m_InternalValue;
                m_InternalValue = value;
                if (spawned) m_Behaviour.NetworkManager.MarkDirty(this);
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override void WriteValue(BinaryWriter writer) => NetCodec.Write(writer, typeof(T), m_InternalValue);

        internal override void ReadValue(BinaryReader reader, bool notify)
        {
            var value = (T)NetCodec.Read(reader, typeof(T));
            if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
            T previous = m_InternalValue;
            m_InternalValue = value;
            if (notify) OnValueChanged?.Invoke(previous, value);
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

    public class VisibilityChangeException : Exception
    {
        public VisibilityChangeException(string message) : base(message) { }
    }

    public class NetworkTickSystem
    {
        public event Action Tick;
        internal void RaiseTick() => Tick?.Invoke();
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

    internal enum MessageType : byte { Approved = 1, Spawn, Despawn, Variable, Rpc, Reason, Synced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public NetworkTickSystem NetworkTickSystem { get; private set; } = new NetworkTickSystem();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        /// <summary>
        /// IsHost is always false in this stub, since there is no StartHost and Begin makes
        /// IsServer and IsClient exclusive; in Netcode a host is both server and client.
        /// </summary>
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";

        public IReadOnlyList<ulong> ConnectedClientsIds =>
            IsServer ? m_Clients.Keys.OrderBy(id => id).ToList() : IsConnectedClient ? new List<ulong> { LocalClientId } : new List<ulong>();

        public NetworkTime ServerTime => new NetworkTime { Time = IsListening ? Time.timeAsDouble + m_TimeOffset : 0 };

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>
        /// Prefabs are keyed by GameObject name, so a second prefab with the same name replaces the
        /// first; Netcode identifies network prefabs by their GlobalObjectIdHash instead.
        /// </summary>
        private readonly Dictionary<string, GameObject> m_Prefabs = new Dictionary<string, GameObject>();
        private readonly Dictionary<ulong, Connection> m_Clients = new Dictionary<ulong, Connection>();
        private readonly List<NetworkVariableBase> m_Dirty = new List<NetworkVariableBase>();
        private readonly List<(string path, byte[] message)> m_PendingInScene = new List<(string, byte[])>();
        private Transport m_Transport;
        private Connection m_ServerConnection;
        private ulong m_NextClientId = 1;
        private ulong m_NextObjectId = 1;
        private double m_TimeOffset;
        private float m_TickAccumulator;
        private bool m_Leaving;

        // Unity's NetworkManager keeps itself across scene loads (its DontDestroy option, on by default).
        private void Awake()
        {
            if (Singleton == null) Singleton = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        // The prefabs that Spawn may instantiate on the clients, as NetworkManager's prefab list holds them.
        public void AddNetworkPrefab(GameObject prefab) => m_Prefabs[prefab.name] = prefab;

        private UnityTransport.ConnectionAddressData Address => GetComponent<UnityTransport>()?.ConnectionData ?? default;

        public bool StartServer()
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start Server while an instance is already running");
                return false;
            }
            var transport = new Transport();
            try { transport.Listen(Address.ServerListenAddress ?? Address.Address, Address.Port); }
            catch (SocketException e)
            {
                Debug.LogError($"[Netcode] Server failed to bind to port {Address.Port}: {e.Message}");
                return false;
            }
            Begin(transport, server: true);
            m_TimeOffset = -Time.timeAsDouble;
            foreach (NetworkObject no in InSceneObjects()) no.SpawnInternal(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start Client while an instance is already running");
                return false;
            }
            var transport = new Transport();
            Begin(transport, server: false);
            transport.Connect(Address.Address, Address.Port);
            return true;
        }

        private void Begin(Transport transport, bool server)
        {
            m_Transport = transport;
            IsServer = server;
            IsClient = !server;
            IsListening = true;
            IsConnectedClient = false;
            LocalClientId = server ? ServerClientId : 0;
            DisconnectReason = "";
            m_Leaving = false;
            m_TickAccumulator = 0f;
            NetworkTickSystem = new NetworkTickSystem();
            Engine.BeforeUpdate += OnFrame;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Shutdown tears everything down at once in this stub, whereas Netcode's Shutdown only
        /// marks ShutdownInProgress and finishes the shutdown later in the frame.
        /// </summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            bool wasConnectedClient = IsClient && IsConnectedClient;
            Engine.BeforeUpdate -= OnFrame;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            m_Leaving = true;
            foreach (Connection c in m_Clients.Values.ToList()) c.Close();
            m_ServerConnection?.Close();
            m_Transport?.Stop();
            foreach (NetworkObject no in SpawnManager.SpawnedObjects.Values.ToList()) no.DespawnLocally(!no.IsSceneObject);
            SpawnManager.SpawnedObjects.Clear();
            m_Clients.Clear();
            m_Dirty.Clear();
            m_PendingInScene.Clear();
            m_ServerConnection = null;
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            if (wasConnectedClient) OnClientDisconnectCallback?.Invoke(LocalClientId);
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, "");
        public void DisconnectClient(ulong clientId, string reason)
        {
            // A call on a client returns without effect here, whereas Netcode's DisconnectClient
            // throws NotServerException when it is not called on the server.
            if (!IsServer || !m_Clients.TryGetValue(clientId, out Connection c)) return;
            if (!string.IsNullOrEmpty(reason)) c.Send(Message(MessageType.Reason, w => w.Write(reason)));
            c.Close();
        }

        // ---- the frame loop ----
        private void OnFrame()
        {
            int budget = 10000;
            while (budget-- > 0 && IsListening && m_Transport != null && m_Transport.Events.TryDequeue(out TransportEvent e))
            {
                try { Handle(e); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            if (!IsListening) return;
            if (IsClient && m_PendingInScene.Count > 0) RetryPendingInScene();
            m_TickAccumulator += Time.deltaTime;
            float tickLength = 1f / Math.Max(1u, NetworkConfig.TickRate);
            while (IsListening && m_TickAccumulator >= tickLength)
            {
                m_TickAccumulator -= tickLength;
                NetworkTickSystem.RaiseTick();
            }
            SendDirty();
        }

        private void Handle(TransportEvent e)
        {
            if (e.ConnectFailed)
            {
                DisconnectReason = "";
                Debug.LogWarning($"[Netcode] Failed to connect to server {Address.Address}:{Address.Port}");
                LostServer();
                return;
            }
            if (e.Accepted)
            {
                if (IsServer) Approve(e.Connection);
                else m_ServerConnection = e.Connection;
                return;
            }
            if (e.Closed)
            {
                if (IsServer)
                {
                    if (!m_Clients.Remove(e.Connection.ClientId)) return;
                    Debug.Log($"[Netcode] client {e.Connection.ClientId} disconnected");
                    foreach (NetworkObject no in SpawnManager.SpawnedObjects.Values) no.m_Observers.Remove(e.Connection.ClientId);
                    OnClientDisconnectCallback?.Invoke(e.Connection.ClientId);
                }
                else if (e.Connection == m_ServerConnection && !m_Leaving) LostServer();
                return;
            }
            using var reader = new BinaryReader(new MemoryStream(e.Payload));
            var type = (MessageType)reader.ReadByte();
            switch (type)
            {
                case MessageType.Approved:
                    LocalClientId = reader.ReadUInt64();
                    m_TimeOffset = reader.ReadDouble() - Time.timeAsDouble;
                    NetworkConfig.TickRate = reader.ReadUInt32();
                    break;
                case MessageType.Synced:
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case MessageType.Reason:
                    DisconnectReason = reader.ReadString();
                    break;
                case MessageType.Spawn:
                    ReceiveSpawn(e.Payload, reader);
                    break;
                case MessageType.Despawn:
                    if (SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out NetworkObject gone))
                        gone.DespawnLocally(destroy: !gone.IsSceneObject || reader.ReadBoolean());
                    break;
                case MessageType.Variable:
                    ReceiveVariable(reader, e.Connection);
                    break;
                case MessageType.Rpc:
                    ReceiveRpc(reader, IsServer ? e.Connection.ClientId : ServerClientId);
                    break;
            }
        }

        // Shutdown tells a connected client's listeners; a connection that never came up is told here.
        private void LostServer()
        {
            ulong id = LocalClientId;
            bool neverConnected = IsListening && !IsConnectedClient;
            Shutdown();
            if (neverConnected) OnClientDisconnectCallback?.Invoke(id);
        }

        private void Approve(Connection c)
        {
            c.ClientId = m_NextClientId++;
            m_Clients[c.ClientId] = c;
            c.Send(Message(MessageType.Approved, w =>
            {
                w.Write(c.ClientId);
                w.Write(ServerTime.Time);
                w.Write(NetworkConfig.TickRate);
            }));
            foreach (NetworkObject no in SpawnManager.SpawnedObjects.Values.OrderBy(o => o.NetworkObjectId).ToList())
                if (no.CheckObjectVisibility == null || no.CheckObjectVisibility(c.ClientId))
                    no.ShowTo(c.ClientId);
            c.Send(Message(MessageType.Synced, _ => { }));
            Debug.Log($"[Netcode] client {c.ClientId} connected");
            OnClientConnectedCallback?.Invoke(c.ClientId);
        }

        internal static byte[] Message(MessageType type, Action<BinaryWriter> body)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write((byte)type);
                body(w);
            }
            return ms.ToArray();
        }

        internal void SendTo(ulong clientId, byte[] message)
        {
            if (IsServer && m_Clients.TryGetValue(clientId, out Connection c)) c.Send(message);
        }

        internal void SendToServer(byte[] message) => m_ServerConnection?.Send(message);

        // ---- objects ----
        internal ulong NextObjectId() => m_NextObjectId++;

        private IEnumerable<NetworkObject> InSceneObjects() =>
            FindObjectsByType<NetworkObject>(FindObjectsSortMode.InstanceID).Where(o => o.IsSceneObject && !o.IsSpawned);

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (IsServer)
                foreach (NetworkObject no in InSceneObjects()) no.SpawnInternal(ServerClientId);
            else RetryPendingInScene();
        }

        private void ReceiveSpawn(byte[] payload, BinaryReader reader)
        {
            ulong id = reader.ReadUInt64();
            ulong owner = reader.ReadUInt64();
            bool inScene = reader.ReadBoolean();
            string key = reader.ReadString();
            var position = (Vector3)NetCodec.Read(reader, typeof(Vector3));
            var rotation = (Quaternion)NetCodec.Read(reader, typeof(Quaternion));
            NetworkObject no;
            if (inScene)
            {
                no = FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID)
                    .FirstOrDefault(o => o.IsSceneObject && !o.IsSpawned && o.ScenePath == key);
                if (no == null)
                {
                    m_PendingInScene.Add((key, payload));
                    return;
                }
            }
            else
            {
                if (!m_Prefabs.TryGetValue(key, out GameObject prefab))
                {
                    Debug.LogError($"[Netcode] Failed to create object locally. [globalObjectIdHash={key}]. NetworkPrefab could not be found. Is the prefab registered with NetworkManager?");
                    return;
                }
                no = Instantiate(prefab, position, rotation).GetComponent<NetworkObject>();
            }
            no.ReadVariables(reader, notify: false);
            no.SpawnLocally(id, owner);
        }

        private void RetryPendingInScene()
        {
            foreach (var pending in m_PendingInScene.ToList())
            {
                bool present = FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID)
                    .Any(o => o.IsSceneObject && !o.IsSpawned && o.ScenePath == pending.path);
                if (!present) continue;
                m_PendingInScene.Remove(pending);
                using var reader = new BinaryReader(new MemoryStream(pending.message));
                reader.ReadByte();
                ReceiveSpawn(pending.message, reader);
            }
        }

        // ---- variables ----
        internal void MarkDirty(NetworkVariableBase variable)
        {
            if (!m_Dirty.Contains(variable)) m_Dirty.Add(variable);
        }

        private void SendDirty()
        {
            foreach (NetworkVariableBase v in m_Dirty.ToList())
            {
                NetworkBehaviour b = v.m_Behaviour;
                if (b == null || !b.IsSpawned) continue;
                byte[] message = Message(MessageType.Variable, w =>
                {
                    w.Write(b.NetworkObjectId);
                    w.Write(b.BehaviourIndex);
                    w.Write(b.Variables.IndexOf(v));
                    v.WriteValue(w);
                });
                if (IsServer)
                    foreach (ulong client in b.NetworkObject.m_Observers) SendTo(client, message);
                else SendToServer(message);
            }
            m_Dirty.Clear();
        }

        private void ReceiveVariable(BinaryReader reader, Connection from)
        {
            if (!SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out NetworkObject no)) return;
            NetworkBehaviour b = no.Behaviours.ElementAtOrDefault(reader.ReadUInt16());
            NetworkVariableBase v = b?.Variables.ElementAtOrDefault(reader.ReadInt32());
            if (v == null) return;
            if (IsServer && !v.CanWrite(from.ClientId))
            {
                Debug.LogWarning($"[Netcode] Client {from.ClientId} wrote a NetworkVariable it may not write — ignored.");
                return;
            }
            v.ReadValue(reader, notify: true);
            if (IsServer) MarkDirty(v);
        }

        // ---- RPCs ----
        private void ReceiveRpc(BinaryReader reader, ulong sender)
        {
            if (!SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out NetworkObject no)) return;
            NetworkBehaviour b = no.Behaviours.ElementAtOrDefault(reader.ReadUInt16());
            string name = reader.ReadString();
            MethodInfo method = b != null ? RpcMethods.Find(b.GetType(), name) : null;
            if (method == null) return;
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type t = parameters[i].ParameterType;
                if (t == typeof(ServerRpcParams)) args[i] = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = sender } };
                else if (t == typeof(ClientRpcParams)) args[i] = default(ClientRpcParams);
                else args[i] = NetCodec.Read(reader, t);
            }
            if (IsServer && method.GetCustomAttribute<ServerRpcAttribute>() is ServerRpcAttribute rpc && rpc.RequireOwnership && no.OwnerClientId != sender)
            {
                Debug.LogError("[Netcode] Only the owner can invoke a ServerRpc that requires ownership!");
                return;
            }
            RpcMethods.InvokeReceived(b, method, args);
        }
    }

    // What the woven RPC methods ask: send instead of run, and run a received call.
    internal static class RpcMethods
    {
        [ThreadStatic] private static NetworkBehaviour s_Running;
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && (x.IsDefined(typeof(ServerRpcAttribute)) || x.IsDefined(typeof(ClientRpcAttribute))));
                s_Methods[(type, name)] = m;
                return m;
            }
        }

        public static void InvokeReceived(NetworkBehaviour target, MethodInfo method, object[] args)
        {
            s_Running = target;
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            finally { s_Running = null; }
        }

        // true: the call was sent (or refused) and the method must not run here.
        public static bool Intercept(NetworkBehaviour self, string name, object[] args)
        {
            if (ReferenceEquals(s_Running, self))
            {
                s_Running = null;
                return false;
            }
            MethodInfo method = Find(self.GetType(), name);
            NetworkManager nm = self.NetworkManager;
            if (nm == null || !nm.IsListening)
            {
                Debug.LogError($"[Netcode] {name}: Rpc methods can only be invoked after starting the NetworkManager!");
                return true;
            }
            if (!self.IsSpawned)
            {
                Debug.LogError($"[Netcode] {name}: Rpc methods can only be invoked on a spawned NetworkObject!");
                return true;
            }
            ParameterInfo[] parameters = method.GetParameters();
            bool serverRpc = method.IsDefined(typeof(ServerRpcAttribute));
            if (serverRpc)
            {
                if (nm.IsServer) return false;
                var attribute = method.GetCustomAttribute<ServerRpcAttribute>();
                if (attribute.RequireOwnership && !self.IsOwner)
                {
                    Debug.LogError("[Netcode] Only the owner can invoke a ServerRpc that requires ownership!");
                    return true;
                }
                nm.SendToServer(Encode(self, name, parameters, args));
                return true;
            }
            if (!nm.IsServer)
            {
                Debug.LogError($"[Netcode] {name}: only the server can invoke a ClientRpc");
                return true;
            }
            IEnumerable<ulong> targets = self.NetworkObject.m_Observers;
            for (int i = 0; i < parameters.Length; i++)
                if (args[i] is ClientRpcParams p && p.Send.TargetClientIds != null)
                    targets = p.Send.TargetClientIds.Where(id => self.NetworkObject.m_Observers.Contains(id));
            byte[] message = Encode(self, name, parameters, args);
            foreach (ulong client in targets.ToList()) nm.SendTo(client, message);
            return true;
        }

        private static byte[] Encode(NetworkBehaviour self, string name, ParameterInfo[] parameters, object[] args) =>
            NetworkManager.Message(MessageType.Rpc, w =>
            {
                w.Write(self.NetworkObjectId);
                w.Write(self.BehaviourIndex);
                w.Write(name);
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type t = parameters[i].ParameterType;
                    if (t != typeof(ServerRpcParams) && t != typeof(ClientRpcParams)) NetCodec.Write(w, t, args[i]);
                }
            });
    }

    public class NetworkObject : MonoBehaviour
    {
        public delegate bool VisibilityDelegate(ulong clientId);
        public VisibilityDelegate CheckObjectVisibility;

        internal readonly HashSet<ulong> m_Observers = new HashSet<ulong>();

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }

        public NetworkManager NetworkManager => NetworkManager.Singleton;

        // Placed in a scene (not instantiated from a prefab): matched between the sides by its path.
        internal bool IsSceneObject => gameObject.m_SourcePrefab == null;
        /// <summary>
        /// In-scene objects are matched by this path of GameObject names, so two objects with the
        /// same path cannot be told apart; Netcode matches in-scene objects by their
        /// GlobalObjectIdHash.
        /// </summary>
        internal string ScenePath
        {
            get
            {
                string path = gameObject.name;
                for (Transform t = transform.parent; t != null; t = t.parent) path = t.gameObject.name + "/" + path;
                return path;
            }
        }

        internal List<NetworkBehaviour> Behaviours => GetComponentsInChildren<NetworkBehaviour>(true).ToList();

        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        /// <summary>
        /// destroyWithScene is ignored in this stub, whereas Netcode destroys an object spawned
        /// with it set to true when its scene unloads.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            SpawnInternal(clientId);
        }

        internal void SpawnInternal(ulong owner)
        {
            NetworkManager nm = NetworkManager;
            SpawnLocally(nm.NextObjectId(), owner);
            foreach (ulong client in nm.ConnectedClientsIds)
                if (CheckObjectVisibility == null || CheckObjectVisibility(client))
                    ShowTo(client);
        }

        internal void SpawnLocally(ulong id, ulong owner)
        {
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsSpawned = true;
            NetworkManager.SpawnManager.SpawnedObjects[id] = this;
            List<NetworkBehaviour> behaviours = Behaviours;
            foreach (NetworkBehaviour b in behaviours) b.AttachVariables();
            foreach (NetworkBehaviour b in behaviours)
            {
                try { b.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void ShowTo(ulong clientId)
        {
            m_Observers.Add(clientId);
            NetworkManager.SendTo(clientId, NetworkManager.Message(MessageType.Spawn, w =>
            {
                w.Write(NetworkObjectId);
                w.Write(OwnerClientId);
                w.Write(IsSceneObject);
                w.Write(IsSceneObject ? ScenePath : gameObject.m_SourcePrefab.name);
                NetCodec.Write(w, typeof(Vector3), transform.position);
                NetCodec.Write(w, typeof(Quaternion), transform.rotation);
                foreach (NetworkBehaviour b in Behaviours)
                    foreach (NetworkVariableBase v in b.Variables)
                        v.WriteValue(w);
            }));
        }

        internal void ReadVariables(BinaryReader reader, bool notify)
        {
            foreach (NetworkBehaviour b in Behaviours)
                foreach (NetworkVariableBase v in b.FindVariables())
                    v.ReadValue(reader, notify);
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only server can despawn objects");
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            byte[] message = NetworkManager.Message(MessageType.Despawn, w => { w.Write(NetworkObjectId); w.Write(destroy); });
            foreach (ulong client in m_Observers.ToList()) nm.SendTo(client, message);
            m_Observers.Clear();
            DespawnLocally(destroy);
        }

        internal void DespawnLocally(bool destroy)
        {
            if (!IsSpawned) return;
            foreach (NetworkBehaviour b in Behaviours)
            {
                try { b.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            IsSpawned = false;
            NetworkManager?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy && this != null) Destroy(gameObject);
        }

        public void NetworkShow(ulong clientId)
        {
            if (!NetworkManager.IsServer) throw new NotServerException("Only server can change visibility");
            if (m_Observers.Contains(clientId)) throw new VisibilityChangeException("The object is already visible");
            ShowTo(clientId);
        }

        public void NetworkHide(ulong clientId)
        {
            if (!NetworkManager.IsServer) throw new NotServerException("Only server can change visibility");
            if (clientId == NetworkManager.ServerClientId) throw new VisibilityChangeException("Cannot hide an object from the server");
            if (!m_Observers.Remove(clientId)) throw new VisibilityChangeException("The object is already hidden");
            NetworkManager.SendTo(clientId, NetworkManager.Message(MessageType.Despawn, w => { w.Write(NetworkObjectId); w.Write(true); }));
        }

        public bool IsNetworkVisibleTo(ulong clientId) => NetworkManager.IsServer ? m_Observers.Contains(clientId) : IsSpawned;

        // Destroying a spawned object on the server despawns it for everybody.
        private void OnDestroy()
        {
            if (!IsSpawned || NetworkManager == null) return;
            if (NetworkManager.IsServer)
            {
                byte[] message = NetworkManager.Message(MessageType.Despawn, w => { w.Write(NetworkObjectId); w.Write(true); });
                foreach (ulong client in m_Observers) NetworkManager.SendTo(client, message);
            }
            DespawnLocally(false);
        }
    }

    public class NotServerException : Exception
    {
        public NotServerException(string message) : base(message) { }
    }

    public class SpawnStateException : Exception
    {
        public SpawnStateException(string message) : base(message) { }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private List<NetworkVariableBase> m_Variables;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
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

        internal ushort BehaviourIndex => (ushort)NetworkObject.Behaviours.IndexOf(this);
        internal List<NetworkVariableBase> Variables => m_Variables ??= FindVariables();

        // The NetworkVariable fields, base classes first, in declaration order: the same on every side.
        internal List<NetworkVariableBase> FindVariables()
        {
            var types = new List<Type>();
            for (Type t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType) types.Insert(0, t);
            return types.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType))
                .Select(f => (NetworkVariableBase)f.GetValue(this)).Where(v => v != null).ToList();
        }

        internal void AttachVariables()
        {
            m_Variables = FindVariables();
            foreach (NetworkVariableBase v in m_Variables) v.m_Behaviour = this;
        }

        // Woven into every [ServerRpc] and [ClientRpc] method: true means "sent, do not run here".
        public static bool __RpcIntercept(NetworkBehaviour self, string method, object[] args) => RpcMethods.Intercept(self, method, args);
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
