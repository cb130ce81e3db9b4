// Stand-in for Netcode's NetworkTransform (Unity.Netcode.Components): the server's position and rotation of the
// object reach the clients, each frame they changed in (no interpolation, no client authority).
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        /// <summary>
        /// Scale is never sent, unlike Netcode's, which syncs it.
        /// </summary>
        private readonly NetworkVariable<Vector3> m_Position = new NetworkVariable<Vector3>();
        private readonly NetworkVariable<Quaternion> m_Rotation = new NetworkVariable<Quaternion>();

        public override void OnNetworkSpawn()
        {
            if (IsServer) return;
            m_Position.OnValueChanged += (_, position) => transform.position = position;
            m_Rotation.OnValueChanged += (_, rotation) => transform.rotation = rotation;
        }

        private void LateUpdate()
        {
            if (!IsServer || !IsSpawned) return;
            m_Position.Value = transform.position;
            m_Rotation.Value = transform.rotation;
        }
    }
}
