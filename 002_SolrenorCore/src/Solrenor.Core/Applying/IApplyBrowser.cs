using Solrenor.Contracts;

namespace Solrenor.Core.Applying;

public interface IApplyBrowser
{
	Task<IApplyPage> OpenAsync(string projectKey, Uri url, string title, CancellationToken ct);

	Task<bool> ReloginAsync(PlatformId platform, CancellationToken ct);
}
