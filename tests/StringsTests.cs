/*
 * Checks the localisation layer in two ways: through the panel, and by scanning the source tree.
 * One test switches the panel language and checks its direction, captions and saved choice. The
 * other collects every Strings.T key and error code and checks that each has distinct English and
 * Persian text. Both change the shared Strings.Lang, so they reset it to "en" in finally.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static Pritanex.Revit.Tests.Harness;

namespace Pritanex.Revit.Tests;

[Collection("service")]
public class StringsTests
{
    [Fact]
    public void Persian_retranslates_and_mirrors_the_panel_and_is_kept_for_the_next_time()
    {
        try
        {
            var doc = Sample();
            using (var form = Panel(doc))
            {
                Field<ComboBox>(form, "lang").SelectedIndex = 1;
                Assert.Equal(RightToLeft.Yes, form.RightToLeft);
                Assert.Equal(Strings.T("connect"), Field<Button>(form, "connect").Text);
                Assert.Equal("انتشار", Field<TabPage>(form, "pagePublish").Text);
            }
            // Forcing English before reopening shows that the new panel restores the saved "fa"
            // choice on its own.
            Strings.Lang = "en";
            using var again = Panel(doc);
            Assert.Equal("fa", Strings.Lang);
            Field<ComboBox>(again, "lang").SelectedIndex = 0;
            Assert.Equal(RightToLeft.No, again.RightToLeft);
            Assert.Equal("Connect to vr-tecture", Field<Button>(again, "connect").Text);
            Assert.Equal("en", Store.Setting("lang", ""));
        }
        finally { Strings.Lang = "en"; }
    }

    [Fact]
    public void Every_key_and_error_code_the_code_uses_has_an_English_and_a_Persian_text()
    {
        string src = string.Concat(Directory.GetFiles(Path.Combine(Repo, "src"), "*.cs").Select(File.ReadAllText));
        var keys = Regex.Matches(src, @"Strings\.T\(""(\w+)""").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
        // Codes come from src and the stub server, plus four listed codes.
        var codes = Regex.Matches(src + File.ReadAllText(Path.Combine(Repo, "stubs", "server", "Program.cs")), @"(?:Error|Err|Exception)\(""(\w+)""\)")
            .Cast<Match>().Select(m => m.Groups[1].Value).Concat(new[] { "link_expired", "store", "token", "network" }).Distinct().ToList();
        Assert.Contains("empty", codes);
        try
        {
            foreach (var key in keys)
            {
                Strings.Lang = "en"; string en = Strings.T(key);
                Strings.Lang = "fa";
                // A key fails if its English text is just the key itself, or if its Persian text
                // equals the English.
                Assert.True(en != key && Strings.T(key) != en, key);
            }
            foreach (var code in codes)
            {
                Strings.Lang = "en"; string en = Strings.Error(code);
                Strings.Lang = "fa";
                // Each code needs its own text in both languages rather than the generic err_other
                // message, and the two texts must differ.
                Assert.True(en != Strings.T("err_other", code) && Strings.Error(code) != Strings.T("err_other", code) && Strings.Error(code) != en, code);
            }
        }
        finally { Strings.Lang = "en"; }
    }
}
