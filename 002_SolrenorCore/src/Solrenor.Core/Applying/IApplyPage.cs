namespace Solrenor.Core.Applying;

public interface IApplyPage
{
	Uri Url { get; }

	Task<string> RunAsync(string script, TimeSpan settle, CancellationToken ct);

	Task GoAsync(Uri url, CancellationToken ct);

	void Show();
}
