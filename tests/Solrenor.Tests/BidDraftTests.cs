using Solrenor.Contracts;
using Solrenor.Core;
using Solrenor.Core.Bidding;
using Solrenor.Core.Models;

namespace Solrenor.Tests;

[Collection("agent-cli")]
public class BidDraftTests
{
    /// <summary>
    /// Platform name and external id joined by a colon, matching the record upserted below.
    /// </summary>
    private const string Key = "Kmong:7";
    private const string Intro = "10년차 모바일 개발자입니다.";

    private static AppServices App(TempDir dir, Action<AppSettings> ai)
    {
        var app = new AppServices(dir.Path, new SiteHandler());
        var s = app.Settings.Load();
        ai(s);
        app.Settings.Save(s);
        app.Projects.Upsert([new ProjectRecord
        {
            Key = Key, Platform = "Kmong", ExternalId = "7", Title = "쇼핑몰 앱 개발",
            Description = "React Native로 쇼핑몰 앱을 만듭니다.", Url = "https://kmong.com/gig/7",
        }]);
        // intro is already in memory, so drafts take it from there instead of from the AI.
        app.Memory.Upsert("profile", "intro", "자기소개", Intro);
        return app;
    }

    /// <summary>What the prompt says about a field: the stand-in answers with it.</summary>
    private static string Line(string key)
    {
        var d = BidFieldCatalog.Find(key)!;
        return $"- {d.Key} ({d.Label}): {d.Instruction}";
    }

    /// <summary>
    /// Single throws if a key is missing or repeated, so each check also proves one field per key.
    /// </summary>
    private static BidFieldDto F(BidDraftDto d, string key) => d.Fields.Single(f => f.Key == key);

    [Fact]
    public async Task With_the_cli_from_settings_fields_come_from_its_answer()
    {
        using var dir = new TempDir();
        var app = App(dir, AgentCliStub.Use);

        var draft = await app.Bids.GenerateAsync(Key);

        // Fields come back in catalog order.
        Assert.Equal(BidFieldCatalog.All.Select(d => d.Key), draft.Fields.Select(f => f.Key));
        Assert.Equal((FieldSource.Memory, Intro), (F(draft, "intro").Source, F(draft, "intro").Value));
        Assert.All(draft.Fields.Where(f => f.Key != "intro"),
            f => Assert.Equal((FieldSource.Ai, Line(f.Key)), (f.Source, f.Value)));
        Assert.Equal(Line("contact"), draft.Note); // memo: the stand-in's last prompt line
    }

    [Fact]
    public async Task Undecided_fields_keep_the_question_out_of_range_keys_ignored_hand_edits_kept()
    {
        using var dir = new TempDir();
        var app = App(dir, AgentCliStub.Use);
        await app.Bids.GenerateAsync(Key);
        await app.Bids.SaveAsync(Key, [new BidFieldDto { Key = "cover_letter", Value = "직접 쓴 제안" }]);

        // These variables switch the stub's behaviour until disposed. The collection runs
        // serially, so other tests never see them.
        using var mode = AgentCliStub.Env("STUB_AGENT_MODE", "undecided");
        // "intro" is already filled from memory and "nope" is not in the catalog. Neither may
        // change the draft.
        using var extra = AgentCliStub.Env("STUB_AGENT_EXTRA_KEYS", "intro,nope");
        var draft = await app.Bids.GenerateAsync(Key);

        Assert.Equal((FieldSource.Manual, "직접 쓴 제안"), (F(draft, "cover_letter").Source, F(draft, "cover_letter").Value));
        Assert.Equal((FieldSource.Memory, Intro), (F(draft, "intro").Source, F(draft, "intro").Value));
        Assert.All(draft.Fields.Where(f => f.Key is not ("intro" or "cover_letter")),
            f => Assert.Equal((FieldSource.Empty, null, Line(f.Key)), (f.Source, f.Value, f.Hint)));

        // regenerateAll also replaces the hand-edited field.
        draft = await app.Bids.GenerateAsync(Key, regenerateAll: true);
        Assert.Equal((FieldSource.Empty, Line("cover_letter")), (F(draft, "cover_letter").Source, F(draft, "cover_letter").Hint));

        // An answer to the AI's question is learned through the AI.
        var (saved, learned) = await app.Bids.SaveAsync(Key, [new BidFieldDto { Key = "bid_amount", Value = "3,000,000원" }]);
        Assert.Equal("draft", saved.Status);
        Assert.Equal((1, "ai"), (learned, Assert.Single(app.Memory.All("learned")).Source));
    }

    [Fact]
    public async Task Save_learns_profile_history_and_answers_without_ai()
    {
        using var dir = new TempDir();
        var app = App(dir, AgentCliStub.Use);
        // Generating in undecided mode leaves a question on every AI field before the AI is
        // switched off.
        using (AgentCliStub.Env("STUB_AGENT_MODE", "undecided"))
            await app.Bids.GenerateAsync(Key);
        var s = app.Settings.Load();
        AgentCliStub.None(s);
        app.Settings.Save(s);

        var (draft, learned) = await app.Bids.SaveAsync(Key,
            BidFieldCatalog.All.Select(d => new BidFieldDto { Key = d.Key, Value = "답 " + d.Key }).ToList());

        Assert.Equal("ready", draft.Status);
        Assert.All(draft.Fields, f => Assert.Equal((FieldSource.Manual, "답 " + f.Key), (f.Source, f.Value)));
        Assert.Equal(draft.Fields, app.Bids.Get(Key)!.Fields);
        var profile = BidFieldCatalog.All.Where(d => d.Scope == FieldScope.Profile).ToList();
        var project = BidFieldCatalog.All.Where(d => d.Scope == FieldScope.Project).ToList();
        // Profile-scope answers go to "profile", keyed by field key.
        Assert.Equal(profile.Select(d => (d.Key, "답 " + d.Key)).Order(),
            app.Memory.All("profile").Select(m => (m.Key, m.Value)).Order());
        // Project-scope answers go to "history", keyed "project key|field key" and labelled with
        // the title and the field label.
        Assert.Equal(project.Select(d => ($"{Key}|{d.Key}", $"쇼핑몰 앱 개발 · {d.Label}", "답 " + d.Key)).Order(),
            app.Memory.All("history").Select(m => (m.Key, m.Label, m.Value)).Order());
        // The AI's questions (the stand-in's were the field lines) are kept with their answers as they are.
        Assert.Equal(project.Select(d => (Line(d.Key), "답 " + d.Key, true)).Order(),
            app.Memory.All("learned").Select(m => (m.Label, m.Value, m.Key.StartsWith("qa_"))).Order());
        Assert.Equal(profile.Count + project.Count, learned);
    }
}
