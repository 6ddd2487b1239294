namespace BackupUtilities
{
    /// <summary>
    /// Characters used to pad and end drive letter strings.
    /// </summary>
    public static class AppConsts
    {
        public const char ASC_SP = ' ';
        public const char ASC_NUL = '\0';
    }
}
