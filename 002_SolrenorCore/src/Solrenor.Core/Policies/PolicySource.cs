namespace Solrenor.Core.Policies;

/// <summary>
/// Records store the member name and parse it back with Enum.Parse, so renaming a member breaks
/// stored rows.
/// </summary>
public enum PolicySource
{
	Bizinfo = 0,
	KStartup = 1,
	Nipa = 2,
	Kocca = 3,
	Egbiz = 4,
	University = 5,
	Kiria = 6,
	Snip = 7,
}
