using Solrenor.Contracts;
using Solrenor.Core.Applying;

namespace Solrenor.Tests;

public class ApplyScriptTests
{
    [Fact]
    public void Fill_sends_only_answers_with_a_value_trimmed_and_the_site_rules()
    {
        var site = ApplySites.Find(PlatformId.Wishket)!;
        // Every control is an optional text field labelled with its own key.
        ApplyAnswer Answer(string key, string? value) => new(new ApplyControl(key, "text", key, false), value, AnswerSource.Draft, null);
        // Of three answers, only the padded one survives, trimmed. The null value and the blank
        // one are not sent, and quotes and </script> stay as plain JSON data.
        var cfg = LoginScriptTests.Cfg(ApplyScript.Fill(site, [Answer("body#1", "  안녕 \"</script>\" \n"), Answer("price#1", null), Answer("term#1", "  ")]));
        Assert.Equal("fill", cfg.GetProperty("action").GetString());
        var answers = cfg.GetProperty("args").GetProperty("answers");
        Assert.Equal(1, answers.GetArrayLength());
        Assert.Equal("body#1", answers[0].GetProperty("key").GetString());
        Assert.Equal("안녕 \"</script>\"", answers[0].GetProperty("value").GetString());
        Assert.Equal("textarea[name=body]", cfg.GetProperty("anchor").GetString());
        // submit[1] is an anchored regex matching the button text exactly.
        Assert.Equal("^제출하기$", cfg.GetProperty("submit")[1].GetString());

        Assert.True(site.SendsItself && site.CanWithdraw);
        var freemoa = ApplySites.Find(PlatformId.Freemoa)!;
        Assert.True(freemoa.SendsItself);
        Assert.False(freemoa.CanWithdraw);
        // Its own submit button is not the sign that it was sent.
        Assert.DoesNotMatch(freemoa.SuccessText!, "프로젝트 지원 완료하기");
        Assert.DoesNotMatch(freemoa.AppliedText!, "프로젝트 지원 완료하기");
        Assert.Matches(freemoa.AppliedText!, "지원 완료");
        Assert.False(ApplySites.Find(PlatformId.Kmong)!.SendsItself);
        // Saramin has no apply site entry, so Find returns null.
        Assert.Null(ApplySites.Find(PlatformId.Saramin));
    }

    [Fact]
    public void ParseRead_reads_a_form_even_wrapped_in_a_string()
    {
        const string json = """{"s":"form","applied":true,"controls":[{"key":"k#1","kind":"select","label":"기간","required":true,"max":30,"options":[{"value":"1","label":"한 달"}],"hint":null},{"key":"k#2","options":[]}]}""";
        // Serialize wraps the JSON into a string literal, so ParseRead must unwrap a
        // double-encoded result.
        var read = ApplyScript.ParseRead(System.Text.Json.JsonSerializer.Serialize(json))!;
        Assert.Equal("form", read.State);
        Assert.True(read.Applied);
        Assert.Equal(new ApplyControl("k#1", "select", "기간", true, 30, read.Controls[0].Options, null), read.Controls[0]);
        Assert.Equal(new ApplyOption("1", "한 달"), Assert.Single(read.Controls[0].Options!));
        // A control with only a key falls back to kind "text", an empty label and not required.
        Assert.Equal(new ApplyControl("k#2", "text", "", false), read.Controls[1]);
        // An object without "s" reads as state "none".
        Assert.Equal("none", ApplyScript.ParseRead("""{"text":"마감"}""")!.State);
        // Blank text, "undefined", arrays and bare strings give null rather than throwing.
        foreach (var bad in new[] { "", " ", "undefined", "[1]", "\"nope\"" })
            Assert.Null(ApplyScript.ParseRead(bad));
    }

    [Fact]
    public void ParsePage_reads_a_result_and_refuses_garbage()
    {
        var page = ApplyScript.ParsePage("""{"s":"filled","filled":["a#1"],"notFound":["b#1",3],"messages":["남은 지원 0회"],"success":true,"form":false}""")!;
        Assert.Equal(("filled", true, false, false), (page.State, page.Success, page.Applied, page.FormShown));
        Assert.Equal(["a#1"], page.Filled);
        // Non-string entries in notFound are dropped.
        Assert.Equal(["b#1"], page.NotFound);
        Assert.Equal(["남은 지원 0회"], page.Messages);
        // Missing fields default: applied is false and button is null.
        Assert.Null(page.Button);
        Assert.Null(ApplyScript.ParsePage("null"));
        Assert.Null(ApplyScript.ParsePage("{oops"));
    }
}
