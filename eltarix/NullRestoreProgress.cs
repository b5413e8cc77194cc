namespace eltarix
{
    //--------------------------------------------------------------------
    /// <summary>
    /// Progress reporter that reports nowhere.
    /// </summary>
    public class NullRestoreProgress : IRestoreProgress
    {
        public static readonly NullRestoreProgress Instance = new NullRestoreProgress();

        public void BeginPhase( string caption )
        {
        }

        public void EndPhase()
        {
        }

        public void Message( string text )
        {
        }

        public void Report( int percent )
        {
        }
    }
}
