using System;
using Unity.Netcode;

namespace Assets.Scripts.Units
{
    // Заряды юнита на ход: осталось / всего; default — зарядов нет
    public struct UnitChargesInfo : INetworkSerializable, IEquatable<UnitChargesInfo>
    {
        public byte left;
        public byte max;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref left);
            serializer.SerializeValue(ref max);
        }

        public bool Equals(UnitChargesInfo other)
        {
            return left == other.left && max == other.max;
        }

        public override bool Equals(object obj)
        {
            return obj is UnitChargesInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(left, max);
        }
    }
}
