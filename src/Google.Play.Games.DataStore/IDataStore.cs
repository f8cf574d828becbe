namespace Google.Play.Games.DataStore
{
    /// <summary>
    /// Values kept across restarts, each under a key.
    /// </summary>
    public interface IDataStore
    {
        /// <summary>
        /// The bytes kept under key, or null where nothing is.
        /// </summary>
        byte[] Read(string key);

        void Write(string key, byte[] value);
    }
}
