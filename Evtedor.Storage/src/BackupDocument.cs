using System.Text.Json;
using Evtedor.Core;

namespace Evtedor.Storage;

/// <summary>
/// The one JSON file a backup writes: personal state by drink id, settings by key, and photos by
/// file name as base64.
/// </summary>
public sealed record BackupDocument
{
    public Dictionary<string, PersonalState> Personal { get; init; } = new();
    public Dictionary<string, JsonElement> State { get; init; } = new();
    public Dictionary<string, string> Photos { get; init; } = new();

    public static BackupDocument Parse(string json) =>
        JsonSerializer.Deserialize<BackupDocument>(json, JsonDefaults.Options) ?? throw new InvalidDataException("Empty backup");
}
