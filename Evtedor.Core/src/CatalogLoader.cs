/*
 * Reads a catalog snapshot from a JSON stream using the shared web-style options and returns it
 * only after checking the schema, drink identities and artwork file names, throwing
 * InvalidDataException otherwise.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Evtedor.Core;

public static class CatalogLoader
{
	public static async Task<CatalogSnapshot> LoadAsync(Stream stream, CancellationToken ct = default)
	{
		var snap = await JsonSerializer.DeserializeAsync<CatalogSnapshot>(stream, JsonDefaults.Options, ct)
			?? throw new InvalidDataException("Empty catalog");

		// Duplicates fail on the count check: ids "a", "a", "b" give 2 distinct ids against 3
		// drinks.
		if (snap.SchemaVersion != 1 ||
			snap.Drinks.Any(d => string.IsNullOrWhiteSpace(d.Id) || string.IsNullOrWhiteSpace(d.Name)) ||
			snap.Drinks.Select(d => d.Id).Distinct().Count() != snap.Drinks.Length)
			throw new InvalidDataException("Invalid catalog identities or schema");

		foreach (var d in snap.Drinks)
		{
			// Both names must stay bare file names.
			foreach (var p in new[] { d.Artwork, d.Thumbnail })
				if (p.Contains("/") || p.Contains("\\") || p.Contains(".."))
					throw new InvalidDataException("Invalid artwork path");
		}

		return snap;
	}
}
