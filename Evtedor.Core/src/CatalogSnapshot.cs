/*
 * Holds the whole catalog as one record, plus the serializer options used to read it.
 */
using System.Text.Json;

namespace Evtedor.Core;

public sealed record CatalogSnapshot
{
	/// <summary>
	/// JSON that omits this field keeps 1, which the loader accepts.
	/// </summary>
	public int SchemaVersion { get; init; } = 1;
	public int CatalogRevision { get; init; }
	public Drink[] Drinks { get; init; } = [];
	public Glass[] Glassware { get; init; } = [];
	public Venue[] Venues { get; init; } = [];
}

public static class JsonDefaults
{
	public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
	{
		WriteIndented = true
	};
}
