/*
 * Keeps user notes, flags, photo and groups as an immutable record whose strings and arrays
 * default to empty.
 */
namespace Evtedor.Core
{
	/// <summary>Notes, favorites, hidden flags, media.</summary>
	public sealed record PersonalState
	{
		public bool Favorite { get; init; }
		public bool Hidden { get; init; }
		public bool Learn { get; init; }
		public string Notes { get; init; } = "";
		public string Photo { get; init; } = "";
		public string[] Groups { get; init; } = [];
		/// <summary>
		/// Null when no edited drink is stored.
		/// </summary>
		public Drink? Edited { get; init; }
	}
}
