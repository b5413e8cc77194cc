using System;
using System.Windows;
using System.Windows.Threading;

namespace eltarix.Gui
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Progress reporter that updates the progress in
    /// <see cref="RestoreWizardViewModel"/> (caption, percent value,
    /// log lines). Updates from other threads are dispatched to the GUI thread.
    /// </summary>
    public class GuiRestoreProgress : IRestoreProgress
    {
        private readonly Dispatcher dispatcher;
        private readonly RestoreWizardViewModel viewModel;

        //--------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="GuiRestoreProgress"/> class.
        /// Must be created on the GUI (Dispatcher) thread.
        /// </summary>
        /// <param name="viewModel">The view model to be updated.</param>
        public GuiRestoreProgress( RestoreWizardViewModel viewModel )
        {
            this.viewModel = viewModel;
            // This captures the dispatcher of the creating thread; built on a worker thread, it
            // would hand updates to a thread with no window.
            this.dispatcher = Dispatcher.CurrentDispatcher;
        }

        #region IRestoreProgress Members

        //--------------------------------------------------------------------
        /// <summary>
        /// Begins a new operation (resetting the progress) with the specified caption.
        /// </summary>
        /// <param name="caption">The caption to be set onto the viewModel when it has none yet.</param>
        public void BeginPhase( string caption )
        {
            this.invoke( () =>
            {
                this.viewModel.ProgressPercent = 0;
                // The caption is set only when empty, so a step header already shown by Message is
                // not overwritten by a phase caption.
                if ( string.IsNullOrWhiteSpace( this.viewModel.ProgressCaption ) )
                {
                    this.viewModel.ProgressCaption = caption;
                }
            } );
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Ends the current operation.
        /// </summary>
        public void EndPhase()
        {
            this.invoke( () => this.viewModel.ProgressPercent = 100 );
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Adds the message to the plain log.
        /// </summary>
        /// <param name="text">The text of the message.</param>
        public void Message( string text )
        {
            if ( string.IsNullOrWhiteSpace( text ) )
            {
                return;
            }

            this.invoke( () =>
            {
                // Step headers from RestoreService start with "[n/total]", so only they replace
                // the caption; detail lines go only to the log.
                if ( text.StartsWith( "[", StringComparison.Ordinal ) )
                {
                    // Hlavičkový řádek kroku plánu - stane se ze něj průběžná titulní informace
                    this.viewModel.ProgressCaption = text;
                }

                this.viewModel.AppendLogLine( string.Format( "[{0:HH:mm:ss}] {1}", DateTime.Now, text ) );
            } );
        }

        //--------------------------------------------------------------------
        /// <summary>
        /// Reports the progress value (in percents) of the current operation.
        /// </summary>
        /// <param name="percent">The percentage to be reported - a value that fits in
        /// the range from 0 to 100. Values outside the range will be saturated.</param>
        public void Report(int percent)
        {
            if (percent < 0)
            {
                percent = 0;
            }

            if (percent > 100)
            {
                percent = 100;
            }

            // Calls from the GUI thread apply immediately; calls from other threads are queued, so
            // the order stays but the updates arrive later.
            this.invoke(() => this.viewModel.ProgressPercent = percent);
        }

        #endregion
        private void invoke( Action action )
        {
            if ( this.dispatcher.CheckAccess() )
            {
                action();
            }
            else
            {
                // BeginInvoke does not wait, so a worker thread reporting progress never blocks on
                // the GUI thread.
                this.dispatcher.BeginInvoke( action );
            }
        }
    }
}
