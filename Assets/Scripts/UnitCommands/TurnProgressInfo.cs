using System;
using Unity.Netcode;

namespace Assets.Scripts.UnitCommands
{
    // Состояние хода для клиента: старт (серверное время), оценка длительности, идёт ли ход.
    public struct TurnProgressInfo : INetworkSerializable, IEquatable<TurnProgressInfo>
    {
        public double startTime;
        public float duration;
        public bool running;

        /// <summary>
        /// Fields are written and read in this order on every peer, so reordering or adding fields
        /// changes the wire format for all of them.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref startTime);
            serializer.SerializeValue(ref duration);
            serializer.SerializeValue(ref running);
        }

        /// <summary>
        /// Exact comparison with no time tolerance: any change in startTime or duration counts as a
        /// different value.
        /// </summary>
        public bool Equals(TurnProgressInfo other)
        {
            return startTime.Equals(other.startTime) && duration.Equals(other.duration) && running == other.running;
        }
    }
}
