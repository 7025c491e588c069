// Stand-in for Netcode's FastBufferWriter and FastBufferReader: a growable byte buffer, little-endian values, length-prefixed strings and arrays.
using System;
using Unity.Collections;

namespace Unity.Netcode
{
    // The state sits in a class, as Netcode's sits behind a pointer, so copies of the struct
    // (a `using` variable, a reader handed on by value) share one position.
    internal sealed class BufferState
    {
        internal byte[] Bytes;
        internal int Position;
        internal int Length;
        internal int MaxCapacity;
    }

    public partial struct FastBufferWriter : IDisposable
    {
        private readonly BufferState state;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            state = new BufferState { Bytes = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
        }

        public int Position => state.Position;
        public int Length => state.Position;
        public int Capacity => state.Bytes.Length;
        public int MaxCapacity => state.MaxCapacity;

        // A string is its length (uint) and then its characters: two bytes each (UTF-16), or one
        // byte each (the low byte) with oneByteChars.
        public static int GetWriteSize(string s, bool oneByteChars = false) => sizeof(uint) + s.Length * (oneByteChars ? 1 : 2);

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Reserve(GetWriteSize(s, oneByteChars));
            Put((uint)s.Length, 4);
            foreach (char c in s) Put(c, oneByteChars ? 1 : 2);
        }

        public void WriteValueSafe(int value) { Reserve(4); Put((uint)value, 4); }
        public void WriteValueSafe(uint value) { Reserve(4); Put(value, 4); }
        public void WriteValueSafe(long value) { Reserve(8); Put((ulong)value, 8); }
        public void WriteValueSafe(ulong value) { Reserve(8); Put(value, 8); }
        public void WriteValueSafe(bool value) { Reserve(1); Put(value ? 1UL : 0UL, 1); }
        public void WriteValueSafe(byte value) { Reserve(1); Put(value, 1); }
        public void WriteValueSafe(float value) { Reserve(4); Put((uint)BitConverter.SingleToInt32Bits(value), 4); }

        public void WriteValueSafe(byte[] array)
        {
            Reserve(4 + array.Length);
            Put((uint)array.Length, 4);
            Buffer.BlockCopy(array, 0, state.Bytes, state.Position, array.Length);
            state.Position += array.Length;
        }

        public byte[] ToArray()
        {
            var copy = new byte[state.Position];
            Buffer.BlockCopy(state.Bytes, 0, copy, 0, copy.Length);
            return copy;
        }

        /// <summary>
        /// Frees nothing, since the bytes are a managed array, whereas Netcode's buffer lives in
        /// native memory that Dispose releases.
        /// </summary>
        public void Dispose()
        {
        }

        private void Reserve(int bytes)
        {
            int needed = state.Position + bytes;
            if (needed <= state.Bytes.Length) return;
            if (needed > state.MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
            Array.Resize(ref state.Bytes, Math.Min(state.MaxCapacity, Math.Max(needed, state.Bytes.Length * 2)));
        }

        private void Put(ulong value, int bytes)
        {
            for (int i = 0; i < bytes; i++) state.Bytes[state.Position++] = (byte)(value >> (8 * i));
        }
    }

    public partial struct FastBufferReader : IDisposable
    {
        private readonly BufferState state;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            var bytes = new byte[length < 0 ? buffer.Length - offset : length];
            Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
            state = new BufferState { Bytes = bytes, Length = bytes.Length, MaxCapacity = bytes.Length };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset)
        {
        }

        public int Position => state.Position;
        public int Length => state.Length;

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int count = (int)Take(4);
            int size = oneByteChars ? 1 : 2;
            Check((long)count * size);
            var chars = new char[count];
            for (int i = 0; i < count; i++) chars[i] = (char)Take(size);
            s = new string(chars);
        }

        public void ReadValueSafe(out int value) => value = (int)Take(4);
        public void ReadValueSafe(out uint value) => value = (uint)Take(4);
        public void ReadValueSafe(out long value) => value = (long)Take(8);
        public void ReadValueSafe(out ulong value) => value = Take(8);
        public void ReadValueSafe(out bool value) => value = Take(1) != 0;
        public void ReadValueSafe(out byte value) => value = (byte)Take(1);
        public void ReadValueSafe(out float value) => value = BitConverter.Int32BitsToSingle((int)Take(4));

        public void ReadValueSafe(out byte[] array)
        {
            int count = (int)Take(4);
            Check(count);
            array = new byte[count];
            Buffer.BlockCopy(state.Bytes, state.Position, array, 0, count);
            state.Position += count;
        }

        public void Dispose()
        {
        }

        private void Check(long bytes)
        {
            if (bytes < 0 || state.Position + bytes > state.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        private ulong Take(int bytes)
        {
            Check(bytes);
            ulong value = 0;
            for (int i = 0; i < bytes; i++) value |= (ulong)state.Bytes[state.Position++] << (8 * i);
            return value;
        }
    }
}
