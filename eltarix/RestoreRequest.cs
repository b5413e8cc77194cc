using System;
using System.Collections.Generic;

namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Vstupní data pro plánování obnovy.
    /// </summary>
    public class RestoreRequest
    {
        //--------------------------------------------------------------------
        /// <summary>
        /// Předvolená řešení konfliktů pojmenovaných podle zdrojové databáze
        /// v archívu.
        /// </summary>
        public IDictionary<string, ConflictResolution> ConflictResolutions
        {
            get { return this.conflictResolutions; }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Dbid databáze, která je určena k obnově. Null obnovuje všechny archivované
        /// databáze.
        /// </summary>
        public Guid? SelectedDbid { get; set; }

        /// <summary>
        /// Keys are archived database names, matched case-insensitively.
        /// </summary>
        private readonly IDictionary<string, ConflictResolution> conflictResolutions = new Dictionary<string, ConflictResolution>( StringComparer.OrdinalIgnoreCase );
    }
}
