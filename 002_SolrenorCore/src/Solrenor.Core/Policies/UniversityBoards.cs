namespace Solrenor.Core.Policies;

/// <summary>
/// 대학교 게시판 한 곳의 설정.
///
/// LinkPattern: 목록에서 글 링크와 제목을 뽑는 정규식.
/// DetailTemplate: 글 상세 주소 틀.
/// TitleFilter: 제목에 이 말이 든 글만 고릅니다.
/// ContentSelector: 본문을 읽을 선택자.
/// </summary>
public sealed record UniversityBoard(
    string Id,
    string School,
    string Region,
    string ListUrl,
    string? LinkPattern = null,
    string? DetailTemplate = null,
    string? TitleFilter = null,
    string? ContentSelector = null);
