namespace Solrenor.Core.Sources;

/// <summary>숨고 파서가 던지는 "고수 모드가 필요함" 신호 — 복구 안내를 띄우기 위한 별도 예외.</summary>
public sealed class SoomgoNotProException : Exception
{
    /// <summary>
    /// Callers pass only the cause; the fixed recovery hint is appended here.
    /// </summary>
    public SoomgoNotProException(string reason) : base(
        $"숨고: {reason} — 숨고에서 고수로 등록하거나 고수 모드로 전환한 뒤 다시 수집하세요.")
    {
    }
}
