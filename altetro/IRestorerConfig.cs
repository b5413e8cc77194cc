
/*
 * Combines the backup configuration, user-choice and server-location-mapping contracts with
 * read-only archive, manifest, strategy and temporary-archive settings.
 */
namespace altetro
{
    public interface IRestorerConfig: IPostgresDbBackupConfig, IUserChoice, INewG2ServerLocationMapping
    {
        string ArchivePath { get;}

        string Manifestpath { get;}

        RestoreStrategy RestoreStrategy { get;}

        string TemporaryArchiveName { get;}
    }
}
