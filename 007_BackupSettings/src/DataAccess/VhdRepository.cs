/*
 * Builds the VHD list that the VHD pages show. LoadVhds turns each entry of a VhdList into a Vhds
 * object and stores the list's total capacity, and GetVhdBackups hands out a copy.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BackupSettings.Model;
using BackupUtilities;

namespace BackupSettings.DataAccess
{
    /// <summary>
    /// The VHDs of the VHD list file (011's VhdList), reloaded by LoadVhds.
    /// </summary>
    public class VhdRepository
    {
        private static VhdRepository mInstance;

        public ObservableCollection<Vhds> _vhds = new ObservableCollection<Vhds>();

        public static VhdRepository Instance
        {
            // Built on first access and shared from then on.
            get { return mInstance ?? (mInstance = new VhdRepository()); }
        }

        /// <summary>
        /// Bytes taken by all the VHDs of the list.
        /// </summary>
        public ulong AllVhdCapacity { get; private set; }

        public int VhdCount { get { return _vhds.Count; } }

        public void LoadVhds()
        {
            VhdList list = new VhdList(string.Empty, false, MainWindow.mAppLog);
            ObservableCollection<Vhds> vhds = new ObservableCollection<Vhds>();
            foreach (VhdList.Vhd vhd in list.EnumerateVhds())
            {
                vhds.Add(new Vhds { VhdPath = vhd.vhdPath, VhdCapacity = vhd.vhdCapacity, VhdAttachStatus = vhd.vhdAttachStatus });
            }
            // The new collection replaces _vhds only after the loop ends, so readers never see a
            // half-filled list, and anyone holding the old collection keeps its previous contents.
            _vhds = vhds;
            AllVhdCapacity = list.AllVhdCapacity;
        }

        public IEnumerable<Vhds> GetVhdBackups()
        {
            // A snapshot: adding to it or removing from it leaves _vhds untouched, and a later
            // LoadVhds does not change it.
            return new List<Vhds>(_vhds);
        }
    }
}
