// Stands in for AlphaVSS (namespace Alphaleonis.Win32.Vss), the wrapper of the Windows volume
// shadow copy service. Only the members 006_BackupServer/src/ShadowCopy.cs calls. No shadow copy
// is made: each snapshot's device object is the original volume itself, so the caller reads the
// live files. The backup-state and writer calls do nothing.
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    /// <summary>
    /// AlphaVSS's VssBackupType also has Incremental, Differential, Log, Copy and other types,
    /// while this stub has only Full.
    /// </summary>
    public enum VssBackupType
    {
        Full
    }

    /// <summary>
    /// AlphaVSS reports many snapshot states. This stub has only Created, which
    /// GetSnapshotProperties always returns.
    /// </summary>
    public enum VssSnapshotState
    {
        Created
    }

    public class VssSnapshotProperties
    {
        public Guid SnapshotId { get; internal set; }
        public Guid SnapshotSetId { get; internal set; }
        public int SnapshotsCount { get; internal set; }
        public string SnapshotDeviceObject { get; internal set; }
        public string OriginalVolumeName { get; internal set; }
        public string OriginatingMachine { get; internal set; }
        public VssSnapshotState Status { get; internal set; }
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string xml);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        void GatherWriterMetadata();
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        void PrepareForBackup();
        void DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
    }

    public interface IVssFactory
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public sealed class VssFactoryProvider
    {
        public static VssFactoryProvider Default { get; } = new VssFactoryProvider();

        public IVssFactory GetVssFactory()
        {
            return new VssFactory();
        }

        private class VssFactory : IVssFactory
        {
            public IVssBackupComponents CreateVssBackupComponents()
            {
                return new VssBackupComponents();
            }
        }
    }

    internal class VssBackupComponents : IVssBackupComponents
    {
        private Guid snapshotSetId = Guid.Empty;
        // snapshot id -> volume name as given to AddToSnapshotSet
        private readonly Dictionary<Guid, string> snapshots = new Dictionary<Guid, string>();

        /// <summary>
        /// InitializeForBackup ignores its XML and sets nothing up, so the calls below work in any
        /// order. In AlphaVSS, InitializeForBackup must come before the other backup calls.
        /// </summary>
        public void InitializeForBackup(string xml) { }
        public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport) { }
        public void GatherWriterMetadata() { }
        public void PrepareForBackup() { }
        public void DoSnapshotSet() { }
        public void Dispose() { }

        public Guid StartSnapshotSet()
        {
            snapshotSetId = Guid.NewGuid();
            snapshots.Clear();
            return snapshotSetId;
        }

        public Guid AddToSnapshotSet(string volumeName, Guid providerId)
        {
            var id = Guid.NewGuid();
            snapshots.Add(id, volumeName);
            return id;
        }

        public VssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
        {
            string volume;
            if (!snapshots.TryGetValue(snapshotId, out volume))
                throw new ArgumentException("No snapshot with id " + snapshotId);
            return new VssSnapshotProperties
            {
                SnapshotId = snapshotId,
                SnapshotSetId = snapshotSetId,
                SnapshotsCount = snapshots.Count,
                // Like a real device object, no trailing separator: "C:\" gives "C:".
                SnapshotDeviceObject = volume.TrimEnd('\\'),
                OriginalVolumeName = volume,
                OriginatingMachine = Environment.MachineName,
                Status = VssSnapshotState.Created
            };
        }

        public void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete)
        {
            if (snapshotSetId == this.snapshotSetId)
                snapshots.Clear();
        }
    }
}
