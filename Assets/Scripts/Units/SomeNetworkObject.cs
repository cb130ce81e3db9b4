/*
 * Controls which clients receive a network object and runs coroutines under the server's task
 * registry. On the server, CheckVisibility is registered as the object's visibility callback.
 * Every unit visibility-zone event re-checks all connected clients, showing or hiding the object
 * only where the result changed. CommandExecute wraps a coroutine in a UnitTask that stays
 * registered until the coroutine ends.
 */
using Assets.Scripts.UnitCommands;
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Assets.Scripts.Units
{
    public class SomeNetworkObject : NetworkBehaviour
    {
        public HexCellRuntime location;
        public PlayerInfo playerOwner;

        public bool AlwaysVisible;

        /// <summary>
        /// Сопрограмма текущего UnitCommand на хосте (для Undo до её завершения).
        /// </summary>
        protected IEnumerator routine;

        /// <summary>
        /// Checks in order: not spawned gives false, AlwaysVisible gives true and an unknown client
        /// gives false. Then the owner's own client, or a client on the owner's team, gives true.
        /// Last comes visibility of the object's cell to that player. An owner with ClientId 0
        /// skips the owner and team checks.
        /// </summary>
        protected bool CheckVisibility(ulong clientId)
        {            
            if (!IsSpawned) return false;

            if (AlwaysVisible)
                return true;

            PlayerInfo player = ServerGameManager.Instance.getPlayerInfoByClientID(clientId);
            if (player == null) return false;

            if (playerOwner != null && playerOwner.ClientId != 0)
            {
                if (playerOwner.ClientId == clientId)
                    return true;

                if (playerOwner.TeamId == player.TeamId)
                    return true;
            }

            if (location != null && location.isVisibleForPlayer(player))
                return true;

            return false;
        }

        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                NetworkObject.CheckObjectVisibility += CheckVisibility;
                UnitData.OnUnitVisibilityZoneChanged.AddListener(OnSomebodyVisibilityChanged);
                // Runs the check once at spawn for clients already connected; null stands for no
                // specific unit.
                OnSomebodyVisibilityChanged(null);
            }
        }

        public override void OnNetworkDespawn()
        {
            if (IsServer)
            {
                NetworkObject.CheckObjectVisibility -= CheckVisibility;
                UnitData.OnUnitVisibilityZoneChanged.RemoveListener(OnSomebodyVisibilityChanged);
            }

            base.OnNetworkDespawn();
        }

        protected void OnSomebodyVisibilityChanged(UnitData unit)
        {
            foreach (var clientId in NetworkManager.ConnectedClientsIds)
            {
                bool isVisible = CheckVisibility(clientId);
                // Comparing with the current state sends Show or Hide only on a change.
                bool wasVisible = NetworkObject.IsNetworkVisibleTo(clientId);

                if (isVisible && !wasVisible)
                    NetworkObject.NetworkShow(clientId);
                else if (!isVisible && wasVisible)
                    NetworkObject.NetworkHide(clientId);
            }
        }

        public string objectName = "SomeNetworkObject";

        protected virtual void Collapse(string reason = "")
        {
            Debug.Log("object collapsed by " + reason);
            var networkObject = GetComponent<NetworkObject>();
            // Despawns only while still spawned, so a later call does nothing beyond logging.
            if (networkObject.IsSpawned)
                networkObject.Despawn();
        }

        /// <summary>
        /// Запускает сопрограмму UnitCommand на хосте (не дочернюю строку UnitData).
        /// </summary>
        public IEnumerator CommandExecute(IEnumerator _routine, float estimatedDuration = 0f)
        {
            routine = _routine;
            var task = new UnitTask
            {
                command = null,
                unit = null,
                owner = this,
                routine = _routine,
                kind = TaskKind.Active,
                commandName = objectName,
                source = "network_object",
                estimatedDuration = estimatedDuration
            };

            // Registered before the coroutine starts, with the current server time as its start.
            ServerGameManager.Tasks.Register(task, ServerGameManager.ServerNow());

            try
            {
                // The routine runs as its own coroutine and this iterator waits on its handle; the
                // finally block runs when the iterator completes or is disposed, marking the task
                // finished, removing it from the registry and clearing routine.
                task.handle = StartCoroutine(_routine);
                yield return task.handle;
            }
            finally
            {
                task.finished = true;
                ServerGameManager.Tasks.Unregister(task);
                this.routine = null;
            }
        }
    }

}
