namespace InstallationMenu
{
    /// <summary>
    /// Each value is set explicitly, so reordering members keeps the numbers.
    /// </summary>
    public enum MsiDataBaseOpenMode
    {
        MSIDBOPEN_CREATEDIRECT = 0,
        MSIDBOPEN_CREATE = 1,
        MSIDBOPEN_DIRECT = 2,
        MSIDBOPEN_READONLY = 3,
        MSIDBOPEN_TRANSACT = 4,
        MSIDBOPEN_PATCHFILE = 5,
    }
    
}
