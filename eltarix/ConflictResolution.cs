namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// The user's answer to a <see cref="RestoreConflict"/>.
    /// </summary>
    public class ConflictResolution
    {
        private ConflictResolution( ConflictResolutionType resolutionType, string newAisUrl )
        {
            this.ResolutionType = resolutionType;
            this.NewAisUrl = newAisUrl;
        }

        /// <summary>
        /// The URL the restored database is bound to instead, for <see cref="ConflictResolutionType.ChangeAisUrl"/>.
        /// </summary>
        public string NewAisUrl { get; private set; }

        public ConflictResolutionType ResolutionType { get; private set; }

        public static ConflictResolution Abort()
        {
            return new ConflictResolution( ConflictResolutionType.Abort, null );
        }

        public static ConflictResolution ChangeAisUrl( string newAisUrl )
        {
            return new ConflictResolution( ConflictResolutionType.ChangeAisUrl, newAisUrl );
        }

        public static ConflictResolution Overwrite()
        {
            return new ConflictResolution( ConflictResolutionType.Overwrite, null );
        }
    }
}
