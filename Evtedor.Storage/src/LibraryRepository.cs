/*
 * Stores personal records and keyed state values as JSON text in two SQLite tables, and turns them
 * into a single backup JSON string and back. The constructor opens the database and creates the
 * tables; reads deserialize the stored JSON, and writes upsert it. Backup embeds each existing
 * photo file as base64 keyed by its SHA-256 hash plus extension and points the record's Photo at
 * that key. Restore stages those photos, copies them into a photos folder beside the database and
 * upserts records and state in one transaction. State keys starting with "locker" in any case are
 * skipped on both sides.
 */
using System.Text.Json;
using Evtedor.Core;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace Evtedor.Storage;

public sealed class LibraryRepository : IDisposable
{
    private readonly SqliteConnection connection;
    private readonly string root;
    public LibraryRepository(string path)
    {
        // root is the folder that holds the database file; restore puts its staging and photos
        // folders there.
        root = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(root);
        connection = new(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        connection.Open();
        using var create = connection.CreateCommand();
        // CREATE TABLE IF NOT EXISTS keeps existing rows when an existing file is reopened.
        create.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS personal(id TEXT PRIMARY KEY,json TEXT NOT NULL); CREATE TABLE IF NOT EXISTS state(key TEXT PRIMARY KEY,json TEXT NOT NULL); PRAGMA user_version=1;";
        create.ExecuteNonQuery();
    }

    public async Task<PersonalState> GetPersonalAsync(string id, CancellationToken ct = default)
    {
        using var cmd = connection.CreateCommand(); cmd.CommandText = "SELECT json FROM personal WHERE id=$id"; cmd.Parameters.AddWithValue("$id", id);
        // A missing row and a stored JSON null both give a new default PersonalState, so callers
        // never receive null.
        return await cmd.ExecuteScalarAsync(ct) is string json ? JsonSerializer.Deserialize<PersonalState>(json, JsonDefaults.Options) ?? new() : new();
    }

    public async Task<Dictionary<string, PersonalState>> ReadAllAsync(CancellationToken ct = default)
    {
        var result = new Dictionary<string, PersonalState>();
        using var cmd = connection.CreateCommand(); cmd.CommandText = "SELECT id,json FROM personal";
        using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(r.GetString(0), JsonSerializer.Deserialize<PersonalState>(r.GetString(1), JsonDefaults.Options) ?? new());
        return result;
    }

    public Task SavePersonalAsync(string id, PersonalState value, CancellationToken ct = default) => WriteAsync("personal","id",id,JsonSerializer.Serialize(value,JsonDefaults.Options),ct);
    /// <summary>
    /// table and column are spliced into the SQL text, so only the fixed names from the two Save
    /// methods belong here; key and json are bound as parameters. An existing key has its json
    /// replaced.
    /// </summary>
    private async Task WriteAsync(string table,string column,string key,string json,CancellationToken ct)
    {
        using var cmd = connection.CreateCommand();cmd.CommandText=$"INSERT INTO {table}({column},json) VALUES($id,$json) ON CONFLICT({column}) DO UPDATE SET json=excluded.json";cmd.Parameters.AddWithValue("$id",key);cmd.Parameters.AddWithValue("$json",json);await cmd.ExecuteNonQueryAsync(ct);
    }
    public Task SaveStateAsync<T>(string key, T value, CancellationToken ct = default) => WriteAsync("state","key",key,JsonSerializer.Serialize(value,JsonDefaults.Options),ct);
    public async Task<T?> LoadStateAsync<T>(string key, CancellationToken ct = default)
    {
        using var cmd = connection.CreateCommand(); cmd.CommandText = "SELECT json FROM state WHERE key=$id"; cmd.Parameters.AddWithValue("$id", key);
        // A missing key returns default(T), for example null for a class or 0 for int.
        return await cmd.ExecuteScalarAsync(ct) is string json ? JsonSerializer.Deserialize<T>(json, JsonDefaults.Options) : default;
    }

    public async Task<string> BackupAsync(CancellationToken ct = default)
    {
        var rows = await ReadAllAsync(ct);
        var photos = new Dictionary<string, string>();
        // Looping over a copy of the keys lets the loop replace entries in rows without iterating
        // the dictionary it changes.
        foreach (var id in rows.Keys.ToArray())
        {
            var state = rows[id];
            // A record whose Photo is empty or names no existing file keeps its Photo unchanged.
            if (state.Photo.Length > 0 && File.Exists(state.Photo))
            {
                var bytes = await File.ReadAllBytesAsync(state.Photo, ct);
                // 20971520 bytes is 20 × 1024 × 1024; one larger photo aborts the whole backup.
                if (bytes.Length > 20971520) throw new InvalidDataException("Photo exceeds backup size limit.");
                // The key is the lowercase hex digest plus the original extension, such as
                // "ab12…ef.jpg", so identical files share one entry.
                var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() + Path.GetExtension(state.Photo);
                photos[hash] = Convert.ToBase64String(bytes);
                rows[id] = state with { Photo = hash };
            }
        }
        var values = new Dictionary<string,JsonElement>();
        using var cmd = connection.CreateCommand(); cmd.CommandText = "SELECT key,json FROM state";
        using var reader = await cmd.ExecuteReaderAsync(ct);
        // Each value is cloned because the parsed document is disposed at the end of the block.
        while(await reader.ReadAsync(ct)) { var key=reader.GetString(0); if(!key.StartsWith("locker",StringComparison.OrdinalIgnoreCase)){using var doc=JsonDocument.Parse(reader.GetString(1));values[key]=doc.RootElement.Clone();} }
        return JsonSerializer.Serialize(new BackupDocument{Personal=rows,State=values,Photos=photos},JsonDefaults.Options);
    }

    public async Task RestoreAsync(string json, CancellationToken ct = default)
    {
        var data = BackupDocument.Parse(json);
        // All names are checked before anything is written, so no name with a directory part
        // reaches Path.Combine.
        foreach (var name in data.Photos.Keys) if (!IsPlainFileName(name)) throw new InvalidDataException("Backup contains an invalid photo name.");
        // The staging folder has a unique name, and the finally block deletes it with its contents
        // whether the restore succeeds or fails.
        var staging = Path.Combine(root, "restore-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var (hash, base64) in data.Photos) await File.WriteAllBytesAsync(Path.Combine(staging, hash), Convert.FromBase64String(base64), ct);
            var photoRoot = Path.Combine(root, "photos"); Directory.CreateDirectory(photoRoot);
            using var tx = connection.BeginTransaction();
            // A Photo that matches a backup key is copied into the photos folder once and becomes
            // that full path; any other non-empty Photo is cleared because no file was restored
            // for it. Rows are upserted, so records missing from the backup remain.
            foreach (var (id, original) in data.Personal) { var state = original; if (data.Photos.ContainsKey(state.Photo)) { var path = Path.Combine(photoRoot, state.Photo); if (!File.Exists(path)) File.Copy(Path.Combine(staging, state.Photo), path); state = state with { Photo = path }; } else if (state.Photo.Length > 0) state = state with { Photo = "" }; using var cmd = connection.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "INSERT INTO personal(id,json) VALUES($id,$json) ON CONFLICT(id) DO UPDATE SET json=excluded.json"; cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(state, JsonDefaults.Options)); await cmd.ExecuteNonQueryAsync(ct); }
            foreach (var (key, value) in data.State) { if(key.StartsWith("locker",StringComparison.OrdinalIgnoreCase))continue; using var cmd=connection.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO state(key,json) VALUES($key,$json) ON CONFLICT(key) DO UPDATE SET json=excluded.json";cmd.Parameters.AddWithValue("$key",key);cmd.Parameters.AddWithValue("$json",value.GetRawText());await cmd.ExecuteNonQueryAsync(ct);}
            // If anything throws before this point, the uncommitted transaction is rolled back
            // when disposed, but photos already copied stay.
            await tx.CommitAsync(ct);
        }
        finally { Directory.Delete(staging, true); }
    }
    /// <summary>
    /// Only a bare name passes: not empty, not "." or "..", no directory part and no invalid
    /// file-name characters.
    /// </summary>
    private static bool IsPlainFileName(string name) =>
        name.Length > 0 && name != "." && name != ".." && Path.GetFileName(name) == name && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    public void Dispose() => connection.Dispose();
}
