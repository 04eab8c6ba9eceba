using System.Collections.Generic;
using System.Linq;

namespace Solrenor.Core.Bidding;

public static class BidFieldCatalog
{
    /// <summary>
    /// Keys must stay unique and match the profile field names the interviewer's schema allows,
    /// because its answers are only saved when Find resolves them here; renaming a key silently
    /// drops those drafts.
    /// </summary>
    public static IReadOnlyList<BidFieldDef> All { get; } = new[]
    {
        new BidFieldDef("intro", "자기소개 / 회사소개", FieldScope.Profile, true,
            "지원자 소개 2~4문장. 메모리에 있는 경력·강점만 사용하고 없는 경력을 지어내지 말 것.",
            new[] { "자기소개", "소개", "회사소개", "파트너 소개", "전문가 소개", "introduction" }),
        new BidFieldDef("cover_letter", "지원 내용 / 제안 요약", FieldScope.Project, true,
            "프로젝트 요구사항을 이해했음을 보여주는 제안 본문. 핵심 요구사항 요약, 접근 방법, 관련 경험(메모리 기반), 기대 결과 순서. 과장 금지.",
            new[] { "지원 내용", "지원내용", "제안 내용", "제안내용", "제안서", "견적 내용", "메시지", "내용", "proposal", "message" }),
        new BidFieldDef("execution_plan", "프로젝트 실행 계획", FieldScope.Project, true,
            "나의 작업 방식(메모리)을 따라 단계별 실행 계획 작성: 단계명, 기간(주 단위), 산출물, 확인/승인 포인트. 기간은 프로젝트 예상 기간에 맞출 것.",
            new[] { "수행 계획", "실행 계획", "진행 계획", "작업 계획", "일정 계획", "진행 방식", "plan" }),
        new BidFieldDef("bid_amount", "제안 금액", FieldScope.Project, false,
            "메모리의 단가 규칙/과거 입찰 기록과 프로젝트 예산으로 근거 있게 산정 가능할 때만 '3,000,000원' 형식으로. 근거가 부족하면 비워 두고 질문할 것.",
            new[] { "제안 금액", "지원 금액", "견적 금액", "입찰 금액", "금액", "견적가", "비용", "예산", "price", "amount" },
            UpworkHint: true),
        new BidFieldDef("duration_days", "예상 작업 기간", FieldScope.Project, false,
            "실행 계획과 일치하는 일수. '45일' 형식. 프로젝트에 기간이 명시되어 있으면 그것을 기준으로.",
            new[] { "작업 기간", "예상 기간", "진행 기간", "수행 기간", "기간", "작업일", "duration" },
            UpworkHint: true),
        new BidFieldDef("start_date", "착수 가능일", FieldScope.Profile, false,
            "메모리에 착수 가능 시점 규칙이 있으면 그것을 사용. 없으면 비워 둘 것.",
            new[] { "착수", "시작 가능", "시작일", "투입 가능", "start" }),
        new BidFieldDef("work_method", "작업 방식 / 커뮤니케이션", FieldScope.Profile, true,
            "메모리의 작업 방식(보고 주기, 도구, 미팅, 코드 관리, 테스트, 배포)을 정리. 메모리에 없으면 비워 둘 것.",
            new[] { "작업 방식", "진행 방식", "커뮤니케이션", "소통", "협업", "communication" }),
        new BidFieldDef("portfolio", "관련 포트폴리오 / 경력", FieldScope.Project, true,
            "메모리에 있는 포트폴리오 중 이 프로젝트와 관련 있는 것만 골라 나열. 메모리에 포트폴리오가 없으면 비워 둘 것.",
            new[] { "포트폴리오", "관련 경력", "경력", "레퍼런스", "portfolio" }),
        new BidFieldDef("maintenance", "유지보수 / 하자보수", FieldScope.Profile, true,
            "메모리의 유지보수·하자보수 정책. 없으면 비워 둘 것.",
            new[] { "유지보수", "하자보수", "사후 관리", "AS", "maintenance" }),
        new BidFieldDef("questions", "클라이언트에게 확인할 질문", FieldScope.Project, true,
            "견적 정확도를 높이기 위해 클라이언트에게 물어볼 질문 3~5개 (번호 목록).",
            new[] { "질문", "문의", "확인 사항", "question" }),
        new BidFieldDef("contact", "연락 가능 시간 / 연락처", FieldScope.Profile, false,
            "메모리의 연락 가능 시간·방법. 없으면 비워 둘 것.",
            new[] { "연락", "연락처", "연락 가능", "contact" }),
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below All. A duplicate Key makes
    /// ToDictionary throw while the type initializes, which breaks every use of the class.
    /// </summary>
    private static readonly Dictionary<string, BidFieldDef> ByKey =
        All.ToDictionary(f => f.Key);

    /// <summary>
    /// Returns null for an unknown key. Matching is ordinal and case-sensitive. The key must not be
    /// null, since dictionary lookup throws on a null key.
    /// </summary>
    public static BidFieldDef? Find(string key) => ByKey.GetValueOrDefault(key);
}
