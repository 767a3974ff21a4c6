// Stand-in for Unity Netcode's message buffers (Unity.Netcode.FastBufferWriter / FastBufferReader and
// NetworkDelivery): little-endian values in a managed byte array. Copies of a writer or reader share one
// buffer and position, as the real structs share their native handle.
using System;
using System.Buffers.Binary;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public enum NetworkDelivery { UnreliableSequenced = 1, Reliable, ReliableSequenced }

public struct FastBufferWriter : IDisposable
{
    private sealed class Buf { public byte[] Data; public int Length, Max; }
    private readonly Buf b;

    // Starts with size bytes and may grow up to maxSize; writing past max(size, maxSize) throws.
    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) =>
        b = new Buf { Data = new byte[size], Max = Math.Max(size, maxSize) };

    public byte[] ToArray() => b.Data.AsSpan(0, b.Length).ToArray();
    /// <summary>
    /// Frees nothing and leaves the writer usable; in Netcode, Dispose releases the buffer's native
    /// memory.
    /// </summary>
    public void Dispose() { }

    private Span<byte> Take(int n)
    {
        if (b.Length + n > b.Max) throw new OverflowException("Writing past the end of the buffer");
        if (b.Length + n > b.Data.Length) Array.Resize(ref b.Data, Math.Min(b.Max, Math.Max(b.Length + n, b.Data.Length * 2)));
        b.Length += n;
        return b.Data.AsSpan(b.Length - n, n);
    }

    public void WriteValueSafe(in byte value) => Take(1)[0] = value;
    public void WriteValueSafe(in int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
    public void WriteValueSafe(in ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
    public void WriteValueSafe(in Vector3 value)
    {
        Span<byte> s = Take(12);
        BinaryPrimitives.WriteSingleLittleEndian(s, value.x);
        BinaryPrimitives.WriteSingleLittleEndian(s[4..], value.y);
        BinaryPrimitives.WriteSingleLittleEndian(s[8..], value.z);
    }
    public void WriteValueSafe(in Quaternion value)
    {
        Span<byte> s = Take(16);
        BinaryPrimitives.WriteSingleLittleEndian(s, value.x);
        BinaryPrimitives.WriteSingleLittleEndian(s[4..], value.y);
        BinaryPrimitives.WriteSingleLittleEndian(s[8..], value.z);
        BinaryPrimitives.WriteSingleLittleEndian(s[12..], value.w);
    }
}

public struct FastBufferReader
{
    private sealed class Buf { public byte[] Data; public int Position; }
    private readonly Buf b;

    // Copies length bytes (all of them when -1) of buffer from offset.
    public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0) =>
        b = new Buf { Data = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray() };

    private ReadOnlySpan<byte> Take(int n)
    {
        if (b.Position + n > b.Data.Length) throw new OverflowException("Reading past the end of the buffer");
        b.Position += n;
        return b.Data.AsSpan(b.Position - n, n);
    }

    public void ReadValueSafe(out byte value) => value = Take(1)[0];
    public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public void ReadValueSafe(out Vector3 value)
    {
        ReadOnlySpan<byte> s = Take(12);
        value = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(s), BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[8..]));
    }
    public void ReadValueSafe(out Quaternion value)
    {
        ReadOnlySpan<byte> s = Take(16);
        value = new Quaternion(BinaryPrimitives.ReadSingleLittleEndian(s), BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[8..]), BinaryPrimitives.ReadSingleLittleEndian(s[12..]));
    }
}
