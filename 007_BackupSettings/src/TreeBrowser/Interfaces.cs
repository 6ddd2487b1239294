/*
 * Defines the contract each colleague implements to exchange tree selections through a Mediator,
 * and the string keys naming the messages passed between them.
 */
using System.Collections.Generic;
using static BackupUtilities.NativeMethods;
using BackupSettings.DataAccess;


namespace BackupSettings.TreeBrowser
{
    public interface IColleague
    {
        Mediator Mediator { get; }
        /// <summary>
        /// Receives a message, keyed by one of the Messages constants, together with its payload.
        /// </summary>
        void MessageNotification(string message, object args);

        // Used when tab pages are switched
        List<string> GetSourceTreeItems();
        /// <summary>
        /// Get and set pairs let source items, the target drive and the target path be carried
        /// across tab switches.
        /// </summary>
        string GetDisconnectedPath();

        void SetSourceTreeItems(List<string> items);
        void SetTargetDriveItem(string target);

        string GetTargetTreePath();
        void SetTargetTreePath(string target, int tabCount);

    }

    /// <summary>
    /// Each constant is a message key; values must stay distinct so receivers can tell messages
    /// apart.
    /// </summary>
    public static class Messages
    {
        public const string ZoomLevelSelectedChanged = "zoomChanged";
        public const string DirectorySelectedChanged = "directoryChanged";
        public const string TargetSelectedChanged = "targetChanged";
        public const string FileItemChecked = "fileItemChecked";
        public const string FolderUnchecked = "folderUnchecked";
        public const string FolderChecked = "folderChecked";
        public const string ExternalDeviceConnected = "externalDeviceConnected";
        public const string SelectTargetDevice = "selectTargetDevice";
        public const string GetSourceItems = "getSourceItems";
        public const string GetDisconnectPath = "getDisconnectPath";
        public const string CreateTargetRootFolder = "createTargetRootFolder";
        public const string GetTargetItems = "getTargetItems";
        public const string SetSourceItems = "setSourceItems";
        public const string SetTargetDriveItem = "setTargetDriveItem";
        public const string SetTargetPath = "setTargetPath";
    }

}
