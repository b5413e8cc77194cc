using System;

namespace altetro
{
    /// <summary>
    /// What the manifest's root element records of the run.
    /// </summary>
    public interface IManifestCreatorBaseConfig
    {
        BackupType BackupType { get; }

        Guid? DbId { get; }

        string G2ServerUrl { get; }
    }
}
