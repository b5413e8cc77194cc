using System.Diagnostics;

namespace eltarix.Gui
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Okno průvodce obnovou nad modelem <see cref="RestoreWizardViewModel"/>.
    /// </summary>
    public partial class RestoreWindow : System.Windows.Window
    {
        private readonly RestoreWizardViewModel viewModel;

        //--------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="RestoreWindow"/> class.
        /// </summary>
        /// <param name="trace">The trace source, to which all messages are traced.</param>
        /// <param name="archivePath">The suggested archive path.</param>
        public RestoreWindow( TraceSource trace, string archivePath )
        {
            this.InitializeComponent();

            this.viewModel = new RestoreWizardViewModel( trace, archivePath );
            this.viewModel.CloseRequested += ( s, e ) => this.Close();
            this.DataContext = this.viewModel;
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Gets the exit code provided by the view model.
        /// </summary>
        public int ExitCode
        {
            get { return this.viewModel.ExitCode; }
        }

        //--------------------------------------------------------------------
        protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
        {
            // Closing is refused while a restore runs, because RestoreService.Execute has stopped
            // the services and restarts them only when it ends.
            if ( this.viewModel.IsRunning )
            {
                System.Windows.MessageBox.Show(
                    this,
                    "Probíhá obnova databází, kterou není možné přerušit. Vyčkejte prosím na její dokončení.",
                    "Obnova CGMSERVERu",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information );

                e.Cancel = true;
            }
            else
            {
                // The view model is detached only when closing goes ahead; a cancelled close
                // leaves it attached.
                this.viewModel.Detach();
                base.OnClosing( e );
            }
        }
    }
}
