/*
 * Builds and holds the settings for one run of the tool. ParseCommandLineArgs turns switches and
 * up to four positional arguments into an OperationConfig, filling missing restore details from
 * the archive's manifest, and the full constructor then checks them with ValidateConfig. After
 * construction only Parallelism and Verbose can change, and the parser sets both. CoreDir,
 * DeployPath and UpdatesDir ask the wrapped server config for its root on every read. ArchivePath
 * and TemporaryArchiveName are also rebuilt on every read, so any date they embed is the day of
 * that read.
 */
using cgmserverlib;
using System;
using System.Collections.Generic;
using System.IO;

namespace altetro
{
    public class OperationConfig : IBackupTempDirConfig, IManifestCreatorBaseConfig, IUserChoice
    {
        /// <summary>
        /// Backup is 0, and it is also the parser's starting value when no operation switch is
        /// given.
        /// </summary>
        public enum BasicFunctionType : int
        {
            Backup = 0,
            Restore,
            Manifest,
            Clone
        }

        string archivePath;

        BackupType backupType;

        /// <summary>
        /// Null and false both leave the date out of ArchivePath; only true adds it.
        /// </summary>
        bool? dateInArchiveName;

        Guid? dbid;

        BasicFunctionType function;

        string g2ServerUrl;

        /// <summary>
        /// Exposed unchanged through OverwriteArchive; the parser only ever sets it to null or
        /// true.
        /// </summary>
        bool? overWriteTargetFile;

        IValvivexServerConfig serverConfig;

        /// <summary>
        /// Chains to the one-argument constructor, so serverConfig is stored before the null check
        /// below. It ends with ValidateConfig, so an ais or agend type without a dbid fails here,
        /// before any caller can use the object.
        /// </summary>
        public OperationConfig(string archivePath,
                                IValvivexServerConfig serverConfig,
                                BackupType backupType,
                                Guid? dbid,
                                BasicFunctionType function,
                                bool? overWriteTargetFile,
                                bool? dateInArchiveName,
                                bool deleteSourceArchive,
                                string g2ServerUrl): this(serverConfig)
        {
            this.DeleteSourceArchive = deleteSourceArchive;
            this.overWriteTargetFile = overWriteTargetFile;
            this.dateInArchiveName = dateInArchiveName;

            // Without this check, the derived path properties would fail on their first read.
            if (serverConfig == null) throw new ArgumentException("Není předán ServerConfig", "ServerConfig");

            this.archivePath = archivePath;

            this.backupType = backupType;
            this.dbid = dbid;
            this.function = function;
            this.g2ServerUrl = g2ServerUrl;

            ValidateConfig();
        }

        /// <summary>
        /// Stores only the server config. Every other field keeps its default, so function is
        /// Backup and dbid is null, and ValidateConfig is not called.
        /// </summary>
        public OperationConfig(IValvivexServerConfig serverConfig)
        {
            this.serverConfig = serverConfig;
        }

        public string ArchivePath
        {
            get
            {
                string archiveFilePath;

                if (this.dateInArchiveName.HasValue && this.dateInArchiveName.Value)
                {
                    // Path.GetExtension returns only the last extension, dot included. For arch.7z
                    // the .7z is cut off and put back after the day, giving arch.<yyyy-MM-dd>.7z.
                    // For a path with no extension the extension is empty, so the date is simply
                    // appended after a dot.
                    string p = Path.GetExtension(archivePath);

                    archiveFilePath = archivePath.Remove(archivePath.Length - p.Length, p.Length)
                                        + "."
                                        + DateTime.Today.ToString("yyyy-MM-dd")
                                        + p;
                }
                else
                {
                    archiveFilePath = this.archivePath;
                }

                return archiveFilePath;
            }
        }

        public BackupType BackupType
        {
            get { return backupType; }
        }

        public string CoreDir
        {
            get { return Path.Combine(this.serverConfig.ResolveValvivexServerRootDir(), @"data\core"); }
        }

        public Guid? DbId
        {
            get { return dbid; }
        }

        public string DeployPath
        {
            get { return Path.Combine(this.serverConfig.ResolveValvivexServerRootDir(), "deploy.xml"); }
        }

        /// <summary>
        /// The parser always passes false; other values come only through the full constructor.
        /// </summary>
        public readonly bool DeleteSourceArchive;

        public BasicFunctionType Function
        {
            get { return function; }
        }

        public string G2ServerUrl
        {
            get { return this.g2ServerUrl; }
        }

        /// <summary>
        /// Uppercase label shown in the reporter banner and in Main's final success and failure
        /// lines; an undefined enum value gives ???.
        /// </summary>
        public string OperationName
        {
            get
            {
                string name;

                switch (this.function)
                {
                    case BasicFunctionType.Backup:
                        name = "ARCHIVACE";
                        break;
                    case BasicFunctionType.Restore:
                        name = "OBNOVA DUSLEDNA";
                        break;
                    case BasicFunctionType.Clone:
                        name = "KLONOVÁNÍ";
                        break;
                    case BasicFunctionType.Manifest:
                        name = "VÝPIS MANIFESTU";
                        break;
                    default:
                        name = "???";
                        break;
                }

                return name;
            }
        }

        public bool? OverwriteArchive
        {
            get { return overWriteTargetFile; }
        }

        public IValvivexServerConfig ServerConfig
        {
            get { return this.serverConfig; }
        }

        /// <summary>
        /// The parser sets this to the /parallel value for backups and to 1 for every other
        /// function; it is zero when an instance is built through a constructor alone.
        /// </summary>
        public int Parallelism { get; set; }

        public bool Verbose { get; set; }

        /// <summary>
        /// Built on ArchivePath, so with /d the temporary name carries the date too, as in
        /// arch.&lt;date&gt;.7z.part.
        /// </summary>
        public string TemporaryArchiveName
        {
            get { return ArchivePath + ".part"; }
        }

        public string UpdatesDir
        {
            get { return Path.Combine(this.serverConfig.ResolveValvivexServerRootDir(), @"data\updates\ais"); }
        }

        /// <summary>
        /// Reads args left to right. /parallel:N and the flag switches may appear anywhere, and a
        /// later switch overrides an earlier one. Every other argument becomes the next positional
        /// value, in the order path, backup type, G2 server URL, database id; from the fifth on, no
        /// case matches and the value is dropped. Bad values and a missing path throw
        /// ProgramArgumentException.
        /// </summary>
        public static OperationConfig ParseCommandLineArgs(string[] args)
        {
            Guid? dbid = null;
            string archivePath = null;
            BackupType? backupType = null;
            BasicFunctionType operation = BasicFunctionType.Backup;
            int argCounter = 0;

            bool? overwriteArchive = null;
            bool? dateInName = null;
            bool verbose = false;
            string g2ServerUrl = null;
            // Paralelismus zalohy (/parallel:N); N = 1 => sekvencni. Vychozi je pocet jader, nejvyse 3.
            int parallelism = Math.Max(1, Math.Min(3, Environment.ProcessorCount));

            foreach (string sw in args)
            {
                if (sw.StartsWith("/parallel:", StringComparison.OrdinalIgnoreCase))
                {
                    int par;
                    // Accepts only 1 to 16, so /parallel:0, /parallel:17 or /parallel:x all throw.
                    if (!int.TryParse(sw.Substring("/parallel:".Length), out par) || par < 1 || par > 16)
                    {
                        throw new Program.ProgramArgumentException(
                            string.Format("Parametr /parallel:N vyžaduje číslo 1-16, zadáno \"{0}\".", sw));
                    }

                    parallelism = par;
                    continue;
                }

                // These switches match exactly and case-sensitively, so /D falls through and is
                // taken as the next positional argument.
                switch (sw)
                {
                    case "/d":        dateInName        = true; break;
                    case "/o":        overwriteArchive  = true; break;
                    case "/v":        verbose           = true; break;
                    case "/restore":  operation         = BasicFunctionType.Restore; break;
                    case "/clone":    operation         = BasicFunctionType.Clone; break;
                    case "/manifest": operation         = BasicFunctionType.Manifest; break;

                    default:
                        switch (argCounter++)
                        {   // positional arguments in fixed order
                            case 0:
                                archivePath = sw;
                                break;

                            case 1:
                                BackupType bkt;
                                // Backup type names match case-insensitively.
                                if (Enum.TryParse(sw, true, out bkt))
                                {
                                    backupType = bkt;
                                    break;
                                }
                                throw new Program.ProgramArgumentException(string.Format("Byl zadán neznámý backuptype \"{0}\". Povolené hodnoty jsou {1}", sw, string.Join(", ", Enum.GetNames(typeof(BackupType)))));

                            case 2:
                                Uri url;
                                // Only an absolute URI passes; a relative path throws.
                                bool isUrl = Uri.TryCreate(sw, UriKind.Absolute, out url);
                                if (!isUrl)
                                {
                                    throw new Program.ProgramArgumentException(string.Format("Byl zadán špatně zaformátovaný identifikátor G2 serveru \"{0}\". Je očekávána url adresa.", sw));
                                }

                                g2ServerUrl = sw;
                                break;

                            case 3:
                                Guid g;
                                bool isGuid = Guid.TryParse(sw, out g);
                                // A value starting with the literal ais is parsed again without
                                // that prefix, so ais followed by a GUID gives the same id as the
                                // bare GUID.
                                if (!isGuid && sw.StartsWith("ais")) isGuid = Guid.TryParse(sw.Remove(0, "ais".Length), out g);
                                if (isGuid)
                                {
                                    dbid = g;
                                }
                                else
                                {
                                    throw new Program.ProgramArgumentException(string.Format("Byl zadán špatně zaformátovaný identifikátor databáze \"{0}\". Je očekáván Guid.", sw));
                                }
                                break;
                        }
                        
                        break;
                }

            }

            if (string.IsNullOrWhiteSpace(archivePath))
            {
                throw new Program.ProgramArgumentException("Nebyla zadána cesta, kam má být archivace provedena.");
            }

            // A restore with no backup type given takes the type from the manifest of the archive
            // at the raw path, with no date suffix. A missing dbid or server URL is filled from
            // the manifest too. A manifest type that does not parse leaves the type unset, so the
            // valvivex default below applies.
            if (!backupType.HasValue && operation == BasicFunctionType.Restore)
            {
                ManifestDocument mDoc = new ManifestDocument(archivePath);

                BackupType bkt;
                if (Enum.TryParse(mDoc.ManifestBackupType, out bkt)) backupType = bkt;

                if (!dbid.HasValue) dbid = mDoc.ManifestDbId;

                if (string.IsNullOrWhiteSpace(g2ServerUrl)) g2ServerUrl = mDoc.ManifestServerUrl;
            }

            ValvivexServerConfig serverConfig = new ValvivexServerConfig();

            // A validation error from the constructor is an ArgumentException, not a
            // ProgramArgumentException, so Main reports it as a general error with code -2 and no
            // usage text.
            OperationConfig cmdOperation = new OperationConfig(archivePath,
                                                                serverConfig,
                                                                backupType.HasValue ? backupType.Value : BackupType.valvivex,
                                                                dbid,
                                                                operation,
                                                                overwriteArchive,
                                                                dateInName,
                                                                false,
                                                                g2ServerUrl);
            cmdOperation.Verbose = verbose;
            // Only backups run in parallel; restore and clone always get 1.
            cmdOperation.Parallelism = operation == BasicFunctionType.Backup ? parallelism : 1;

            return cmdOperation;
        }

        public string ResolveValvivexServerRootDir()
        {
            return this.ServerConfig.ResolveValvivexServerRootDir();
        }

        public string ResolvePostgressPort()
        {
            return this.ServerConfig.ResolvePostgressPort();
        }

        /// <summary>
        /// Only the agend and ais types need a database id; every other type passes, even with a
        /// null dbid.
        /// </summary>
        public void ValidateConfig()
        {
            switch (this.backupType)
            {
                case BackupType.agend:
                case BackupType.ais:
                    if (dbid == null) throw new ArgumentException(string.Format("Pro obnovení konkrétního AISu je třeba zadat dbid"));
                    break;
            }
        }
    }
}
