namespace altetro
{
    /// <summary>
    /// The G2 server URL that a clone binds the restored AIS databases to.
    /// </summary>
    public interface INewG2ServerLocationMapping
    {
        string G2ServerUrl { get; }
    }
}
