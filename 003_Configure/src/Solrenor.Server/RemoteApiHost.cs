using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Solrenor.Contracts;
using Solrenor.Core;
using Solrenor.Core.Ai;
using Solrenor.Core.Storage;

namespace Solrenor.Server;

/// <summary>
/// Kestrel 内蔵の JSON API。Bearer トークン認証。AllowLan=false で 127.0.0.1 のみ。
/// </summary>
public sealed class RemoteApiHost : IAsyncDisposable
{
    /// <summary>
    /// Non-null exactly while a started host is held. IsRunning and StopAsync both rely on this.
    /// </summary>
    private WebApplication? _web;
    private AppServices _app;
    /// <summary>
    /// Failed-auth tally per remote address: the failure count and the start of its 10-minute
    /// window. A successful auth removes the entry.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, (int Count, DateTimeOffset Since)> _failures = new();

    public event Action<string>? OpenOnDesktopRequested;

    public bool IsRunning => _web is not null;
    public int Port { get; private set; }

    public RemoteApiHost(AppServices app) => _app = app;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Starting always stops any running host first, so the port is free again before the new
        // bind.
        await StopAsync();
        // Bind address and port are read once here, so changing AllowLan or Port takes effect only
        // on restart. The token is reread on every request in AuthAsync.
        var cfg = _app.Settings.Load().Remote;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.TypeInfoResolverChain.Insert(0, ContractsJson.Default));
        builder.WebHost.ConfigureKestrel(k =>
        {
            // ListenAnyIP opens every interface. Otherwise only IPv4 loopback accepts connections.
            if (cfg.AllowLan) k.ListenAnyIP(cfg.Port);
            else k.Listen(IPAddress.Loopback, cfg.Port);
        });

        var web = builder.Build();
        // Registered before the routes, so it runs for each request. Paths outside /api pass
        // through untouched.
        web.Use(AuthAsync);
        Map(web);

        // If the start fails, for example because the port is taken, the built app is disposed and
        // the error rethrown. _web stays null and IsRunning stays false.
        try { await web.StartAsync(ct); }
        catch { await web.DisposeAsync(); throw; }
        _web = web;
        Port = cfg.Port;
        Log.Info($"remote API listening on {(cfg.AllowLan ? "0.0.0.0" : "127.0.0.1")}:{cfg.Port}");
    }

    public async Task StopAsync()
    {
        if (_web is null) return;
        await _web.StopAsync();
        await _web.DisposeAsync();
        _web = null;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    // ----------------------------------------------------------------- auth

    private async Task AuthAsync(HttpContext ctx, RequestDelegate next)
    {
        var path = ctx.Request.Path;
        if (!path.StartsWithSegments("/api"))
        {
            await next(ctx);
            return;
        }

        // Requests without a remote address all share one tally under IPAddress.None.
        var ip = ctx.Connection.RemoteIpAddress ?? IPAddress.None;

        // 総当たり制限: 10 回失敗したら 10 分ロック
        if (_failures.TryGetValue(ip, out var state) && state.Count >= 10 && DateTimeOffset.UtcNow - state.Since < TimeSpan.FromMinutes(10))
        {
            ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            return;
        }

        // Reading the token per request lets a changed token apply without a restart.
        var expected = _app.Settings.Load().Remote.Token;
        var auth = ctx.Request.Headers.Authorization.ToString();
        // Only the exact, case-sensitive "Bearer " prefix counts. Any other header yields an empty
        // token, which fails.
        var provided = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : "";

        if (provided.Length == 0 || !Secrets.FixedTimeEquals(provided, expected))
        {
            // Failures count up inside the window opened by the first one. A failure more than 10
            // minutes after that start begins a new window at 1. Example: 10 failures in the first
            // 3 minutes lock the address until minute 10.
            _failures.AddOrUpdate(ip,
                _ => (1, DateTimeOffset.UtcNow),
                (_, old) => DateTimeOffset.UtcNow - old.Since > TimeSpan.FromMinutes(10) ? (1, DateTimeOffset.UtcNow) : (old.Count + 1, old.Since));
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        // Success clears the tally, so earlier failures never add up across logins.
        _failures.TryRemove(ip, out _);

        await next(ctx);
    }

    // --------------------------------------------------------------- routes

    private void Map(WebApplication web)
    {
        // Outside /api, so it answers without a token.
        web.MapGet("/healthz", () => Results.Text("ok"));

        web.MapGet("/api/status", () =>
        {
            var s = _app.Settings.Load();
            return new StatusDto
            {
                MachineName = Environment.MachineName,
                LastSync = _app.SyncLog.LastSuccess(),
                Syncing = _app.Sync.IsRunning,
                CountsByPlatform = _app.Projects.CountsByPlatform(),
                SelectedStacks = s.SelectedStacks.ToArray(),
                AiAvailable = AiProviderFactory.Create(s) is not null,
                Version = typeof(RemoteApiHost).Assembly.GetName().Version?.ToString() ?? ""
            };
        });

        web.MapGet("/api/projects", (string? q, string? platform, bool? matchedOnly, bool? bookmarked, string? sort, int? offset, int? limit) =>
        {
            // Names parse case-insensitively and unknown names are dropped. With no parameter,
            // Platforms is null. With only unknown names, it is an empty list.
            var platforms = platform?.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Enum.TryParse<PlatformId>(p, true, out var id) ? id : (PlatformId?)null)
                .OfType<PlatformId>().ToList();

            var (items, total) = _app.Projects.Query(new ProjectQuery
            {
                Text = q,
                Platforms = platforms,
                MatchedOnly = matchedOnly is true,
                BookmarkedOnly = bookmarked is true,
                Sort = Enum.TryParse<ProjectSort>(sort, true, out var so) ? so : default,
                Offset = Math.Max(0, offset ?? 0),
                Limit = Math.Clamp(limit ?? 50, 1, 200)
            });

            return new ProjectPageDto(items.Select(p => p.ToDto()).ToList(), total);
        });

        web.MapGet("/api/projects/{key}", async (string key, CancellationToken ct) =>
        {
            var p = _app.Projects.Get(key);
            if (p is null) return Results.NotFound();
            // Passes the request's token along, so an aborted request can stop this wait.
            var desc = await _app.Sync.EnsureDescriptionAsync(p, ct);
            return Results.Ok(new ProjectDetailDto(p.ToDto(), desc, _app.Bids.Get(key)));
        });

        web.MapPost("/api/projects/{key}/bookmark", (string key, bool? value) =>
        {
            var p = _app.Projects.Get(key);
            if (p is null) return Results.NotFound();
            // Without a value, the current bookmark state is flipped.
            _app.Projects.SetBookmarked(key, value ?? !p.Bookmarked);
            return Results.Ok(new OkDto(true));
        });

        web.MapPost("/api/projects/{key}/draft", async (string key, bool? regenerate, CancellationToken ct) =>
        {
            try
            {
                var draft = await _app.Bids.GenerateAsync(key, regenerate ?? false, ct);
                return Results.Ok(draft);
            }
            catch (KeyNotFoundException) { return Results.NotFound(); }
            catch (AiUnavailableException ex) { return Results.Json(new OkDto(false, ex.Message), ContractsJson.Default.OkDto, statusCode: StatusCodes.Status503ServiceUnavailable); }
        });

        web.MapPut("/api/projects/{key}/draft", async (string key, SaveDraftRequest body, CancellationToken ct) =>
        {
            try
            {
                var (draft, _) = await _app.Bids.SaveAsync(key, body.Fields, ct);
                return Results.Ok(draft);
            }
            catch (KeyNotFoundException) { return Results.NotFound(); }
        });

        // リモート Web からの「デスクトップで開く」リクエスト。
        web.MapPost("/api/projects/{key}/open-on-desktop", (string key) =>
        {
            if (_app.Projects.Get(key) is null) return Results.NotFound();
            // Subscribers receive only the key. With no subscriber, the reply is still OK.
            OpenOnDesktopRequested?.Invoke(key);
            return Results.Ok(new OkDto(true, "데스크톱에서 입찰 페이지를 열었습니다."));
        });

        web.MapPost("/api/sync", () =>
        {
            if (_app.Sync.IsRunning) return Results.Ok(new OkDto(true, "이미 동기화 중입니다."));
            // Runs detached so the request returns at once. Nothing awaits the task, so failures
            // are only logged.
            _ = Task.Run(async () =>
            {
                try { await _app.Sync.RunAsync(); } catch (Exception ex) { Log.Error("remote-triggered sync failed", ex); }
            });
            return Results.Ok(new OkDto(true, "동기화를 시작했습니다."));
        });

        web.MapGet("/api/memory", () => _app.Memory.All());
    }
}
