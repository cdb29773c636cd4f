// Stand-in for Unity.Netcode.FastBufferWriter / FastBufferReader / NetworkDelivery (Netcode for GameObjects)
// and Unity.Collections.Allocator: a growable byte buffer with unaligned value writes, and its reader.
using System;
using System.Runtime.CompilerServices;

namespace Unity.Collections
{
    public enum Allocator { None, Temp }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, ReliableSequenced = 3, ReliableFragmentedSequenced }

    /// <summary>Writes values into a buffer that grows up to its maximum size; copies share one buffer.</summary>
    public struct FastBufferWriter : IDisposable
    {
        sealed class Buffer
        {
            public byte[] Data;
            public int Position;
            public int Max;
        }

        Buffer m_B;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            size = Math.Max(0, size);
            m_B = new Buffer { Data = new byte[size], Max = Math.Max(size, maxSize) };
        }

        public int Length => m_B?.Position ?? 0;

        void Reserve(int bytes)
        {
            int need = m_B.Position + bytes;
            if (need <= m_B.Data.Length)
            {
                return;
            }
            if (need > m_B.Max)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            Array.Resize(ref m_B.Data, Math.Min(m_B.Max, Math.Max(need, m_B.Data.Length * 2)));
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            Reserve(n);
            Unsafe.WriteUnaligned(ref m_B.Data[m_B.Position], value);
            m_B.Position += n;
        }

        /// <summary>A string: its char count (uint), then each char as 2 bytes (1 with oneByteChars).</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            // A null string is written as an empty one (a zero count); Netcode's writer reads
            // s.Length and so throws on null.
            s ??= "";
            uint count = (uint)s.Length;
            WriteValueSafe(in count);
            foreach (char c in s)
            {
                if (oneByteChars)
                {
                    byte b = (byte)c;
                    WriteValueSafe(in b);
                }
                else
                {
                    WriteValueSafe(in c);
                }
            }
        }

        public byte[] ToArray()
        {
            var copy = new byte[Length];
            if (m_B != null)
            {
                Array.Copy(m_B.Data, copy, copy.Length);
            }
            return copy;
        }

        /// <summary>
        /// Only this copy drops its reference, so other copies keep reading and writing the shared
        /// Buffer, whereas Netcode's Dispose frees the native memory that every copy points at.
        /// </summary>
        public void Dispose() => m_B = null;
    }

    /// <summary>Reads values back from a copy of a byte array; reading past the end throws OverflowException.</summary>
    public struct FastBufferReader : IDisposable
    {
        sealed class Buffer
        {
            public byte[] Data;
            public int Position;
        }

        Buffer m_B;

        /// <summary>
        /// copyAllocator is ignored; Netcode throws for Allocator.None with a managed array, since
        /// it must copy one.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            buffer ??= Array.Empty<byte>();
            if (length < 0)
            {
                length = buffer.Length - offset;
            }
            var data = new byte[length];
            Array.Copy(buffer, offset, data, 0, length);
            m_B = new Buffer { Data = data };
        }

        public int Length => m_B?.Data.Length ?? 0;
        public int Position => m_B?.Position ?? 0;

        void Check(long bytes)
        {
            if (m_B.Position + bytes > m_B.Data.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            Check(n);
            value = Unsafe.ReadUnaligned<T>(ref m_B.Data[m_B.Position]);
            m_B.Position += n;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint count);
            Check(count * (oneByteChars ? 1L : 2L));
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
            {
                if (oneByteChars)
                {
                    ReadValueSafe(out byte b);
                    chars[i] = (char)b;
                }
                else
                {
                    ReadValueSafe(out chars[i]);
                }
            }
            s = new string(chars);
        }

        public void Dispose() => m_B = null;
    }
}
