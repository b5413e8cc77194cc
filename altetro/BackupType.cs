namespace altetro
{
    /// <summary>
    /// What a backup holds: valvivex (the default) is the whole server, G3AIS one AIS database.
    /// </summary>
    public enum BackupType
    {
        valvivex,
        ais,
        agend,
        G3AIS
    }
}
