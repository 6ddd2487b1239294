using System;
using Microsoft.Win32;

/// <summary>
/// The running Windows version and edition, read once. Global namespace: several callers use it
/// without a using for BackupUtilities. "Pro" means an edition with BitLocker and native VHD boot
/// (Ultimate or Enterprise on Vista and 7; Professional, Enterprise or Education from 8 on).
/// </summary>
public static class OSVersionInfo
{
    public enum ProcessorArchitecture
    {
        Bit32,
        Bit64
    }

    private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    // Windows 10 and later report 6.2 to programs without a manifest, so their own version
    // numbers are read from the registry first.
    private static readonly Version mVersion = Registry.GetValue(CurrentVersionKey, "CurrentMajorVersionNumber", null) is int major
        ? new Version(major, (int)Registry.GetValue(CurrentVersionKey, "CurrentMinorVersionNumber", 0))
        : Environment.OSVersion.Version;

    public static string Name { get; } = Registry.GetValue(CurrentVersionKey, "ProductName", string.Empty) as string ?? string.Empty;

    public static string Edition { get; } = Registry.GetValue(CurrentVersionKey, "EditionID", string.Empty) as string ?? string.Empty;

    public static bool Is64Bit { get { return Environment.Is64BitOperatingSystem; } }

    public static ProcessorArchitecture ProcessorBits { get { return Is64Bit ? ProcessorArchitecture.Bit64 : ProcessorArchitecture.Bit32; } }

    /// <summary>
    /// 5.1 is XP, 5.2 is XP x64.
    /// </summary>
    public static bool IsWinXp32or64 { get { return mVersion.Major == 5 && mVersion.Minor >= 1; } }

    public static bool IsWinVista { get { return mVersion.Major == 6 && mVersion.Minor == 0; } }

    public static bool IsWin7 { get { return mVersion.Major == 6 && mVersion.Minor == 1; } }

    /// <summary>
    /// 6.2 is Windows 8, 6.3 is 8.1.
    /// </summary>
    public static bool IsWin8 { get { return mVersion.Major == 6 && mVersion.Minor >= 2; } }

    public static bool IsWin10 { get { return mVersion.Major >= 10; } }

    public static bool IsProVersion
    {
        get
        {
            if (IsWinVista || IsWin7)
            {
                return IsEdition("Ultimate") || IsEdition("Enterprise");
            }
            return (IsWin8 || IsWin10) && (IsEdition("Professional") || IsEdition("Enterprise") || IsEdition("Education"));
        }
    }

    public static bool IsWin7Pro { get { return IsWin7 && IsProVersion; } }

    public static bool IsWin8Pro { get { return IsWin8 && IsProVersion; } }

    public static bool IsWin10Pro { get { return IsWin10 && IsProVersion; } }

    // N and other variants share the prefix, e.g. "ProfessionalN".
    private static bool IsEdition(string prefix)
    {
        return Edition.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
