namespace Evtedor.Core;

/// <summary>
/// Curation details for a particular wine vintage.
/// </summary>
public sealed record WineVintage(
	int Vintage,
	string Bottling,
	int StartYear,
	int EndYear,
	string Source,
	string SourceURL);

/// <summary>
/// Guide metadata for a drink.
/// </summary>
public sealed record WineGuide(string Pairings, string Serving);

/// <summary>
/// Catalog drink; Artwork and Thumbnail are bare file names.
/// </summary>
public sealed record Drink(
	string Id,
	string Name,
	string Artwork,
	string Thumbnail);

/// <summary>
/// Serving vessel.
/// </summary>
public sealed record Glass(
	string Name,
	string History,
	string Artwork,
	string SourceURL);

/// <summary>
/// Serving venue.
/// </summary>
public sealed record Venue(
	string Id,
	string Name,
	string Location,
	string Notes,
	string Website,
	string Address,
	string Phone,
	string Kind);
