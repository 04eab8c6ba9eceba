using System.Diagnostics.CodeAnalysis;

namespace Solrenor.Core.Applying;

/// <summary>양식의 칸 하나에 넣을 답. 값이 없으면 Question이 사용자에게 물을 말이다.</summary>
public sealed record ApplyAnswer(ApplyControl Control, string? Value, AnswerSource Source, string? Question)
{
	/// <summary>
	/// When IsEmpty is false, the compiler treats Value as non-null. A whitespace-only value counts
	/// as empty.
	/// </summary>
	[MemberNotNullWhen(false, nameof(Value))]
	public bool IsEmpty => string.IsNullOrWhiteSpace(Value);
}
