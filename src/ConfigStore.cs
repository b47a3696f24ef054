using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AStockFloatWatch
{
    /// <summary>
    /// Settings, watchlist and the account that owns the watchlist, as JSON files in the same
    /// per-user folder as AuthStore. A missing or unreadable file gives the defaults.
    /// </summary>
    public sealed class ConfigStore
    {
        private readonly string _directory;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public ConfigStore()
        {
            _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AStockFloatWatch");
            Directory.CreateDirectory(_directory);
        }

        public AppSettings LoadSettings() { return Load<AppSettings>("settings.json") ?? new AppSettings(); }
        public void SaveSettings(AppSettings settings) { Save("settings.json", settings); }
        public WatchlistConfig LoadWatchlist() { return Load<WatchlistConfig>("watchlist.json") ?? new WatchlistConfig(); }
        public void SaveWatchlist(WatchlistConfig watchlist) { Save("watchlist.json", watchlist); }
        /// <summary>
        /// The account id whose list the local watchlist last took; 0 when none.
        /// </summary>
        public long LoadWatchlistOwner() { WatchlistOwner owner = Load<WatchlistOwner>("watchlist.owner.json"); return owner == null ? 0 : owner.accountId; }
        public void SaveWatchlistOwner(long accountId) { Save("watchlist.owner.json", new WatchlistOwner { accountId = accountId }); }

        private T Load<T>(string name) where T : class
        {
            string path = Path.Combine(_directory, name);
            try { if (File.Exists(path)) return _json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)); }
            catch { }
            return null;
        }

        private void Save(string name, object value)
        {
            File.WriteAllText(Path.Combine(_directory, name), _json.Serialize(value), new UTF8Encoding(false));
        }

        private sealed class WatchlistOwner
        {
            public long accountId { get; set; }
        }
    }
}
