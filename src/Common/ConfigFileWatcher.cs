/*
 * Calls registered handlers when an XML file in the config directory is changed, created or
 * renamed. The first Watch call creates one shared FileSystemWatcher and the handler map; later
 * calls only add handlers under a file-name key. On each event the changed path becomes a name
 * relative to the config directory. The handlers for that name are copied under the lock and then
 * invoked outside it with the event's Name. Files in subdirectories raise no events, since the
 * watcher keeps its default of not including them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alvotia.EasySocket.Common
{
    public class ConfigFileWatcher
    {
        public delegate void ConfigFileHandler(string type);

        private static string _configFullPath;
        private static FileSystemWatcher _configWatcher;
        private static Dictionary<string, List<ConfigFileHandler>> _configFileWatchHandlers;

        public static void Watch(string filename, ConfigFileHandler handler)
        {
            List<ConfigFileHandler> fileWatchHandlers;
            if (_configWatcher == null)
            {
                _configFileWatchHandlers = new Dictionary<string, List<ConfigFileHandler>>();
                _configWatcher = new FileSystemWatcher();
                // The trailing separator makes the Uri in OnFileChanged treat this path as a
                // directory: with base /srv/config/ the file /srv/config/game.xml becomes
                // game.xml, while without it the result would be config/game.xml.
                _configFullPath = Path.GetFullPath(Util.ConfigPath) + Path.DirectorySeparatorChar;
                _configWatcher.Path = _configFullPath;
                _configWatcher.NotifyFilter = NotifyFilters.LastAccess |
                                              NotifyFilters.LastWrite |
                                              NotifyFilters.FileName |
                                              NotifyFilters.DirectoryName;
                _configWatcher.Filter = "*.xml";
                _configWatcher.Changed += OnFileChanged;
                _configWatcher.Created += OnFileChanged;
                _configWatcher.Renamed += OnFileChanged;
                _configWatcher.EnableRaisingEvents = true;
            }

            lock (_configFileWatchHandlers)
            {
                if (!_configFileWatchHandlers.TryGetValue(filename, out fileWatchHandlers))
                {
                    fileWatchHandlers = new List<ConfigFileHandler>();
                    _configFileWatchHandlers.Add(filename, fileWatchHandlers);
                }
                // Registering the same handler twice makes it run twice per event.
                fileWatchHandlers.Add(handler);
            }
        }

        static void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            var uri = new Uri(_configFullPath);
            var filename = uri.MakeRelativeUri(new Uri(e.FullPath)).ToString();
            List<ConfigFileHandler> handlers;
            // The handlers are copied under the lock, so a handler registered meanwhile waits for
            // the next event.
            lock (_configFileWatchHandlers)
            {
                if (_configFileWatchHandlers.TryGetValue(filename, out handlers))
                    handlers = new List<ConfigFileHandler>(handlers);
            }
            if (handlers != null)
            {
                foreach (var handler in handlers)
                {
                    handler(e.Name);
                }
            }
        }
    }

}
