// Stand-in for the app package and its storage on the phone (Windows.ApplicationModel.Package, Windows.Storage):
// the package's folder is the program's own folder, and a '\' in a file name is a folder separator, as on the phone.
// LocalSettings are kept in LocalSettings.json in the current directory, read and written on every access.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public StorageFolder InstalledLocation { get; } = new StorageFolder(AppContext.BaseDirectory);
    }
}

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        private readonly string path;

        internal StorageFolder(string path)
        {
            this.path = path;
        }

        public Task<StorageFile> GetFileAsync(string name)
        {
            string file = Path.Combine(path, name.Replace('\\', Path.DirectorySeparatorChar));
            if (!File.Exists(file))
            {
                return Task.FromException<StorageFile>(new FileNotFoundException("File not found", file));
            }
            return Task.FromResult(new StorageFile(file));
        }
    }

    public sealed class StorageFile
    {
        private readonly string path;

        internal StorageFile(string path)
        {
            this.path = path;
        }

        public Task<Stream> OpenStreamForReadAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(path));
        }
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        public ApplicationDataContainerSettings Values { get; } = new ApplicationDataContainerSettings();
    }

    // Bool and string values keep their type in the file
    public sealed class ApplicationDataContainerSettings
    {
        private const string FILE_NAME = "LocalSettings.json";

        public int Count => Load().Count;

        public bool ContainsKey(string key) => Load().ContainsKey(key);

        // A missing key reads as null, as on the phone
        public object this[string key]
        {
            get => Load().GetValueOrDefault(key);
            set => Change(values => values[key] = value);
        }

        public void Add(string key, object value) => Change(values => values.Add(key, value));

        public bool Remove(string key)
        {
            bool removed = false;
            Change(values => removed = values.Remove(key));
            return removed;
        }

        private static Dictionary<string, object> Load()
        {
            var values = new Dictionary<string, object>();
            if (File.Exists(FILE_NAME))
            {
                foreach (JsonProperty property in JsonDocument.Parse(File.ReadAllText(FILE_NAME)).RootElement.EnumerateObject())
                {
                    // Only strings and bools load here, and a number in the file throws;
                    // LocalSettings on the phone keeps numbers and other types.
                    values[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetBoolean();
                }
            }
            return values;
        }

        private static void Change(Action<Dictionary<string, object>> change)
        {
            var values = Load();
            change(values);
            File.WriteAllText(FILE_NAME, JsonSerializer.Serialize(values));
        }
    }
}
