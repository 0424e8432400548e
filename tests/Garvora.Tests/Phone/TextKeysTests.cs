using System.Text.RegularExpressions;
using Garvora.Phone.Strings;

namespace Garvora.Tests.Phone;

/// <summary>The text keys the program reads by name, and the ones the cloud sends it, each have their own text.</summary>
public class TextKeysTests
{
    /// <summary>
    /// A key SsText (and the PBX panes' text function) does not hold shows "Summary" or bare values: every key the code
    /// names and every key the cloud stand-in sends has its own text in English and in Russian.
    /// </summary>
    [Fact]
    public void Every_key_the_code_reads_has_its_own_text_in_english_and_russian()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "Garvora.sln"))) repo = Path.GetDirectoryName(repo)!;
        var read = new Regex(@"(?:SsText|CS)\.[TF]\(\s*""(\w*)""");
        var pane = new Regex(@"\b[Tt]\(\s*""(\w*)""\s*[,)]");
        var scoped = new Regex(@"(?<!StartsWith\()""((?:pm|ss|brd|sse)[A-Z]\w*)""(?!\s*\+)");
        IEnumerable<string> Keys(string dir, string pattern, params Regex[] rules) =>
            Directory.EnumerateFiles(Path.Combine(repo, dir), pattern, SearchOption.AllDirectories)
                .Where(f => !f.Contains("/Strings/") && !f.Contains("/bin/") && !f.Contains("/obj/"))
                .SelectMany(f => (rules.Length > 0 ? rules : f.Contains("PbxManage") || f.Contains("Manage/Pbx") ? [read, scoped, pane] : [read, scoped])
                    .SelectMany(r => r.Matches(Regex.Replace(File.ReadAllText(f), @"(?m)^\s*//.*$", "")).Select(m => m.Groups[1].Value)));
        var keys = Keys("Garvora.Phone/src", "*.cs").Concat(Keys("Garvora.Phone.Core/src", "*.cs"))
            .Concat(Keys("stubs/CloudApi", "*.cs", scoped)).Concat(Keys("stubs/CloudApi", "*.json", scoped)).ToHashSet();
        Assert.True(keys.Count > 500);
        var missing = keys.Where(k => (k.Length == 0 ? k : char.ToUpperInvariant(k[0]) + k[1..]) is var p
            && !(PhoneStrings.Table.HasOwn(p, "en") && PhoneStrings.Table.HasOwn(p, "ru")));
        Assert.Empty(missing.Select(k => $"\"{k}\""));
    }
}
