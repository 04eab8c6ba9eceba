using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Microsoft.Data.Sqlite;
using Solrenor.Contracts;
using Solrenor.Core.Models;
using Solrenor.Core.Storage;

namespace Solrenor.Core.Geo;

/// <summary>แปะป้าย + ระยะ — อัปเกรด "แบนทั้งจังหวัด" ไปเป็น "ห่างกี่กม."</summary>
public sealed class GeoService
{
    private readonly Database _db;
    private readonly HttpClient? _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _lastRequest = DateTime.MinValue;

    public GeoService(Database db, HttpClient? http)
    {
        _db = db;
        _http = http;
    }

    /// <summary>ที่มาของข่าวจริง ๆ คืออันไหน — ในสารบัญ (Location) หรือในข่าว (Description)</summary>
    public static AddressMatch? PlaceOf(ProjectRecord p) =>
        AddressDetector.FindInValue(p.Location).FirstOrDefault() ?? AddressDetector.Find(p.Description).FirstOrDefault();

    /// <summary>พิกัดของสารบัญ — จากแคช หรือจาก gazetteer</summary>
    public GeoPoint? Locate(string query)
    {
        CacheRow? cached = Cached(query);
        // A cached miss does not stop the gazetteer lookup below.
        if (cached?.Point is not null) return cached.Point;

        return Gazetteer.Default.Resolve(query)?.Point;
    }

    /// <summary>ต้องยิง Nominatim ไหม — แคชที่หาไม่เจอหมดอายุ หรือ gazetteer ไม่ถึงระดับแขวง</summary>
    public bool NeedsRefine(string query)
    {
        if (_http is null) return false;
        CacheRow? cached = Cached(query);
        // A cached row with no point records an earlier miss. It is asked again only once it is
        // older than RetryNotFound (14 days). A cached hit never needs refining.
        if (cached is not null) return cached.Point is null && DateTimeOffset.UtcNow - cached.UpdatedAt > RetryNotFound;
        Gazetteer.Match? local = Gazetteer.Default.Resolve(query);
        return local is null || !local.Complete;
    }

    /// <summary>
    /// พิกัดที่แม่นกว่าสำหรับที่อยู่ที่ออกชื่อไว้ — มาจาก OpenStreetMap (Nominatim) เท่านั้น<br/>
    /// gazetteer มีแค่ระดับแขวง ถ้าที่อยู่บอกบ้าน/ซอย/ถนน ต้องยิงข้อมูลสดจึงจะรู้พิกัด — ไม่งั้น
    /// ทุกข่าวของจังหวัดนั้นจะเกาะจุดเดียวกันและซ้อนทับกันบนแผนที่
    /// </summary>
    public async Task<GeoPoint?> RefineAsync(string query, CancellationToken ct = default)
    {
        if (_http is null) return null;

        CacheRow? cached = Cached(query);
        if (cached is not null)
        {
            // Within 14 days of a recorded miss this returns null without a network call. An older
            // miss falls through to Nominatim again. The gazetteer is skipped here because a
            // cached row already exists.
            if (cached.Point is not null || DateTimeOffset.UtcNow - cached.UpdatedAt <= RetryNotFound) return cached.Point;
        }
        else
        {
            Gazetteer.Match? local = Gazetteer.Default.Resolve(query);
            if (local is not null && local.Complete)
            {
                // A complete gazetteer match is cached so that later calls return before reaching
                // Nominatim.
                Store(query, local.Point);
                return local.Point;
            }
        }

        // ไม่งั้นยิง Nominatim ไปเลย แล้วใช้ผลของ Nominatim — ของมันแม่นกว่า และแก้ได้ใน OSM
        await _gate.WaitAsync(ct);
        GeoPoint? point = null;
        try
        {
            // Nominatim ขอ ≥1 วินาที/คำขอ
            TimeSpan wait = _lastRequest + TimeSpan.FromSeconds(1) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
            _lastRequest = DateTime.UtcNow;

            string q = query.Replace("จ.", "จังหวัด").Replace("อ.", "อำเภอ").Replace("ต.", "ตำบล");
            string url = NominatimUrl + "?q=" + Uri.EscapeDataString(q + ", ประเทศไทย") + "&format=json&limit=1&countrycodes=th";
            using HttpRequestMessage req = new(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", "LabourLens-NationalMonitor/0.4 (academic thesis research; research@localhost)");
            using HttpResponseMessage res = await _http.SendAsync(req, ct);
            if (res.IsSuccessStatusCode)
            {
                NominatimHit[]? hits = await res.Content.ReadFromJsonAsync<NominatimHit[]>(cancellationToken: ct);
                if (hits is { Length: > 0 })
                {
                    NominatimHit hit = hits[0];
                    // Nominatim sends coordinates as strings with '.' decimals, so they are parsed
                    // with InvariantCulture whatever the host culture is.
                    if (double.TryParse(hit.Lat, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lat)
                     && double.TryParse(hit.Lon, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lon))
                        point = new GeoPoint(lat, lon, "exact", hit.DisplayName);
                }
            }
            else return null; // an error status is not "not found": the address is asked again next time
        }
        finally { _gate.Release(); }

        // No hits, or a lat/lon that fails to parse, is stored as a null point. That is a miss,
        // retried after RetryNotFound.
        Store(query, point);
        return point;
    }

    private static readonly TimeSpan RetryNotFound = TimeSpan.FromDays(14);

    public static string NominatimUrl { get; set; } = "https://nominatim.openstreetmap.org/search";

    /// <summary>ระยะเป็น กม. ที่ยอมให้ห่างได้ตามความแม่นของพิกัด</summary>
    private static double MaxDistanceKm(string? precision) => precision switch
    {
        "dong" => 6,
        "gu" => 15,
        "city" => 40,
        _ => 120, // province / country
    };

    public static double DistanceKm(GeoPoint a, GeoPoint b)
    {
        static double Rad(double d) => d * Math.PI / 180.0;
        double dLat = Rad(b.Lat - a.Lat), dLon = Rad(b.Lon - a.Lon);
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // This is the haversine formula on a 6371 km sphere. For example, 1° of latitude gives
        // dLat ≈ 0.017453 rad, h ≈ 7.6e-5, and 12742·asin(√h) ≈ 111.2 km.
        return 12742.0 * Math.Asin(Math.Sqrt(h)); // 6371*2
    }

    private CacheRow? Cached(string query)
    {
        using SqliteConnection conn = _db.Open();
        // The tuple is nullable so that a missing row comes back as null rather than a default
        // tuple.
        var row = conn.QueryFirstOrDefault<(double? Lat, double? Lon, string? Prec, string? Label, long Ms)?>(
            "SELECT lat, lon, precision, label, updated_ms FROM geocode WHERE query = @query", new { query });
        if (row is null) return null;
        var (lat, lon, prec, label, ms) = row.Value;
        // A row missing only precision or label still yields a point, defaulting to "exact" and to
        // the query text.
        return new CacheRow(lat is null || lon is null ? null : new GeoPoint(lat.Value, lon.Value, prec ?? "exact", label ?? query),
            DateTimeOffset.FromUnixTimeMilliseconds(ms));
    }

    private void Store(string query, GeoPoint? point)
    {
        using SqliteConnection conn = _db.Open();
        conn.Execute("INSERT OR REPLACE INTO geocode(query, lat, lon, precision, label, updated_ms) VALUES (@query, @lat, @lon, @precision, @label, @now)",
            new { query, lat = point?.Lat, lon = point?.Lon, precision = point?.Precision, label = point?.Label, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    private sealed record CacheRow(GeoPoint? Point, DateTimeOffset UpdatedAt);

    private sealed record NominatimHit(
        [property: JsonPropertyName("lat")] string? Lat,
        [property: JsonPropertyName("lon")] string? Lon,
        [property: JsonPropertyName("display_name")] string? DisplayName);
}
