using System.Text.Json.Serialization;

namespace Solrenor.Core.Models;

/// <summary>
/// Serialized by member name. Review is 0, so an unset value means Review.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ApplyMode>))]
public enum ApplyMode
{
	Review = 0,
	Auto = 1,
}
