namespace altetro
{
    /// <summary>
    /// Manifest settings together with the path the manifest is written to.
    /// </summary>
    public interface IManifestCreatorConfig : IManifestCreatorBaseConfig
    {
        string Manifestpath { get; }
    }
}
