using Solrenor.Contracts;
using Solrenor.Core.Models;

namespace Solrenor.Core.Applying;

/// <summary>
/// Per-site settings for the page script. A null text pattern never matches a page, and SendsItself
/// and CanWithdraw derive from which patterns are set.
/// </summary>
public sealed record ApplySite
{
    /// <summary>어느 사이트인가.</summary>
    public required PlatformId Platform { get; init; }

    /// <summary>사이트가 실제로 보내는 지원서 주소 — 프로젝트마다 달라진다.</summary>
    public Func<ProjectRecord, string> FormUrl { get; init; } = static p => p.Url;

    /// <summary>목록에서 지원서(폼)로 건너가는 버튼의 글자.</summary>
    public string? OpenButton { get; init; }

    /// <summary>본문을 넣을 칸(입력창)을 찾는 CSS 선택자.</summary>
    public string? Anchor { get; init; }

    /// <summary>제출 버튼의 글자 패턴.</summary>
    public IReadOnlyList<string> SubmitButtons { get; init; } = Array.Empty<string>();

    /// <summary>제출이 끝났다는 표시(성공 화면의 글자) 패턴.</summary>
    public string? SuccessText { get; init; }

    /// <summary>관리 화면에서 이미 지원한 공고임을 알리는 표시 패턴 (지원 완료가 아님).</summary>
    public string? AppliedText { get; init; }

    /// <summary>지원한 공고의 관리 목록 — 넣어 둔 지원서를 고칠 수 있는 곳.</summary>
    public string? ManageUrl { get; init; }

    /// <summary>보낸 지원서를 거두는 단추의 글자 패턴 (사이트에 떠 있는 것).</summary>
    public string? WithdrawButton { get; init; }

    /// <summary>거두기가 안 되는 사이트에 알리는 쪽지.</summary>
    public string? WithdrawNote { get; init; }

    /// <summary>제출 단추를 자동으로 누를 것인가.</summary>
    public bool AutoSubmit { get; init; }

    /// <summary>주의사항.</summary>
    public string? Caution { get; init; }

    /// <summary>이 사이트에서는 자동 제출이 되는가.</summary>
    public bool SendsItself => SubmitButtons.Count > 0;

    /// <summary>이 사이트에서는 지원을 취소할 수 있는가.</summary>
    public bool CanWithdraw => WithdrawButton != null && ManageUrl != null;
}

/// <summary>사이트별 지원서 설정.</summary>
public static class ApplySites
{
    /// <summary>해당 사이트의 설정 — 없으면 null.</summary>
    public static ApplySite? Find(PlatformId p) => All.FirstOrDefault(s => s.Platform == p);

    /// <summary>
    /// Find returns the first entry for a platform, so each platform should appear only once.
    /// Entries without SubmitButtons have SendsItself false, and only an entry with both
    /// WithdrawButton and ManageUrl has CanWithdraw true.
    /// </summary>
    public static IReadOnlyList<ApplySite> All { get; } =
    [
        new ApplySite
        {
            // This entry builds the form address from ExternalId; entries without FormUrl use the
            // project's own Url. Button patterns are anchored with ^…$ so they match only the
            // whole button text.
            Platform = PlatformId.Wishket,
            FormUrl = static p => "https://www.wishket.com/project/" + p.ExternalId + "/proposal/apply/",
            Anchor = "textarea[name=body]",
            SubmitButtons = ["^프로젝트 지원$", "^제출하기$"],
            SuccessText = "지원(이)? ?완료|지원서가 (제출|접수)|제출(이)? ?완료|지원 중인 프로젝트",
            AppliedText = "이미 지원|지원한 프로젝트입니다",
            ManageUrl = "https://www.wishket.com/partners/manage/proposal/counselling/",
            WithdrawButton = "지원 ?(취소|철회)",
            AutoSubmit = true,
            Caution = "위시켓은 제출한 지원서를 고칠 수 없습니다.",
        },
        new ApplySite
        {
            Platform = PlatformId.Freemoa,
            OpenButton = "^지원하기$",
            Anchor = "[name=projectApplyText]",
            SubmitButtons = ["^프로젝트 지원 완료하기$"],
            SuccessText = "지원(이)? ?완료되었|지원되었습니다|지원하셨습니다|지원 완료(?!하기)",
            AppliedText = "이미 지원|지원 완료(?!하기)",
            WithdrawNote = "프리모아는 지원서를 등록하는 즉시 클라이언트 메일로 보내, 보낸 지원서는 취소할 수 없습니다.",
            Caution = "프리모아는 지원서를 등록 즉시 클라이언트 메일로 보냅니다 (취소 불가).",
        },
        new ApplySite
        {
            Platform = PlatformId.Kmong,
            OpenButton = "^제안하기$",
            WithdrawNote = "크몽은 사이트의 프로젝트 관리에서 직접 취소해 주세요.",
        },
        new ApplySite
        {
            Platform = PlatformId.WantedGigs,
            WithdrawNote = "원티드 긱스는 사이트의 내 프로젝트에서 직접 취소해 주세요.",
        },
        new ApplySite
        {
            Platform = PlatformId.Elancer,
            WithdrawNote = "이랜서는 사이트의 마이페이지에서 직접 취소해 주세요.",
        },
        new ApplySite
        {
            Platform = PlatformId.Soomgo,
            Caution = "숨고 견적은 보낼 때 크레딧(캐시)이 들 수 있습니다.",
            WithdrawNote = "숨고는 보낸 견적을 사이트에서 직접 관리해 주세요.",
        },
    ];
}
