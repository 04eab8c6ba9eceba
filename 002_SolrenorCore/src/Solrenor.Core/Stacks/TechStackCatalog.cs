/*
 * Holds the fixed list of selectable tech stacks and turns the ids a user picked into stack
 * entries. Each entry pairs an id and a display name with the terms to look for in project text
 * and a keyword for site searches. Resolve drops blank ids and removes duplicates, ignoring case.
 * Any id that is not in the catalog becomes a one-term stack named after the id itself. For
 * example, ["Java", "java", " ", "rust"] yields the catalog's Java entry plus TechStack("rust",
 * "rust", ["rust"], "rust").
 */
namespace Solrenor.Core.Stacks;

/// <summary>고를 수 있는 기술 스택 하나. Terms는 공고에서 찾을 한국어·영어 이름, SearchKeyword는 사이트 검색어.</summary>
public sealed record TechStack(string Id, string Name, string[] Terms, string SearchKeyword);

/// <summary>흔히 쓰는 기술 스택 목록.</summary>
public static class TechStackCatalog
{
    /// <summary>
    /// StackMatcher scans every term in this list. Adding a Korean term that starts with an
    /// existing Korean term stops the shorter term from matching wherever it is followed by the
    /// rest of the longer one. Ids are unique here, so Find's first hit is the only one.
    /// </summary>
    public static IReadOnlyList<TechStack> All { get; } =
    [
        new("java", "Java", ["java", "자바"], "자바"),
        new("spring", "Spring", ["spring", "spring boot", "스프링", "전자정부프레임워크", "egov"], "스프링"),
        new("javascript", "JavaScript", ["javascript", "자바스크립트", "js"], "자바스크립트"),
        new("typescript", "TypeScript", ["typescript", "타입스크립트", "ts"], "타입스크립트"),
        new("react", "React", ["react", "react.js", "reactjs", "리액트"], "리액트"),
        new("vue", "Vue.js", ["vue", "vue.js", "vuejs", "뷰js"], "vue"),
        new("angular", "Angular", ["angular", "앵귤러"], "angular"),
        new("nextjs", "Next.js", ["next.js", "nextjs"], "next.js"),
        new("nodejs", "Node.js", ["node.js", "nodejs", "node", "노드"], "node.js"),
        new("python", "Python", ["python", "파이썬"], "파이썬"),
        new("django", "Django", ["django", "장고"], "django"),
        new("fastapi", "FastAPI · Flask", ["fastapi", "flask", "플라스크"], "fastapi"),
        new("php", "PHP", ["php", "laravel", "라라벨", "codeigniter", "그누보드"], "php"),
        new("csharp", "C# · .NET", ["c#", ".net", "asp.net", "wpf", "winforms", "blazor", "닷넷", "씨샵"], "C#"),
        new("cpp", "C · C++", ["c++", "c/c++", "mfc", "씨쁠쁠"], "C++"),
        new("go", "Go", ["golang", "go언어", "고랭"], "golang"),
        new("kotlin", "Kotlin", ["kotlin", "코틀린"], "코틀린"),
        new("swift", "Swift · iOS", ["swift", "swiftui", "ios", "아이폰", "스위프트"], "iOS"),
        new("android", "Android", ["android", "안드로이드"], "안드로이드"),
        new("flutter", "Flutter", ["flutter", "dart", "플러터"], "플러터"),
        new("react-native", "React Native", ["react native", "react-native", "리액트 네이티브", "리액트네이티브"], "리액트 네이티브"),
        new("unity", "Unity", ["unity", "유니티"], "유니티"),
        new("aws", "AWS", ["aws", "ec2", "lambda", "아마존 웹서비스"], "AWS"),
        new("docker", "Docker · Kubernetes", ["docker", "kubernetes", "k8s", "도커", "쿠버네티스"], "docker"),
        new("mysql", "MySQL · MariaDB", ["mysql", "mariadb", "마리아db"], "mysql"),
        new("postgresql", "PostgreSQL", ["postgresql", "postgres", "포스트그레"], "postgresql"),
        new("oracle", "Oracle", ["oracle", "오라클"], "오라클"),
        new("mongodb", "MongoDB", ["mongodb", "몽고db"], "mongodb"),
        new("wordpress", "WordPress", ["wordpress", "워드프레스"], "워드프레스"),
        new("ai", "AI · 머신러닝", ["ai", "인공지능", "머신러닝", "딥러닝", "llm", "chatgpt", "openai", "pytorch", "tensorflow"], "AI"),
        new("crawling", "크롤링", ["크롤링", "crawling", "crawler", "스크래핑", "scraping", "selenium"], "크롤링"),
    ];

    /// <summary>
    /// Ignores case, so "React" finds the react entry; an unknown id gives null.
    /// </summary>
    public static TechStack? Find(string id) => All.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>고른 스택 id를 목록의 항목으로 바꾼다. 목록에 없는 말은 그 말 그대로 찾는 항목이 된다.</summary>
    public static IEnumerable<TechStack> Resolve(IEnumerable<string> ids) =>
        ids.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => Find(id) ?? new TechStack(id, id, [id], id));
}
