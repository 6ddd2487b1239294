namespace SqlItemQueue {
    /// <summary>
    /// Access options to the database.
    /// </summary>
    public enum DatabaseAccessOptions {
        /// <summary>
        /// No database any access commit function.
        /// </summary>
        DatabaseNone = 0,
        /// <summary>
        /// Database update and purge to secure-delete commit function.
        /// </summary>
        DatabasePurge = 1,
        /// <summary>
        /// Database update insert commit function.
        /// </summary>
        DatabaseUpdate = 2,
        /// <summary>
        /// Readonly access.
        /// </summary>
        ReadOnly = 3
    }

    /// <summary>
    /// Database access type;
    /// </summary>
    public enum DatabaseAccessType {
        /// <summary>
        /// Database add.
        /// </summary>
        DatabaseAdd = 0,
        /// <summary>
        /// Database update.
        /// </summary>
        DatabaseUpdate = 1,
        /// <summary>
        /// Database remove.
        /// </summary>
        DatabaseRemove = 2,
        /// <summary>
        /// Database find.
        /// </summary>
        DatabaseFind = 3,
        /// <summary>
        /// Database replace.
        /// </summary>
        DatabaseReplace = 4
    }

    /// <summary>
    /// Database query order type.
    /// </summary>
    public enum DatabaseQueryOrder {
        /// <summary>
        /// Ascend sort order.
        /// </summary>
        Ascending = 0,
        /// <summary>
        /// Descend sort order.
        /// </summary>
        Descending = 1
    }
}
