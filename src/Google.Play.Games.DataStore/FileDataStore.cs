using System.IO;
using Google.Draroro.Utils;

namespace Google.Play.Games.DataStore
{
    /// <summary>
    /// Keeps each value in a file of its own, named after its key, in one folder.
    /// </summary>
    public class FileDataStore : IDataStore
    {
        private readonly string _directory;

        public FileDataStore(string directory)
        {
            _directory = Require.NotNull(directory);
            Directory.CreateDirectory(directory);
        }

        public byte[] Read(string key)
        {
            string path = PathOf(key);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public void Write(string key, byte[] value) => File.WriteAllBytes(PathOf(key), value);

        private string PathOf(string key) => Path.Combine(_directory, key);
    }
}
