using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Timers;
using BackupUtilities;

namespace BackupEngine
{
    public enum FilePieceType { SmallFile, FirstPiece, MiddlePiece, LastPiece, LinkFile }
    /// <summary>
    /// One unit of copy work; as a struct, each queue hand-off copies its fields, though BufferPool
    /// still refers to the same array.
    /// </summary>
    public struct FileQueueItem
    {
        public string FullSrcName;
        public string FullDstName;
        public ulong FileSize;
        public FileAttributes FileAttributes;
        public NativeMethods.FILETIME CreationTime;
        public NativeMethods.FILETIME LastAccessTime;
        public NativeMethods.FILETIME LastWriteTime;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
        //The following added items are needed for file splitting (priority) across multiple worker threads
        public FilePieceType PieceType; //0=small file, otherwise it's a transient "fileSpan", either the beginning, middle, or last
        public int BufferSize; //The buffer size of BufferPool in bytes
        public byte[] BufferPool; //CopyBuffer for FilePieceTypes: SmallFile, LinkFile, FirstPiece
    }
}
