namespace Solrenor.Core.Storage;

/// <summary>
/// 기업 목록 표시 방식.
/// </summary>
public enum CompanyShow
{
	/// <summary>
	/// Explicit values pin each member's number, so reordering members does not change them.
	/// </summary>
	All = 0,
	Favorite = 1,
	WithMemo = 2,
	Excluded = 3,
}

/// <summary>
/// 기업 목록 정렬.
/// </summary>
public enum CompanySort
{
	OpenPostings = 0,
	Newest = 1,
	Name = 2,
	Employees = 3,
	Pay = 4,
}

/// <summary>
/// 정책(정부 지원사업) 목록 정렬.
/// </summary>
public enum PolicySort
{
	Deadline = 0,
	Newest = 1,
	Distance = 2,
}

/// <summary>
/// 공고 목록 정렬.
/// </summary>
public enum ProjectSort
{
	/// <summary>
	/// Explicit values pin each number regardless of member order.
	/// </summary>
	Match = 0,
	Newest = 1,
	Budget = 2,
	Applicants = 3,
}
