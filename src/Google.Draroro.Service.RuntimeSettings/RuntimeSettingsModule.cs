/*
 * Persists runtime settings in the data store as UTF-8 text, one entry per setting under its
 * property name.
 */
using System.Text;
using Google.Draroro.Utils;
using Google.Play.Games.DataStore;

namespace Google.Draroro.Service.RuntimeSettings
{
    /// <summary>
    /// Keeps each setting in the data store under its name, as the text "true" or "false".
    /// </summary>
    public class RuntimeSettingsModule : IRuntimeSettingsModule
    {
        private readonly IDataStore _dataStore;

        public RuntimeSettingsModule(IDataStore dataStore)
        {
            _dataStore = Require.NotNull(dataStore);
        }

        public bool SystemIncompatibilityBypassed => Get(nameof(SystemIncompatibilityBypassed));

        public bool WhpxHasBeenActivated
        {
            get
            {
                return Get(nameof(WhpxHasBeenActivated));
            }
            set
            {
                // bool.ToString writes "True" or "False"; bool.TryParse in Get ignores case, so
                // the value reads back as written.
                _dataStore.Write(nameof(WhpxHasBeenActivated), Encoding.UTF8.GetBytes(value.ToString()));
            }
        }

        private bool Get(string name)
        {
            byte[] kept = _dataStore.Read(name);
            // A missing entry, text that doesn't parse, or a stored false all yield false; Trim
            // lets text such as "true\n" still parse as true.
            return kept != null && bool.TryParse(Encoding.UTF8.GetString(kept).Trim(), out bool value) && value;
        }
    }
}
