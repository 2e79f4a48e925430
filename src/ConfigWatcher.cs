/*
 * Reloads the config file when the player edits and saves it while the game runs. The file
 * system watcher reports on a worker thread, so it only sets a flag; a coroutine on the plug-in
 * picks the flag up on the main thread, reloads the file and raises Cfg.Changed there.
 */
using System.Collections;
using System.IO;

namespace PritaNex
{
    internal static class ConfigWatcher
    {
        private static FileSystemWatcher _watcher;
        private static volatile bool _dirty;

        internal static void Start(Plugin plugin)
        {
            string path = plugin.Config.ConfigFilePath;
            _watcher?.Dispose();
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName
            };
            _watcher.Changed += (s, e) => _dirty = true;
            _watcher.Created += (s, e) => _dirty = true;
            _watcher.Renamed += (s, e) => _dirty = true;
            _watcher.EnableRaisingEvents = true;
            plugin.StartCoroutine(Poll(plugin));
        }

        private static IEnumerator Poll(Plugin plugin)
        {
            while (true)
            {
                yield return null;
                if (!_dirty || !File.Exists(plugin.Config.ConfigFilePath)) continue;
                _dirty = false;
                try
                {
                    plugin.Config.Reload();
                    Plugin.Log.LogInfo("Config file reloaded");
                    Cfg.RaiseChanged();
                }
                catch (IOException ex)
                {
                    // The editor may still hold the file; try again on the next change.
                    Plugin.Log.LogWarning("Config reload failed: " + ex.Message);
                }
            }
        }
    }
}
