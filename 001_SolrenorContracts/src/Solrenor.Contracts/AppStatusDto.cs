namespace Solrenor.Contracts;

/// <summary>서비스가 알려 주는 이 클라이언트 버전의 정책.</summary>
public sealed record AppStatusDto(bool Blocked, string? LatestVersion);

/// <summary>서비스에 닿지 못할 때 쓰려고 받은 버전과 함께 적어 두는 정책.</summary>
public sealed record CachedAppStatus(string Version, AppStatusDto Status);
