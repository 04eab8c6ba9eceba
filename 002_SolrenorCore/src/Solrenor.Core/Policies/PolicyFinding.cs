using System.Collections.Concurrent;
using Solrenor.Contracts;
using Solrenor.Core.Geo;
using Solrenor.Core.Storage;

namespace Solrenor.Core.Policies;

// 공고 검색 슬라이스의 몸통.
// ① PolicyQuery를 받아 ② 저장소에서 골라내고 ③ 거리순을 요청받으면 장소의 좌표를 풀어
// 정렬하고 ④ 몇 개나 걸렸는지를 같이 돌려준다.
//
// 거리순은 저장소에서 못 한다. 좌표는 여기서 장소를 풀어낸 뒤에야 알기 때문이다.
//
// 후보를 넉넉히(DistanceSortLimit) 끌어와 여기서 자른다. Limit 만큼만 끌어오면 마감순으로
// 첫 쪽에 들지 못한 가까운 공고가 빠져 버린다.
public sealed class PolicyFinder
{
    private readonly PolicyRepository _policies;
    private readonly GeoService _geo;
    /// <summary>
    /// Only this many candidates, taken in deadline order, are ever ranked by distance. Anything
    /// past it never reaches a distance page.
    /// </summary>
    private const int DistanceSortLimit = 20000;

    public PolicyFinder(PolicyRepository policies, GeoService geo)
    {
        _policies = policies;
        _geo = geo;
    }

    // 한 공고의 장소 ― 자리가 지정되었을 때 정렬과 지도가 쓰는 한 점.
    public PolicyPlace? PlaceOf(PolicyRecord p) => PlaceOf(p, new Dictionary<string, GeoPoint?>());

    /// <summary>
    /// The cache also stores null results, so an address or region that failed to resolve is not
    /// looked up again within one call.
    /// </summary>
    private PolicyPlace? PlaceOf(PolicyRecord p, Dictionary<string, GeoPoint?> cache)
    {
        string? wanted = PolicyRegions.SidoOf(p.Region);

        GeoPoint? Pinned(string query) =>
            cache.TryGetValue(query, out GeoPoint? saved) ? saved : cache[query] = _geo.Locate(query);

        // 1. 본문의 도로명 주소. 모집지역의 시도와 맞는 첫 주소를 쓴다.
        if (PolicyTopics.Matches("space", p.Title, p.Category) && !string.IsNullOrEmpty(p.Description))
            foreach (AddressMatch addr in AddressDetector.Find(p.Description))
            {
                GeoPoint? geo = Pinned(addr.Query);
                if (geo is null) continue;
                Region? region = Gazetteer.Default.RegionOf(geo);
                // A known recruiting sido rejects addresses that resolve elsewhere. With no sido,
                // the first address that resolves wins.
                if (wanted is not null && region?.SidoShort != wanted) continue;
                return new PolicyPlace(geo, region, addr.Query, addr.Query);
            }

        // 2. 모집지역의 시군.
        if (p.Region is not null && !p.IsNationwide &&
            Pinned(p.Region) is { } at)
            return new PolicyPlace(at, Gazetteer.Default.RegionOf(at), p.Region);

        return null;   // 전국이거나 풀리지 않은 지역 ― 거리가 없다.
    }

    // 지도의 핀 ― 모집지역의 시군이 통째로 묶인 공고는 모두 자리가 같으니, 겹치지 않게
    // 작은 나선으로 흩뿌려 누를 수 있게 한다. 장소가 없는 공고는 핀을 세우지 않는다.
    public static List<PolicyPin> Pins(IEnumerable<PolicyHit> hits)
    {
        var pins = new List<PolicyPin>();
        var spun = new Dictionary<string, int>();   // 같은 자리에서 몇 번째인지.
        foreach (PolicyHit h in hits)
        {
            if (h.Place is not { } pl) continue;
            if (pl.AddressQuery is not null)
            {
                pins.Add(new PolicyPin(h, pl, pl.Point.Lat, pl.Point.Lon)); continue;
            }
            // n is 0 for the first pin at a place, so that pin sits exactly on the point; later
            // pins spiral outward.
            int n = spun[pl.Place] = (spun.GetValueOrDefault(pl.Place, -1) + 1);
            // Radius grows with √n: n=4 gives 0.0022°. The angle step of 2.399963 rad (about
            // 137.5°) keeps neighbouring pins from lining up.
            double radius = 0.0011 * Math.Sqrt(n), angle = n * 2.399963;   // 약 120m, 황금각
            pins.Add(new PolicyPin(h, pl,
                pl.Point.Lat + radius * Math.Sin(angle),
                pl.Point.Lon + radius * Math.Cos(angle) / Math.Cos(pl.Point.Lat * Math.PI / 180)));
        }
        return pins;
    }

    public (List<PolicyHit> Hits, int Total) Find(PolicyQuery q, GeoPoint? near)
    {
        var cache = new Dictionary<string, GeoPoint?>();   // 같은 주소를 한 번만 푼다.

        // 거리순은 풀어낸 뒤에야 알아본다.
        if (q.Sort == PolicySort.Distance && near is not null)
        {
            (List<PolicyRecord> candidates, int found) = _policies.Query(q with
            {
                Sort = PolicySort.Deadline,            // 넉넉한 후보를 마감순으로
                Offset = 0,
                Limit = DistanceSortLimit,
            });

            List<PolicyHit> sorted = candidates
                .Select(r => { PolicyPlace? pl = PlaceOf(r, cache); return new PolicyHit(r, pl, near is null || pl is null ? null : GeoService.DistanceKm(near, pl.Point)); })
                .OrderBy(h => h.DistanceKm is null ? (h.Record.IsNationwide ? 1 : 2) : 0)   // 자리를 못 찬 공고는 뒤로
                .ThenBy(h => h.DistanceKm ?? 0)                                            // 거리가 같으면 마감이 빠른 쪽 ─
                .Skip(q.Offset).Take(q.Limit)                                              //  공고가 몰린 시군은 거리가 실제로 같다
                .ToList();
            // found counts every match in the store, not just the candidates loaded for ranking.
            return (sorted, found);
        }

        // 기준점이 없는 거리순은 마감순으로 대신한다.
        (List<PolicyRecord> rows, int total) = _policies.Query(q.Sort == PolicySort.Distance ? q with { Sort = PolicySort.Deadline } : q);
        return (rows.Select(r => { PolicyPlace? pl = PlaceOf(r, cache); return new PolicyHit(r, pl, near is null || pl is null ? null : GeoService.DistanceKm(near, pl.Point)); }).ToList(), total);
    }
}

// 좌표의 출처:
//   본문 주소   공고 본문(description)에 박힌 도로명 주소 ― AddressQuery가 있다
//   시군 중심   모집지역의 시군
public sealed record PolicyPlace(GeoPoint Point, Region? Region, string Place, string? AddressQuery = null);

// 한 건의 결과. 거리는 장소를 풀어낸 뒤에야 안다.
public sealed record PolicyHit(PolicyRecord Record, PolicyPlace? Place, double? DistanceKm);

// 지도의 핀.
public sealed record PolicyPin(PolicyHit Hit, PolicyPlace Place, double Lat, double Lon);
