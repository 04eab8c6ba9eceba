using System.Text.Json.Serialization;

namespace Solrenor.Core.Applying;

/// <summary>
/// Serialized by member name, so renaming a member changes the JSON values.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AnswerSource>))]
public enum AnswerSource
{
	Empty = 0,
	Draft = 1,
	Ai = 2,
	User = 3,
}
