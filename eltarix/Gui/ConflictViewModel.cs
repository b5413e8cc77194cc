using System.Windows.Input;

namespace eltarix.Gui
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Jeden konflikt AIS - zdrojová databáze v archívu, cílová databáze
    /// napojená na tentýž AIS a volba řešení konfliktu.
    /// </summary>
    public class ConflictViewModel : ViewModelBase
    {
        private readonly RestoreConflict conflict;
        private bool isChangeAisUrl;
        private bool isOverwrite;
        private string newAisUrl;

        public ConflictViewModel( RestoreConflict conflict )
        {
            this.conflict = conflict;
            // The suggested new URL starts as the conflicting one, so it is already non-blank;
            // IsResolved then depends only on the chosen option until the user clears the text.
            this.newAisUrl = conflict.AisUrl != null ? conflict.AisUrl.OriginalString : null;
            // The name is built from the source database name, so each conflict gets its own
            // radio-button group.
            this.GroupName = string.Format( "conflict_{0}", conflict.SourceDbName );
        }

        /// <summary>
        /// Gets the conflict description to be presented to the user.
        /// </summary>
        public string Description
        {
            get
            {
                return string.Format(
                    "Obnovovaná databáze {0} je napojena na AIS {1} {2}, na který je na tomto počítači již napojena databáze {3}.",
                    conflict.SourceDbName,
                    conflict.AisType,
                    conflict.AisUrl,
                    conflict.ConflictingTargetDbName );
            }
        }

        /// <summary>
        /// Gets the name of the radio-button group (conflict resolution is exclusive).
        /// </summary>
        public string GroupName { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the AIS URL is to be changed.
        /// </summary>
        public bool IsChangeAisUrl
        {
            get { return this.isChangeAisUrl; }
            set { if ( this.SetProperty( ref this.isChangeAisUrl, value ) ) this.RaiseResolved(); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current DB is to be overwritten.
        /// </summary>
        public bool IsOverwrite
        {
            get
            {
                return this.isOverwrite;
            }

            set
            {
                if (this.SetProperty(ref this.isOverwrite, value))
                {
                    this.RaiseResolved();
                }
            }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// True, pokud je známé vyřešení konfliktu.
        /// </summary>
        public bool IsResolved
        {
            get
            {
                // Overwrite needs no URL; changing the URL counts as resolved only with a
                // non-blank URL, and the URL is checked only during planning.
                if ( this.isOverwrite )
                {
                    return true;
                }
                return this.isChangeAisUrl && !string.IsNullOrWhiteSpace( this.newAisUrl );
            }
        }

        /// <summary>
        /// Gets or sets the proposed new AIS URL.
        /// </summary>
        public string NewAisUrl
        {
            get { return this.newAisUrl; }
            set { if ( this.SetProperty( ref this.newAisUrl, value ) ) this.RaiseResolved(); }
        }

        /// <summary>
        /// Gets the text of the overwrite option.
        /// </summary>
        public string OverwriteText
        {
            get
            {
                return string.Format(
                    "odstranit databázi {0} a obnovit data pod novým jménem {1}",
                    conflict.ConflictingTargetDbName,
                    conflict.SourceDbName );
            }
        }

        /// <summary>
        /// Gets the original (archived) database name.
        /// </summary>
        public string SourceDbName
        {
            get { return conflict.SourceDbName; }
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Converts this conflict resolution into its preparation for actual restoration.
        /// </summary>
        /// <returns>The conflict resolution structure.</returns>
        public ConflictResolution ToResolution()
        {
            // Napojení mezi UI a logikou, která ovládá konflikty v obnově.
            if ( this.isChangeAisUrl )
            {
                return ConflictResolution.ChangeAisUrl( this.newAisUrl );
            }
            if ( this.isOverwrite )
            {
                return ConflictResolution.Overwrite();
            }
            return ConflictResolution.Abort();
        }

        /// <summary>
        /// Raises the notification about the resolution state having changed.
        /// </summary>
        private void RaiseResolved()
        {
            this.RaisePropertyChanged( "IsResolved" );
            // This makes WPF re-query commands whose CanExecute depends on IsResolved, through
            // RelayCommand's RequerySuggested.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
