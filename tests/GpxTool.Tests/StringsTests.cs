/*
 * Checks how refusals become sentences. A Refusal built from a reason key and arguments formats
 * its English message, and the French table gives the same sentence in French. Unknown keys show
 * as the key between exclamation marks, and every constant in Reasons needs a non-empty entry in
 * both the neutral and French resources.
 */
using System.Globalization;
using System.Resources;
using GpxTool.Providers.Library;
using GpxTool.Providers.Strings;
using Xunit;

namespace GpxTool.Tests;

public class StringsTests
{
    private static readonly IStrings French = new ResourceStrings(CultureInfo.GetCultureInfo("fr"));

    [Fact]
    public void A_refusal_says_its_sentence_in_english_and_in_french()
    {
        using var folder = new TempFolder();
        var path = folder.Write("taken.gpx", "");
        // WriteNew refuses because taken.gpx already exists, written empty just above.
        var refusal = Assert.Throws<Refusal>(() => TrackFile.WriteNew(new GpxTrackMapper(), path, []));
        Assert.Equal("taken.gpx already exists.", refusal.Message);
        Assert.Equal("taken.gpx existe déjà.", French.Explain(refusal));

        var missing = Assert.Throws<Refusal>(() => Export.Outing(folder.File("gone"), folder.File("out")));
        Assert.Equal($"There is no outing folder at {folder.File("gone")}.", missing.Message);
        Assert.Equal($"Il n'y a pas de dossier de sortie à {folder.File("gone")}.", French.Explain(missing));
    }

    [Fact]
    public void Causes_unknown_keys_and_other_exceptions_are_told_too()
    {
        var caused = new Refusal(new IOException("disk full"), Reasons.NotXml, "a.gpx");
        // The inner exception's message follows the sentence in parentheses.
        Assert.Equal("a.gpx is not an XML file. (disk full)", caused.Message);
        Assert.Equal("!Reason.Unheard!", new Refusal("Reason.Unheard", 1, 2).Message);
        Assert.Equal("!Reason.Unheard!", French["Reason.Unheard"]);
        // An exception that is not a Refusal is explained through a general sentence carrying its
        // message.
        Assert.Equal("Le système a dit : boom", French.Explain(new InvalidOperationException("boom")));
        Assert.Equal("fr", French.Culture.Name);
    }

    [Fact]
    public void Every_reason_has_a_sentence_in_both_tables()
    {
        var manager = new ResourceManager("GpxTool.Providers.Strings.Strings", typeof(ResourceStrings).Assembly);
        var keys = typeof(Reasons).GetFields().Select(f => (string)f.GetRawConstantValue()!).ToList();
        // The key count is fixed at 45. A new reason needs this number raised and a sentence in
        // each table, since each table must hold exactly one entry per key.
        Assert.Equal(45, keys.Count);
        foreach (var culture in new[] { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("fr") })
        {
            var table = manager.GetResourceSet(culture, true, false)!;
            Assert.All(keys, key => Assert.False(string.IsNullOrWhiteSpace(table.GetString(key)), $"{key} in '{culture.Name}'"));
            Assert.Equal(keys.Count, table.Cast<System.Collections.DictionaryEntry>().Count());
        }
    }
}
