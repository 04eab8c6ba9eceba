namespace Solrenor.Core.Companies;

/// <summary>
/// None is 0, so an unset CompanyMark means neither excluded nor favorite.
/// </summary>
public enum CompanyMark
{
	Excluded = -1,
	None = 0,
	Favorite = 1,
}
