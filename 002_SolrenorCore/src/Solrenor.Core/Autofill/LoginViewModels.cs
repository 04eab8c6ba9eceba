namespace Solrenor.Core.Autofill;

/// <summary>로그인 단계 하나 — 바깥에는 상태와 메시지만 나간다.</summary>
public sealed record LoginStep(LoginStepState State, string Message);
