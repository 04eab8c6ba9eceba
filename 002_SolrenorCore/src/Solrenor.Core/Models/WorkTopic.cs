using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Solrenor.Core.Models;

/// <summary>
/// 사이드바 "트랙" 필터의 주제 사전 — 카테고리 하나에만 묶이지 않고 "여러 기준에 걸리는"
/// 주제(AI·로봇 등).
/// title·skills·category·summary 중 아무 자유텍스트에서든 term 이 한 번만 나와도 잡고,
/// description 은 2회↑ 언급만 인정한다. ascii 단어형은 (?&lt;![a-z0-9])…(?![a-z0-9]) 단어경계로
/// 'app'⊂'apple' 같은 오탐을 막는다.
/// </summary>
public static class WorkTopics
{
    /// <summary>사이드바 표시 순서.</summary>
    public static IReadOnlyList<WorkTopic> All { get; } = new[]
    {
        new WorkTopic(
            "web",
            "웹",
            new[]
            {
                "웹", "홈페이지", "웹사이트", "쇼핑몰", "퍼블리싱", "퍼블리셔", "프론트엔드", "백엔드", "풀스택",
                "web", "website", "frontend", "front-end", "backend", "back-end", "fullstack", "full-stack",
                "react", "vue", "vue.js", "angular", "next.js", "nextjs", "nuxt", "svelte",
                "django", "flask", "fastapi", "spring", "spring boot", "php", "laravel", "node.js", "nodejs", "express",
                "wordpress", "워드프레스", "html", "css", "javascript", "typescript", "jsp", "asp.net",
            }),
        new WorkTopic(
            "app",
            "앱",
            new[]
            {
                "앱", "어플", "모바일", "안드로이드", "아이폰", "플러터", "하이브리드 앱",
                "android", "ios", "flutter", "react native", "swift", "kotlin", "xamarin", "maui",
                "app", "apps",
            }),
        new WorkTopic(
            "windows",
            "윈도우",
            new[]
            {
                "윈도우", "데스크톱", "데스크탑", "pc 프로그램", "pc용",
                "설치형",
                "windows", "desktop", "wpf", "winforms", "win forms", "mfc", "win32", ".net framework",
            }),
        new WorkTopic(
            "mac",
            "맥",
            new[]
            {
                "맥os", "맥 os", "맥용", "맥 앱", "macos", "mac os", "mac", "osx", "cocoa", "appkit",
            }),
        new WorkTopic(
            "linux",
            "리눅스",
            new[]
            {
                "리눅스", "우분투", "데비안", "커널", "쉘 스크립트",
                "linux", "ubuntu", "centos", "debian", "rhel", "redhat", "kernel", "yocto", "shell script", "bash",
            }),
        new WorkTopic(
            "embedded",
            "임베디드",
            new[]
            {
                "임베디드", "펌웨어", "아두이노", "라즈베리파이", "회로 설계", "사물인터넷", "블루투스", "센서", "디바이스 드라이버",
                "embedded", "firmware", "mcu", "stm32", "arduino", "raspberry pi", "rtos", "freertos", "esp32", "fpga", "verilog", "pcb", "iot", "ble", "device driver",
            }),
        new WorkTopic(
            "robot",
            "로봇",
            new[]
            {
                "로봇", "로보틱스", "드론", "자율주행", "매니퓰레이터", "협동로봇",
                "robot", "robotics", "ros", "ros2", "drone", "slam", "amr", "agv",
            }),
        new WorkTopic(
            "ai",
            "AI",
            new[]
            {
                "인공지능", "머신러닝", "딥러닝", "챗gpt", "챗봇", "생성형", "컴퓨터 비전", "영상 인식", "이미지 인식", "자연어",
                "ai", "machine learning", "deep learning", "llm", "gpt", "chatgpt", "chatbot", "rag", "computer vision", "yolo", "nlp",
                "openai", "langchain", "pytorch", "tensorflow",
            }),
        new WorkTopic(
            "factory",
            "공장자동화",
            new[]
            {
                "공장 자동화", "스마트 팩토리", "생산 관리", "설비", "제어 시스템", "자동 제어", "계측", "비전 검사", "머신 비전", "산업용",
                "smart factory",
                "plc", "scada", "mes", "hmi", "opc ua", "opc-ua", "modbus",
            }),
        new WorkTopic(
            "data",
            "데이터 · 크롤링",
            new[]
            {
                "크롤링", "크롤러", "스크래핑", "데이터 분석", "빅데이터", "데이터 수집", "대시보드", "시각화",
                "crawling", "crawler", "scraping", "big data", "etl", "dashboard",
                "tableau", "power bi", "pandas",
            }),
        new WorkTopic(
            "automation",
            "업무 자동화",
            new[]
            {
                "업무 자동화", "엑셀 자동화", "엑셀 매크로", "매크로", "구글 시트", "자동화 프로그램",
                "rpa", "macro", "vba", "google sheets", "apps script",
            }),
        new WorkTopic(
            "cloud",
            "서버 · 클라우드",
            new[]
            {
                "서버", "인프라", "클라우드", "도커", "서버리스",
                "cloud", "aws", "azure", "gcp", "docker", "kubernetes", "k8s", "devops", "ci/cd", "serverless", "nginx",
            }),
        new WorkTopic(
            "game",
            "게임 · XR",
            new[] { "게임", "유니티", "언리얼", "메타버스", "game", "unity", "unreal", "vr", "ar", "xr" }),
        new WorkTopic(
            "blockchain",
            "블록체인",
            new[]
            {
                "블록체인", "스마트 컨트랙트", "코인", "blockchain", "nft", "web3", "smart contract", "solidity", "dapp", "defi",
            }),
        new WorkTopic(
            "security",
            "보안",
            new[]
            {
                "보안", "모의해킹", "취약점", "침투 테스트", "암호화", "security", "isms",
            }),
        new WorkTopic(
            "edu",
            "교육",
            new[]
            {
                "교육", "에듀", "이러닝", "e러닝", "학원", "강의", "강사", "튜터", "교재", "학습 관리", "학습 플랫폼", "온라인 강의", "인강",
                "edtech", "e-learning", "elearning", "lms", "moodle",
            }),
    };

    /// <summary>키로 <see cref="WorkTopic"/> 하나를 찾는다 — 알 수 없는 키는 null.</summary>
    public static WorkTopic? Find(string key) => All.FirstOrDefault(t => t.Key == key);

    /// <summary>
    /// Unknown keys are cached as null as well, so a repeated lookup of a bad key skips the topic
    /// search. Under concurrent first calls the factory may run more than once, but GetOrAdd keeps
    /// one result per key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex?> Patterns = new();

    /// <summary>항목(terms)을 단일 교대(alternation) 정규식으로 합친 것(대소문자 무시, 키별로 캐시).
    /// 알 수 없는 키는 null.</summary>
    public static Regex? Pattern(string key) =>
        Patterns.GetOrAdd(key, static k =>
        {
            // The lambda is static and reads only the key argument, so nothing from the caller is
            // captured in the cached entry.
            var topic = Find(k);
            return topic == null
                ? null
                : new Regex(
                    string.Join("|", topic.Terms.Select(Term)),
                    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        });

    /// <summary>term 하나 → 단어 사이 공백은 \s* 로 느슨하게 매칭하고, ascii 만으로 된 항목만
    /// 단어 경계로 감싼다(비-ascii 가 섞이면 경계 없이 그대로).</summary>
    internal static string Term(string term)
    {
        // Each space becomes \s*, so "spring boot" also matches "springboot" and "spring  boot".
        // Regex.Escape keeps "." literal, so "vue.js" becomes "vue\.js". Spaces are removed by the
        // split before escaping, so they never turn into literal escaped spaces.
        var body = string.Join(@"\s*", term.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                            .Select(Regex.Escape));
        // Only all-ASCII terms get the letter/digit guards, and IgnoreCase extends them to
        // uppercase, so "app" does not match inside "Apple". Terms with any Korean character match
        // anywhere, so "앱" also hits inside "앱스토어". The ASCII test runs on the raw term, spaces
        // included.
        return term.All(c => c < 128) ? $@"(?<![a-z0-9]){body}(?![a-z0-9])" : body;
    }

    /// <summary>제목·skills·category·summary 중 어디서든 패턴이 한 번 나오거나,
    /// description 본문에 2회↑ 등장하는지.</summary>
    public static bool Matches(string key, string? title, string? skills = null, string? category = null, string? summary = null, string? description = null)
    {
        // An unknown key gives false here instead of throwing.
        var pattern = Pattern(key);
        if (pattern == null)
            return false;

        // A single hit in any one short field is enough. Null and empty fields are skipped rather
        // than passed to IsMatch.
        if (new[] { title, skills, category, summary }.Any(t => !string.IsNullOrEmpty(t) && pattern.IsMatch(t)))
            return true;

        // The count covers non-overlapping hits of all terms together. One "AI" plus one "딥러닝"
        // makes 2 and passes, and so does one term repeated twice. An empty or null description
        // never counts.
        return !string.IsNullOrEmpty(description) && pattern.Matches(description).Count >= 2;
    }
}

/// <summary>주제 하나 — 키, 표시 이름, 찾을 말.</summary>
public sealed record WorkTopic(string Key, string Name, IReadOnlyList<string> Terms);
