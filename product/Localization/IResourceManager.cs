namespace Zennenex.Localization
{
    /// <summary>One registered table of localised texts.</summary>
    public interface IResourceManager
    {
        string Name { get; }

        /// <summary>The text for the key, or null when this table has none.</summary>
        string GetString(string key);
    }
}
