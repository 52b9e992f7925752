/*
 * Keeps this machine's settings in memory as one immutable record and mirrors it to a JSON file.
 * Each setter takes a lock, builds a changed copy of the record and saves it. The saved copy
 * replaces the in-memory one only after the file write succeeds. On construction it loads the
 * file, then reads a torreNex v1 SQLite database read-only. It copies the Spotify Client ID and
 * the Sonos settings from there only while the JSON has no value for them.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace TorreNex.Host.Settings;

/// <summary>
/// Settings that live on this machine in <c>%LOCALAPPDATA%\torreNex2\settings.json</c>: the Sonos switch and
/// input, the spiral, voice feedback and the Spotify Client ID.
/// </summary>
public sealed partial class HostSettings
{
    /// <summary>
    /// Guards _data for every getter and setter; the constructor runs before the instance is
    /// shared, so it saves without it.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>The spiral port used when none has been chosen.</summary>
    public const int DefaultSpiralPort = 8088;

    private readonly string _path;

    /// <summary>
    /// Replaced whole, never mutated, so a reader under the lock sees one consistent snapshot.
    /// </summary>
    private Data _data;

    public HostSettings(string path, string? v1DatabasePath, ILogger<HostSettings> log)
    {
        _path = path;
        // A missing or unparsable file yields null here, so all settings start at their defaults.
        _data = Read(path) ?? new(null);

        // The import runs only while no Client ID is stored. One that fails validation is dropped
        // and nothing is saved.
        if ( _data.SpotifyClientId == null && v1DatabasePath != null )
        {
            var fromV1 = ReadV1ClientId(v1DatabasePath);
            if ( fromV1 != null )
            {
                Save(_data with { SpotifyClientId = fromV1 });
                log.LogInformation("Imported the Spotify Client ID from torreNex v1.");
            }
        }

        // A null SonosEnabled means it was never set or imported, while SetSonosEnabled always
        // stores true or false. Only the input name is imported; its Uuid stays null.
        if ( _data.SonosEnabled == null && v1DatabasePath != null && ReadV1Sonos(v1DatabasePath) is (var enabled, var input) )
        {
            Save(_data with { SonosEnabled = enabled, SonosInputName = input });
            log.LogInformation("Imported Sonos settings from torreNex v1 (enabled: {Enabled}, input: {Input}).", enabled, input ?? "none");
        }
    }

    /// <summary>Off until it has been switched on or imported.</summary>
    public bool SonosEnabled
    {
        get
        {
            lock ( _gate )
            {
                // Maps null (never set) to false.
                return _data.SonosEnabled == true;
            }
        }
    }

    public (string? Uuid, string? Name) SonosInput
    {
        get
        {
            lock ( _gate )
            {
                return (_data.SonosInputUuid, _data.SonosInputName);
            }
        }
    }

    public void SetSonosEnabled(bool enabled)
    {
        lock ( _gate )
        {
            Save(_data with { SonosEnabled = enabled });
        }
    }

    public void SetSonosInput(string? uuid, string? name)
    {
        lock ( _gate )
        {
            Save(_data with { SonosInputUuid = uuid, SonosInputName = name });
        }
    }

    public (bool Enabled, string? Host, int Port) Spiral
    {
        get
        {
            lock ( _gate )
            {
                // A stored null port reads back as DefaultSpiralPort, 8088.
                return (_data.SpiralEnabled, _data.SpiralHost, _data.SpiralPort ?? DefaultSpiralPort);
            }
        }
    }

    public void SetSpiral(bool enabled, string? host, int port)
    {
        lock ( _gate )
        {
            // For example, SetSpiral(true, h, 8088) stores SpiralPort null and Spiral then reports
            // 8088, while port 9000 is stored as 9000.
            Save(_data with
            {
                SpiralEnabled = enabled,
                SpiralHost = host,
                // Only ever store a port the user chose; the default is stored as no port at all.
                SpiralPort = port == DefaultSpiralPort ? null : port,
            });
        }
    }

    public bool VoiceEnabled
    {
        get
        {
            lock ( _gate )
            {
                return _data.VoiceEnabled;
            }
        }
    }

    public void SetVoiceEnabled(bool enabled)
    {
        lock ( _gate )
        {
            Save(_data with { VoiceEnabled = enabled });
        }
    }

    /// <summary>The Spotify Client ID, or null when none has been set.</summary>
    public string? SpotifyClientId
    {
        get
        {
            lock ( _gate )
            {
                return _data.SpotifyClientId;
            }
        }
    }

    // A Spotify Client ID is 32 hex characters.
    [GeneratedRegex("^[0-9a-fA-F]{32}$")]
    private static partial Regex ClientIdPattern();

    public static bool IsValidSpotifyClientId(string? id) => id != null && ClientIdPattern().IsMatch(id);

    public void SetSpotifyClientId(string? clientId)
    {
        // Null passes and clears the ID. An invalid value throws before the lock, so nothing is
        // saved.
        if ( clientId != null && !IsValidSpotifyClientId(clientId) )
        {
            throw new ArgumentException("Not a Spotify Client ID.");
        }

        lock ( _gate )
        {
            // Stored lowercase, matching what the v1 import stores.
            Save(_data with { SpotifyClientId = clientId?.ToLowerInvariant() });
        }
    }

    /// <summary>Where the file lives.</summary>
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torreNex2", "settings.json");

    /// <summary>
    /// Writing to a temp file and then moving it over the real one means an interrupted write
    /// leaves the old settings file whole. If either step throws, _data is not updated, so memory
    /// keeps matching disk.
    /// </summary>
    private void Save(Data data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);

        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(data));
        File.Move(tmp, _path, overwrite: true);
        _data = data;
    }

    /// <summary>
    /// Only JSON errors are swallowed; I/O errors propagate. A file containing just "null" also
    /// deserializes to null.
    /// </summary>
    private static Data? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(path)) : null;
        }
        catch ( JsonException )
        {
            return null;
        }
    }

    /// <summary>
    /// The Sonos switch from v1's cvSettings, and the chosen input from AppearanceSetting under control name
    /// SonosInput. Off when the value is missing.
    /// </summary>
    private static (bool Enabled, string? Input)? ReadV1Sonos(string v1Path)
    {
        if ( !File.Exists(v1Path) )
        {
            return null;
        }

        try
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = v1Path, Mode = SqliteOpenMode.ReadOnly };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            bool enabled;
            using ( var command = new SqliteCommand("SELECT SonosEnabled FROM cvSettings LIMIT 1", connection) )
            {
                // SQLite has no boolean - v1 wrote 0/1 (older installs: "True"/"true").
                var value = command.ExecuteScalar();
                // For example, 1 gives "1" and so true, "True" is true, 0 or "false" is false, and
                // a missing row or NULL is false.
                enabled = value switch
                {
                    null or DBNull => false,
                    _ => value.ToString() is "1" or "True" or "true",
                };
            }

            // No row, or an empty one, means the kiosk never chose an input - leave it blank to pick one.
            string? input = null;
            // Caught separately so that a missing AppearanceSetting table still keeps the Sonos
            // switch already read.
            try
            {
                using var command = new SqliteCommand("SELECT ControlValue FROM AppearanceSetting WHERE iControl = 'SonosInput' LIMIT 1", connection);
                input = (command.ExecuteScalar() as string)?.Trim();
            }
            catch ( SqliteException )
            {
            }

            // A value of only whitespace trims to empty and becomes null.
            return (enabled, string.IsNullOrEmpty(input) ? null : input);
        }
        catch ( SqliteException )
        {
            // A database without cvSettings, or one that won't open, gives null, so no Sonos
            // import happens.
            return null;
        }
    }

    private static string? ReadV1ClientId(string v1Path)
    {
        if ( !File.Exists(v1Path) )
        {
            return null;
        }

        try
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = v1Path, Mode = SqliteOpenMode.ReadOnly };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = new SqliteCommand("SELECT SpotifyClientId FROM cvSettings LIMIT 1", connection);
            var value = (command.ExecuteScalar() as string)?.Trim();
            // Surrounding whitespace is trimmed before the 32-hex check, so " ABC…" is accepted
            // and stored lowercase.
            return IsValidSpotifyClientId(value) ? value!.ToLowerInvariant() : null;
        }
        catch ( SqliteException )
        {
            return null;
        }
    }

    /// <summary>
    /// Parameters carry defaults, so a JSON file missing any of these fields deserializes with the
    /// default for that field.
    /// </summary>
    private sealed record Data(
        string? SpotifyClientId,
        bool? SonosEnabled = null,
        string? SonosInputUuid = null,
        string? SonosInputName = null,
        bool SpiralEnabled = false,
        string? SpiralHost = null,
        int? SpiralPort = null,
        bool VoiceEnabled = false)
    {
        public string? SpotifyClientId { get; init; } = SpotifyClientId;
        public bool? SonosEnabled { get; init; } = SonosEnabled;
        public string? SonosInputUuid { get; init; } = SonosInputUuid;
        public string? SonosInputName { get; init; } = SonosInputName;
        public bool SpiralEnabled { get; init; } = SpiralEnabled;
        public string? SpiralHost { get; init; } = SpiralHost;
        public int? SpiralPort { get; init; } = SpiralPort;
        public bool VoiceEnabled { get; init; } = VoiceEnabled;
    }
}

/// <summary>The body of POST /api/settings/spotify-client: blank or null clears the Client ID.</summary>
public sealed record SpotifyClientRequest(string? ClientId);
