/*
 * Holds the keys of the built-in system content as hex strings and groups them. AllKeys matches
 * them ignoring case, and AllGuids parses the same keys into Guids. Hidden and Restricted split
 * the five keys into two sets with no overlap.
 */
namespace Dalnonix.Graph.Cms.Content;

internal static class SystemContent
{
	public const string RootPage = "43f936c99b234ea397b261c538ad07c9";
	public const string RecycleBin = "2f40ba47f4fc47aea2440b909d4cf988";
	public const string GlobalAssets = "e56f85d0e8334e02976a2d11fe4d598c";
	public const string ContentAssets = "99d5752961f247c080c0f91eca6af1ac";

	public const string Blueprints = "02b151407e694ac7a7ef838cf1908458";

	public static readonly HashSet<string> AllKeys = new(StringComparer.OrdinalIgnoreCase)
	{
		RootPage,
		RecycleBin,
		GlobalAssets,
		ContentAssets,
		Blueprints
	};

	public static readonly HashSet<Guid> AllGuids = new(AllKeys.Select(x => new Guid(x)));

	public static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase)
	{
		RecycleBin, ContentAssets, Blueprints
	};

	public static readonly HashSet<string> Restricted = new(StringComparer.OrdinalIgnoreCase)
	{
		RootPage, GlobalAssets
	};
}
