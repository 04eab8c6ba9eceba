using System.Text.Json.Serialization;

namespace Solrenor.Core.Applying;

/// <summary>
/// Serialized by member name, so renaming a member changes the JSON values.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ApplicationStatus>))]
public enum ApplicationStatus
{
	Preparing = 0,
	NeedsInput = 1,
	Ready = 2,
	Submitting = 3,
	Submitted = 4,
	Unconfirmed = 5,
	Failed = 6,
	Withdrawing = 7,
	Withdrawn = 8,
}
