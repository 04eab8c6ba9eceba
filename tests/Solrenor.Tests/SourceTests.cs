using System.Net;
using System.Text.Json;
using Solrenor.Core.Models;
using Solrenor.Core.Sources;

namespace Solrenor.Tests;

/// <summary>여덟 사이트의 목록 파서: 사이트가 줄 답을 만들어 소스의 FetchPageAsync로 읽는다.</summary>
public sealed class SourceTests
{
    /// <summary>
    /// Page 1 with no keyword; every list test below reads only this first page.
    /// </summary>
    private static readonly SourceQuery Q = new(1, null, true, false);
    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Compares the five fields as one tuple, so a failure shows all of them together.
    /// </summary>
    private static void Rec(ProjectRecord p, string key, string title, string? budget, long? value, bool closed) =>
        Assert.Equal((key, title, budget, value, closed), (p.Key, p.Title, p.Budget, p.BudgetValue, p.IsClosed));

    [Fact]
    public async Task Kmong()
    {
        // The route holds the full query string, so a change in page size or category misses it
        // and SiteHandler throws.
        var h = new SiteHandler().On("kmong.com/api/custom-project/v1/requests?page=1&per_page=100&category_list=6", """
            {"requests":[{"id":101,"title":" 쇼핑몰  앱 개발 ","amount":5000000,"status":"APPROVAL"},
              {"id":102,"title":"크롤러 제작","amount":0,"status":"COMPLETED"}],"next_page_link":"/p2","total":2}
            """);
        var page = await new KmongSource(new HttpClient(h)).FetchPageAsync(Q, Ct);
        // The title is trimmed and inner spaces collapsed; 5,000,000 is shown as "500만원".
        Rec(page.Items[0], "Kmong:101", "쇼핑몰 앱 개발", "500만원", 5_000_000, false);
        // An amount of 0 means no price: "협의" with a null value. COMPLETED counts as closed.
        Rec(page.Items[1], "Kmong:102", "크롤러 제작", "협의", null, true);
        // HasMore follows the presence of next_page_link; Total is read from "total".
        Assert.Equal((true, 2), (page.HasMore, page.Total));
    }

    [Fact]
    public async Task Soomgo()
    {
        // A time one day back stays inside the 90-day window on any run date, where a fixed date
        // would age out.
        var recent = DateTimeOffset.UtcNow.AddDays(-1).ToString("o");
        // Answers 401 unless the header is "Token tok", so getting items back shows the authToken
        // cookie became that header.
        var h = new SiteHandler()
            .On("api.soomgo.com/v3/requests/received", req => new HttpResponseMessage(
                req.Headers.Authorization?.ToString() == "Token tok" ? HttpStatusCode.OK : HttpStatusCode.Unauthorized)
            {
                Content = new StringContent("""
                    {"response":{"items":[{"id":"r1","serviceInfo":{"service":{"name":"앱 개발"}},"price":"600000","isQuotable":true},
                      {"id":"r2","serviceInfo":{"service":{"name":"웹 개발"}},"status":"EXPIRED"}]}}
                    """),
            })
            .On("api.soomgo.com/v1/community/soomgo-life/posts", """
                {"items":[{"id":11,"title":"만들어 주실 분","createdAt":"NOW","serviceInfo":{"category1":{"name":"개발"}}},
                  {"id":12,"title":"홈페이지 제작 문의","createdAt":"2020-01-01T00:00:00Z"},
                  {"id":13,"title":"이사 업체 추천","createdAt":"NOW"},
                  {"id":14,"title":"웹 개발 해드립니다","user":{"isProvider":true}}]}
                """.Replace("NOW", recent));
        var cookies = new CookieStore();
        cookies.Container.Add(new Cookie("authToken", "tok", "/", "soomgo.com"));
        var src = new SoomgoSource(new HttpClient(h), cookies);
        var items = (await src.FetchPageAsync(Q, Ct)).Items;

        Assert.Null(src.Notice);
        // Post 14 is dropped because its author is a provider, and post 13 has no development
        // category or wording. Community keys take a "c-" prefix.
        Assert.Equal(["Soomgo:r1", "Soomgo:r2", "Soomgo:c-11", "Soomgo:c-12"], items.Select(p => p.Key));
        // The price string "600000" becomes 600,000, shown as "60만원".
        Rec(items[0], "Soomgo:r1", "앱 개발", "60만원", 600_000, false);
        // No price gives null for both budget fields; EXPIRED closes it.
        Rec(items[1], "Soomgo:r2", "웹 개발", null, null, true);
        Assert.Equal((false, true), (items[2].IsClosed, items[3].IsClosed)); // 90일 넘은 글은 마감
        // 받은 요청의 본문은 로그인 쿠키(authToken) 없이는 읽지 못한다.
        await Assert.ThrowsAsync<LoginRequiredException>(() =>
            new SoomgoSource(new HttpClient(h), new CookieStore()).FetchDescriptionAsync(items[0], Ct));
    }

    [Fact]
    public async Task PjtMarket()
    {
        var h = new SiteHandler().On("pjtmarket.com/api/projects?limit=40&page=1", """
            {"products":[{"id":"p1","title":"React 개발","status":"sale",
              "compensation":{"minimumAmount":{"value":3000000},"maximumAmount":{"value":5000000},"payPeriod":{"value":"month"}},
              "description":"출처: 원티드\n상세 본문: blocked_by_robots\n상세 오류: 403 Forbidden\n상세 본문: 이 줄은 남는다"},
             {"id":"p2","title":"Flutter 앱","status":"closed","compensation":{"offers":[{"minimumAmount":{"value":1}},{"minimumAmount":{"value":2000000}}]}}],
             "hasNextPage":true,"totalCount":2}
            """);
        var page = await new PjtMarketSource(new HttpClient(h)).FetchPageAsync(Q, Ct);
        // A min–max range with a monthly period; BudgetValue takes the minimum, 3,000,000.
        Rec(page.Items[0], "PjtMarket:p1", "React 개발", "300만~500만원 / 월", 3_000_000, false);
        // The offer with minimum 1 is passed over and 2,000,000 is used.
        Rec(page.Items[1], "PjtMarket:p2", "Flutter 앱", "200만원", 2_000_000, true);
        // The robots line and the error line collapse into one CrawlBlockedNote, while an ordinary
        // "상세 본문" line stays.
        Assert.Equal($"출처: 원티드\n{PjtMarketSource.CrawlBlockedNote}\n상세 본문: 이 줄은 남는다", page.Items[0].Description);
        Assert.True(page.HasMore);
    }

    [Fact]
    public async Task Elancer()
    {
        // Detail pages are read from their JSON-LD JobPosting script.
        static string Ld(string json) => $"<script type=\"application/ld+json\">{json}</script>";
        // The third loc is padded with spaces and must still lead to item 102.
        var h = new SiteHandler()
            .On("elancer.co.kr/sitemap.xml", """
                <urlset><url><loc>https://www.elancer.co.kr/project_detail/101</loc></url>
                <url><loc>https://www.elancer.co.kr/project_detail/103</loc></url>
                <url><loc> https://www.elancer.co.kr/project_detail/102 </loc></url></urlset>
                """, "application/xml")
            .On("project_detail/101", Ld("""
                {"@type":"JobPosting","identifier":{"value":"101"},"title":"[재택/3개월] React 개발",
                 "description":"1. 월 단가 : 500~600만원","validThrough":"2099-12-31"}
                """), "text/html")
            .On("project_detail/102", Ld("""
                {"@type":"JobPosting","identifier":{"value":"102"},"title":"Java 유지보수",
                 "baseSalary":{"value":{"minValue":4000000,"unitText":"MONTH"}},"validThrough":"2020-01-01"}
                """), "text/html")
            .On("project_detail/103", "", "text/html", HttpStatusCode.NotFound);
        var page = await new ElancerSource(new HttpClient(h)).FetchPageAsync(Q, Ct);

        Assert.Equal(2, page.Items.Count); // 103은 404: 건너뛴다
        // Items come out 102 before 101, not in sitemap order. minValue with MONTH gives "월
        // 400만원", and a past validThrough closes it.
        Rec(page.Items[0], "Elancer:102", "Java 유지보수", "월 400만원", 4_000_000, true);
        // With no baseSalary the budget comes from the description, and the value is the upper
        // bound, 6,000,000.
        Rec(page.Items[1], "Elancer:101", "[재택/3개월] React 개발", "월 500~600만원", 6_000_000, false);
        // Duration comes from the bracketed title tag.
        Assert.Equal("3개월", page.Items[1].Duration);
        // Total counts all three sitemap entries, including the 404.
        Assert.Equal((false, 3), (page.HasMore, page.Total));
    }

    [Fact]
    public async Task Freemoa()
    {
        var h = new SiteHandler()
            .On("freemoa.net/m4a/s41a", """
                {"DATA":{"PROJECT":{"LIST":[
                  {"proj_idx":501,"title":"ERP 웹 개발","isviewable":"1","isopen":1,"workType":"1","cost_min":300,"cost_max":500,
                   "edate":"2099-12-31","isNowApply":"1","company_info":" ㈜오메가 ","txt":"사내 ERP를 웹으로 새로 만들려고 합니다..."},
                  {"proj_idx":502,"title":"비공개 앱","isviewable":"0","isopen":0,"isNowApply":"0"}],
                  "PAGINATION":{"totalRows":"25","currentPage":"1"}}}}
                """)
            .On("pno=9&", """<meta name="description" content="상세 미리보기">""", "text/html");
        var src = new FreemoaSource(new HttpClient(h));
        var page = await src.FetchPageAsync(Q, Ct);

        // cost_min and cost_max are in units of 만원: 500 gives a value of 5,000,000, the upper
        // bound.
        Rec(page.Items[0], "Freemoa:501", "ERP 웹 개발", "300만 ~ 500만원", 5_000_000, false);
        // isviewable "0" shows the budget as "비공개" with a null value.
        Rec(page.Items[1], "Freemoa:502", "비공개 앱", "비공개", null, true);
        // Company trimmed, a blank line, txt without its trailing "...", then PreviewNote.
        Assert.Equal($"회사: ㈜오메가\n\n사내 ERP를 웹으로 새로 만들려고 합니다\n\n{FreemoaSource.PreviewNote}", page.Items[0].Description);
        // totalRows 25 on page 1 leaves more pages.
        Assert.True(page.HasMore);
        // 브라우저가 없으면 미리보기가 그대로 본문이고, 미리보기가 없으면 상세 페이지의 meta에서 읽는다.
        Assert.Equal(page.Items[0].Description, await src.FetchDescriptionAsync(page.Items[0], Ct));
        // ExternalId "9" is requested as pno=9; the meta description is followed by the note.
        Assert.Equal($"상세 미리보기\n\n{FreemoaSource.PreviewNote}", await src.FetchDescriptionAsync(new ProjectRecord { ExternalId = "9" }, Ct));
    }

    [Fact]
    public async Task Saramin()
    {
        // rec-x1 has no numeric id and is dropped.
        const string html = """
            <div class="list_item" id="rec-111">
              <div class="company_nm"><a class="str_tit" href="/zf_user/company-info/view?csn=QUp%2BZ">㈜알파</a></div>
              <div class="job_tit"><a class="str_tit" title="백엔드 개발자 (계약직)">백엔드…</a></div>
              <div class="support_detail"><span class="date">~ 12/31(수)</span></div></div>
            <div class="list_item" id="rec-222">
              <div class="company_nm"><span class="str_tit" csn="XYZ">베타</span></div>
              <div class="job_tit"><a class="str_tit"> 앱  개발 </a></div>
              <div class="support_detail"><span class="date">마감</span></div></div>
            <div class="list_item" id="rec-x1"><div class="job_tit"><a class="str_tit">번호 아님</a></div></div>
            """;
        // The list comes as JSON whose "contents" holds HTML; total_count is a string.
        var h = new SiteHandler().On("saramin.co.kr/zf_user/jobs/list/job-category?page=1&cat_mcls=2",
            JsonSerializer.Serialize(new { total_count = "120", contents = html }));
        var page = await new SaraminSource(new HttpClient(h)).FetchPageAsync(Q, Ct);

        Assert.Equal(2, page.Items.Count);
        // The title is read from the title attribute, not the cut-off link text.
        Rec(page.Items[0], "Saramin:111", "백엔드 개발자 (계약직)", null, null, false);
        Rec(page.Items[1], "Saramin:222", "앱 개발", null, null, true);
        // Only month and day are checked, since the list date carries no year.
        Assert.EndsWith("-12-31", page.Items[0].Deadline);
        // csn is URL-decoded from the href (%2B becomes +), or read from the csn attribute when
        // there is no link.
        Assert.Equal([("㈜알파", "QUp+Z"), ("베타", "XYZ")], page.Items.Select(p => (p.Company, p.CompanyRef)));
        Assert.Equal((true, 120), (page.HasMore, page.Total));
    }

    [Fact]
    public async Task JobKorea()
    {
        var h = new SiteHandler().On("jobkorea.co.kr/Recruit/Home/_GI_List/", """
            <table><tr class="devloopArea" data-gno="4001">
              <td class="tplCo"><a href="/Recruit/Co_Read/C/12345">㈜감마</a></td>
              <td class="tplTit"><div class="titBx"><strong><a title="React 프론트엔드">React…</a></strong>
                <p class="etc"><span class="cell">프리랜서</span><span class="cell">5,000~6,000만원</span></p></div></td></tr>
            <tr class="devloopArea" data-gno="4002"><td class="tplCo"></td>
              <td class="tplTit"><a>iOS 개발</a><p class="etc"><span class="cell">회사내규에 따름</span></p></td>
              <td><button data-brazeinfo="GI|4002|x|2024.01.01|2024.02.01|델타㈜|67890"></button></td></tr></table>
            <div id="dvGIPaging"><span class="now" data-page="1"></span><a data-page="2">2</a></div>
            <input id="hdnGICnt" value="2">
            """, "text/html");
        var page = await new JobKoreaSource(new HttpClient(h)).FetchPageAsync(Q, Ct);

        // "5,000~6,000만원" gives the lower bound, 50,000,000.
        Rec(page.Items[0], "JobKorea:4001", "React 프론트엔드", "5,000~6,000만원", 50_000_000, false);
        // Text that is not an amount is kept as the budget with a null value.
        Rec(page.Items[1], "JobKorea:4002", "iOS 개발", "회사내규에 따름", null, true);
        // Without a company link, name and ref come from fields of data-brazeinfo.
        Assert.Equal([("㈜감마", "12345"), ("델타㈜", "67890")], page.Items.Select(p => (p.Company, p.CompanyRef)));
        Assert.Equal("마감 2024-02-01", page.Items[1].Deadline);
        // A paging link after the current page sets HasMore; hdnGICnt gives Total.
        Assert.Equal((true, 2), (page.HasMore, page.Total));
    }

    [Fact]
    public async Task Remember()
    {
        var h = new SiteHandler().On("career-api.rememberapp.co.kr/job_postings/search", """
            {"data":[{"id":7001,"title":"백엔드 개발자","organization":{"name":"리멤버㈜"},"min_salary":5000,"max_salary":7000,
               "status":"published","ends_at":"2099-12-31T00:00:00+09:00"},
              {"id":7002,"title":"iOS 개발자","status":"closed"}],
             "meta":{"page":1,"total_pages":3,"total_count":60}}
            """);
        var page = await new RememberSource(new HttpClient(h)).FetchPageAsync(Q, Ct);

        // Salaries are in 만원 units; the value is the lower bound, 5,000 × 10,000.
        Rec(page.Items[0], "Remember:7001", "백엔드 개발자", "연봉 5,000만원~7,000만원", 50_000_000, false);
        Rec(page.Items[1], "Remember:7002", "iOS 개발자", null, null, true);
        Assert.StartsWith("회사: 리멤버㈜", page.Items[0].Description);
        // Page 1 of total_pages 3 leaves more; total_count gives Total.
        Assert.Equal((true, 60), (page.HasMore, page.Total));
    }

    [Fact]
    public async Task CompanyPagesOfSaraminAndJobKorea()
    {
        var h = new SiteHandler()
            .On("company-info/view?csn=QUp", """
                <h1 class="tit_company" title="㈜알파">㈜알파</h1>
                <div class="company_summary"><div class="company_summary_item">
                  <strong class="company_summary_tit">52 명</strong><p class="company_summary_desc">사원수</p></div></div>
                <div class="company_details">
                  <dl class="company_details_group"><dt>업종</dt><dd>응용 소프트웨어 개발</dd></dl>
                  <dl class="company_details_group"><dt>대표자명</dt><dd>홍길동</dd></dl>
                  <dl class="company_details_group"><dt>주소</dt><dd><p title="서울 강남구 테헤란로 1">서울 강남구…</p><a class="link_map">지도</a></dd></dl></div>
                """, "text/html")
            .On("Co_Read/C/12345", """
                <input id="corpHistName" value="㈜감마">
                <table class="table-basic-infomation-primary"><tr>
                  <th class="field-label">산업</th><td><div class="value">소프트웨어 개발</div></td>
                  <th class="field-label">사원수</th><td><div class="value">120명</div><div class="reference">(2024.01 기준)</div></td>
                  <th class="field-label">대표자</th><td><div class="value">김대표</div></td>
                  <th class="field-label">주소</th><td>서울 구로구 디지털로 1</td></tr></table>
                """, "text/html")
            .On("csn=NONE", "<p>없음</p>", "text/html")
            .On("Co_Read/C/99", "<p>없음</p>", "text/html");
        var saramin = new SaraminSource(new HttpClient(h));
        var jobkorea = new JobKoreaSource(new HttpClient(h));

        // "52 명" becomes "52명"; the address is the p title, and the map link text is left out.
        var s = (await saramin.FetchCompanyAsync("QUp+Z", Ct))!;
        Assert.Equal(("㈜알파", "응용 소프트웨어 개발", "홍길동", "서울 강남구 테헤란로 1", "52명"),
            (s.Name, s.Industry, s.Ceo, s.Address, s.Employees));
        var j = (await jobkorea.FetchCompanyAsync("12345", Ct))!;
        Assert.Equal(("㈜감마", "소프트웨어 개발", "김대표", "서울 구로구 디지털로 1", "120명 (2024.01 기준)"),
            (j.Name, j.Industry, j.Ceo, j.Address, j.Employees));
        // Pages without company markup give null, not an empty record.
        Assert.Null(await saramin.FetchCompanyAsync("NONE", Ct));
        Assert.Null(await jobkorea.FetchCompanyAsync("99", Ct));
    }
}
