using Solrenor.Contracts;
using Solrenor.Core.Companies;

namespace Solrenor.Core.Sources;

public interface ICompanySource
{
	PlatformId Platform { get; }

	string CompanyUrl(string companyRef);

	Task<CompanyInfo> FetchCompanyAsync(string companyRef, CancellationToken ct);
}
