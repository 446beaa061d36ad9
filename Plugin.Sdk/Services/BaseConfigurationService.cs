/*
 * Loads and saves one XML settings object per subclass in the terminal's configs directory, with
 * an in-memory cache in front of the files. Get tries the user file, then the base file, then
 * built-in defaults, and caches whichever wins. Save writes the user file, replaces the cached
 * copy and pushes the new object to Changed subscribers.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Xml.Serialization;
using LazyCache;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Services {
    public abstract class BaseConfigurationService<T> where T : class {
        private readonly Subject<T> _changed = new Subject<T>();
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));
        private readonly IPluginIntegrationService _integrationService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        protected BaseConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger) {
            _integrationService = integrationService;
            _appCache = appCache;
            _logger = logger;
        }

        protected abstract string BaseConfigFileName { get; }

        protected abstract string ConfigFileName { get; }

        public IObservable<T> Changed => _changed;

        protected abstract T GetDefaultConfig();

        public T Get() {
            // Cached under the user file name, so this chain runs only until an entry exists, and
            // Save replaces that entry. A file that fails to parse counts as missing, so the next
            // source is tried.
            return _appCache.GetOrAdd(ConfigFileName, () => Read(ConfigFileName) ?? Read(BaseConfigFileName) ?? GetDefaultConfig());
        }

        public void Save(T config) {
            // File.Create truncates an existing file; if serialization throws, the cache and the
            // subscribers are left untouched.
            using (var stream = File.Create(GetPath(ConfigFileName))) _serializer.Serialize(stream, config);

            _appCache.Add(ConfigFileName, config);
            _changed.OnNext(config);
        }

        private T? Read(string fileName) {
            var path = GetPath(fileName);

            try {
                if (!File.Exists(path)) return null;
                using (var stream = File.OpenRead(path)) return (T)_serializer.Deserialize(stream);
            }
            catch (Exception exception) {
                // Any failure, from access to a malformed XML document, is logged here and treated
                // like a missing file.
                _logger.Error(exception, "Не удалось прочитать настройки из файла {0}", path);
                return null;
            }
        }

        private string GetPath(string fileName) => Path.Combine(_integrationService.GetConfigsDirectoryPath(), fileName);
    }
}
