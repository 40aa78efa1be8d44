using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using NodaTime.Serialization.SystemTextJson;

namespace StockTracker
{
    /// <summary>
    /// Class contains the portfolio data that is stored on disk.
    /// </summary>
    public class SavedPositions
    {
        /// <summary>
        /// Built once on first use and then shared by every save and load.
        /// </summary>
        private static JsonSerializerOptions _jsonOpts;

        /// <summary>
        /// Initializes a new instance of the <see cref="SavedPositions"/> class.
        /// </summary>
        public SavedPositions()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SavedPositions"/> class.
        /// </summary>
        public SavedPositions(Version ver, ObservableCollection<Position> positions)
        {
            Version = ver;
            Positions = positions;
        }

        /// <summary>
        /// Version number of application that saved this file.
        /// </summary>
        public Version Version { get; set; } = new(0, 0);

        public ObservableCollection<Position> Positions { get; set; } = new();

        /// <summary>
        /// Save portfolio to disk.
        /// </summary>
        public void Save(string path)
        {
            var json = JsonSerializer.Serialize(this, JsonOpts);
            // Overwrites any existing file at the path.
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Load the portfolio from disk.
        /// </summary>
        public static SavedPositions Load(string path)
        {
            var json = File.ReadAllText(path);
            // A file holding the JSON literal null deserializes to null, which is reported as
            // invalid data instead of being returned.
            return JsonSerializer.Deserialize<SavedPositions>(json, JsonOpts)
                   ?? throw new InvalidDataException($"Unable to load saved positions from '{path}'.");
        }

        public static JsonSerializerOptions JsonOpts
        {
            get
            {
                // Not locked, so two threads arriving first may each build options; both produce
                // the same settings.
                if (_jsonOpts is null)
                {
                    _jsonOpts = new JsonSerializerOptions
                    {
                        IgnoreReadOnlyProperties = true,
                        WriteIndented = true
                    }.ConfigureForNodaTime(NodaTime.DateTimeZoneProviders.Tzdb);
                }

                return _jsonOpts;
            }
        }
    }
}
