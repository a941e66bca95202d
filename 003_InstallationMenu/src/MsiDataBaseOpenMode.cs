namespace InstallationMenu
{
    /// <summary>
    /// Each value is set explicitly, so reordering members keeps the numbers.
    /// </summary>
    public enum MsiDataBaseOpenMode
    {
        MSIDBOPEN_CREATEDIRECT = 4,
        MSIDBOPEN_CREATE = 3,
        MSIDBOPEN_DIRECT = 2,
        MSIDBOPEN_READONLY = 0,
        MSIDBOPEN_TRANSACT = 1,
        // A flag added to another mode; 32 / sizeof(WCHAR) for the Unicode functions.
        MSIDBOPEN_PATCHFILE = 16,
    }
    
}
