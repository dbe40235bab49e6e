/*
 * Serves a byte array as a COM IStream, read sequentially from a private position that starts at 0
 * and only moves forward. Stat reports the total length. Every other member throws, so the stream
 * can be read once, from the start, and never rewound.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace AlnoVio.Thumbnails.Example;

/// <summary>
/// Read-only IStream over a file's bytes, as Explorer hands one to a thumbnail handler.
/// Only Read and Stat, which the handler calls, do any work.
/// </summary>
public sealed class FileBytesStream : IStream
{
    private readonly byte[] _bytes;
    private int _position;

    public FileBytesStream(byte[] bytes) => _bytes = bytes;

    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        // The count is clamped to the bytes left and never drops below zero. Example: 10 bytes,
        // position 8, cb 4 gives count 2 and position 10; the next call copies 0, which marks the
        // end.
        var count = Math.Max(0, Math.Min(cb, _bytes.Length - _position));
        // Data always lands at the start of pv.
        Array.Copy(_bytes, _position, pv, 0, count);
        _position += count;
        // The out-count pointer is optional, and it is written as a 32-bit value.
        if (pcbRead != IntPtr.Zero)
            Marshal.WriteInt32(pcbRead, count);
    }

    public void Stat(out STATSTG pstatstg, int grfStatFlag)
    {
        // Type 2 is STGTY_STREAM; only the type and the size are filled in.
        pstatstg = new STATSTG { type = 2, cbSize = _bytes.Length };
    }

    public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotSupportedException();
    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) => throw new NotSupportedException();
    public void SetSize(long libNewSize) => throw new NotSupportedException();
    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
    public void Commit(int grfCommitFlags) => throw new NotSupportedException();
    public void Revert() => throw new NotSupportedException();
    public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
    public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
    public void Clone(out IStream ppstm) => throw new NotSupportedException();
}
