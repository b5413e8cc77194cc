namespace eltarix.Gui
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Řádek plánu - zdrojová databáze, její AIS a popis toho, co se při obnově
    /// stane, s barvou zvýraznění; nahrazení konfliktní databáze je zvýrazněno červeně.
    /// </summary>
    public class PlanItemViewModel
    {
        //--------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="PlanItemViewModel"/> class.
        /// </summary>
        /// <param name="item">The item from concerning the plan.</param>
        public PlanItemViewModel( RestorePlanItem item )
        {
            this.Title = string.Format( "{0}   {1} {2}", item.SourceDbName, item.AisType, item.AisUrl );
            switch ( item.Action )
            {
                case RestoreAction.Create:
                    this.Detail = "nová databáze, napojí se na tento AIS";
                    this.DetailBrush = "#555555";
                    break;
                case RestoreAction.ReplaceSameDbid:
                    this.Detail = "přepíše stejnojmennou databázi, napojení na AIS beze změny";
                    this.DetailBrush = "#555555";
                    break;
                // Any other action is shown as the destructive red replacement.
                default:    // RestoreAction.ReplaceConflicting
                    this.Detail = string.Format( "NAHRADÍ databázi {0}, která bude i s daty ODSTRANĚNA", item.ObsoleteDbName );
                    this.DetailBrush = "#B00020";
                    break;
            }
        }

        /// <summary>
        /// Gets the action text (detail of the action to be performed).
        /// </summary>
        public string Detail { get; private set; }

        /// <summary>
        /// Gets the hex colour of the detail brush.
        /// </summary>
        public string DetailBrush { get; private set; }

        /// <summary>
        /// Gets the title (source database and its AIS).
        /// </summary>
        public string Title { get; private set; }
    }
}
