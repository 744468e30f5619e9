/*
 * Reads and writes named app settings in the isolated storage application settings. The typed
 * getters fall back to a default when a setting is missing or cannot be read as that type. All
 * reads and writes go through GetValue, Set, HasId or Delete, and each of these locks the same
 * static object. Every change is saved at once, so callers never need a separate save.
 */
using System.Globalization;
using System.IO.IsolatedStorage;

namespace ObdaVia
{
    /// <summary>
    /// The app's settings, kept in the isolated storage application settings and saved at each
    /// change.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Static, so every Settings instance shares this one lock around the shared store.
        /// </summary>
        static readonly object gate = new object();

        IsolatedStorageSettings Store
        {
            get { return IsolatedStorageSettings.ApplicationSettings; }
        }

        public bool ToastNotificationsEnabled
        {
            get { return GetBool("ToastNotificationsEnabled", false); }
            set { Set("ToastNotificationsEnabled", value); }
        }

        public bool TileNotificationsEnabled
        {
            get { return GetBool("TileNotificationsEnabled", false); }
            set { Set("TileNotificationsEnabled", value); }
        }

        public bool VibrationEnabled
        {
            get { return GetBool("VibrationEnabled", true); }
            set { Set("VibrationEnabled", value); }
        }

        /// <summary>
        /// The value as text, or null when it is not set.
        /// </summary>
        public string Get(string id)
        {
            object value = GetValue(id);
            return value != null ? System.Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        public int GetInt(string id, int defaultValue)
        {
            object value = GetValue(id);
            if (value is int)
                return (int)value;

            int result;
            // A stored int is returned as it is; anything else is read as invariant text, so a
            // stored "42" gives 42, while "4.2" or a missing id gives defaultValue.
            return value != null && int.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public bool GetBool(string id, bool defaultValue)
        {
            object value = GetValue(id);
            if (value is bool)
                return (bool)value;

            bool result;
            // bool.TryParse ignores case, so a stored "True" or "false" parses; "1" or "yes" gives
            // defaultValue.
            return value != null && bool.TryParse(value.ToString(), out result) ? result : defaultValue;
        }

        /// <summary>
        /// A null value deletes the setting.
        /// </summary>
        public void Set(string id, object value)
        {
            if (value == null)
            {
                Delete(id);
                return;
            }

            lock (gate)
            {
                // Adds the setting or replaces its old value, whatever its earlier type.
                Store[id] = value;
                Store.Save();
            }
        }

        public bool HasId(string id)
        {
            lock (gate)
                return Store.Contains(id);
        }

        public void Delete(string id)
        {
            lock (gate)
            {
                // Saves only when something was really removed, so deleting a missing id costs no
                // write.
                if (Store.Contains(id))
                {
                    Store.Remove(id);
                    Store.Save();
                }
            }
        }

        object GetValue(string id)
        {
            // The check and the read sit under one lock, so a Delete on another thread cannot
            // remove the id between them.
            lock (gate)
                return Store.Contains(id) ? Store[id] : null;
        }
    }
}
