using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// JSON documents keyed by a path ("Users/12", "Teams/3"), with the time each was last updated, in
/// one SQLite file. The settings scopes are documents under "Settings/".
/// </summary>
public class DocumentDatabase : IDynamicSettingsSource
{
    private const string SettingsPrefix = "Settings/";
    private readonly string _connectionString;

    /// <summary>
    /// Opening creates the SQLite file if it is missing; the table is created once.
    /// </summary>
    public DocumentDatabase(string filePath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = filePath }.ToString();
        // Every operation opens and disposes its own connection; none is kept open.
        using var connection = Open();
        Command(connection, "CREATE TABLE IF NOT EXISTS Documents (Path TEXT PRIMARY KEY, Json TEXT NOT NULL, UpdatedUtcTime TEXT NOT NULL)").ExecuteNonQuery();
    }

    public async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        // No row yields null, and a missing path returns default(T).
        var json = (string)await Command(connection, "SELECT Json FROM Documents WHERE Path = @path", ("@path", path))
            .ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return json == null ? default : JsonConvert.DeserializeObject<T>(json);
    }

    public async Task<T[]> GetAllAsync<T>(string pathPrefix, CancellationToken cancellationToken = default)
    {
        var documents = new List<T>();
        using var connection = Open();
        // substr is used instead of LIKE, so '%' and '_' in a prefix match literally. The
        // comparison is case-sensitive. ORDER BY is textual: "Teams/10" sorts before "Teams/2".
        using var reader = await Command(connection, "SELECT Json FROM Documents WHERE substr(Path, 1, length(@prefix)) = @prefix ORDER BY Path", ("@prefix", pathPrefix))
            .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            documents.Add(JsonConvert.DeserializeObject<T>(reader.GetString(0)));
        return documents.ToArray();
    }

    public async Task SaveAsync<T>(string path, T document, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        // The upsert keeps one row per path and refreshes UpdatedUtcTime on every save.
        await Command(connection,
                "INSERT INTO Documents (Path, Json, UpdatedUtcTime) VALUES (@path, @json, @time) ON CONFLICT(Path) DO UPDATE SET Json = excluded.Json, UpdatedUtcTime = excluded.UpdatedUtcTime",
                ("@path", path), ("@json", JsonConvert.SerializeObject(document)), ("@time", DateTime.UtcNow))
            .ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        await Command(connection, "DELETE FROM Documents WHERE Path = @path", ("@path", path))
            .ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The path and update time of each document whose path fits the pattern, a path prefix ending
    /// in "*".
    /// </summary>
    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string searchPattern, DocumentQuery query)
    {
        using var connection = Open();
        using var reader = await Command(connection, "SELECT Path, UpdatedUtcTime FROM Documents WHERE substr(Path, 1, length(@prefix)) = @prefix ORDER BY Path",
            ("@prefix", searchPattern.TrimEnd('*'))).ExecuteReaderAsync().ConfigureAwait(false);
        // The stored text carries no kind, so the value is marked UTC on reading.
        while (await reader.ReadAsync().ConfigureAwait(false))
            yield return new DocumentMetadata(reader.GetString(0), DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc));
    }

    /// <summary>
    /// The next id of a collection, counted in the document "Ids/{collection}"; an id is never
    /// handed out twice.
    /// </summary>
    public async Task<int> NextIdAsync(string collection, CancellationToken cancellationToken = default)
    {
        using var connection = Open();
        // One statement both reads and bumps the counter, so two callers never get the same id.
        // The first call stores and returns 1; a stored 5 returns 6. The "Ids/" prefix keeps
        // counters out of reads under "Teams/".
        var id = await Command(connection,
                "INSERT INTO Documents (Path, Json, UpdatedUtcTime) VALUES (@path, '1', @time) ON CONFLICT(Path) DO UPDATE SET Json = CAST(Json AS INTEGER) + 1, UpdatedUtcTime = excluded.UpdatedUtcTime RETURNING Json",
                ("@path", "Ids/" + collection), ("@time", DateTime.UtcNow))
            .ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // The insert returns the text '1' and the update returns an integer; Convert.ToInt32 takes
        // both.
        return Convert.ToInt32(id);
    }

    /// <summary>
    /// Blocks on the read. Two documents holding an equal Scope would make ToDictionary throw.
    /// </summary>
    public IReadOnlyDictionary<SettingsScope, DynamicSettings> LoadScopes() =>
        GetAllAsync<StoredScope>(SettingsPrefix).GetAwaiter().GetResult()
            .ToDictionary(a => a.Scope, a => new DynamicSettings(a.Values));

    /// <summary>
    /// A scope without Id is saved at "Settings/{Type}", others at "Settings/{Type}/{Id}".
    /// </summary>
    public Task SaveScopeAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken) =>
        SaveAsync(SettingsPrefix + scope.Type + (scope.Id == null ? "" : "/" + scope.Id), new StoredScope(scope, settings.Root), cancellationToken);

    /// <summary>
    /// The scope is stored with its values, so loading never parses the path.
    /// </summary>
    private record StoredScope(SettingsScope Scope, JObject Values);

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Values are always bound as parameters, never spliced into the SQL text.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }
}

public record DocumentMetadata(string Path, DateTime UpdatedUtcTime);

/// <summary>
/// Which documents a read takes; All takes every document.
/// </summary>
public record DocumentQuery
{
    public static DocumentQuery All { get; } = new();
}
