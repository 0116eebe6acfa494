using System;
using System.Collections.Generic;
using ValraVik.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValraVik.Tests;

public class FarmTextTests
{
    /// <summary>
    /// The key column comes first, then es-419 as the source column, then five more languages.
    /// </summary>
    const string Header = "key,es-419,es-ES,en,ja,ru,zh-CN\n";

    [Fact]
    public void LoadedRowsAnswerInTheChosenLanguageAndFallBackToTheSource()
    {
        // The blank line between rows is skipped.
        FarmText.Load(Header + "title.start,Empezar,,Start,,,\n\ncrop.carrot,Zanahoria,,Carrot,,,\n");
        FarmText.CurrentLanguage = "en";
        Assert.Equal("Start", FarmText.Get("title.start"));
        Assert.Equal("Carrot", FarmText.Item("carrot"));
        FarmText.CurrentLanguage = "ja";
        // The ja cell is empty, so the es-419 text is returned.
        Assert.Equal("Empezar", FarmText.Get("title.start"));
        FarmText.CurrentLanguage = "xx";
        // An unknown language falls back to es-419.
        Assert.Equal("es-419", FarmText.CurrentLanguage);
        var logged = new List<string>();
        FarmText.LogMissing = logged.Add;
        Assert.Equal("nope", FarmText.Get("nope"));
        FarmText.Get("nope");
        FarmText.LogMissing = null;
        // Each missing key is logged once, however often it is asked for.
        Assert.Equal(new[] { "nope" }, logged);
    }

    [Theory]
    [InlineData("key,en\nx,y\n")]
    [InlineData("key,es-419,es-ES,en,ja,ru,zh-CN\na,1,2,3,4,5,6\na,1,2,3,4,5,6\n")]
    [InlineData("key,es-419,es-ES,en,ja,ru,zh-CN\na,1,2,3\n")]
    [InlineData("key,es-419,es-ES,en,ja,ru,zh-CN\na,\"open,2,3,4,5,6\n")]
    public void ABadTableIsRefusedAndTheOldOneKept(string csv)
    {
        // The four tables have a wrong header, a duplicate key, a short row and an unclosed quote.
        FarmText.Load(Header + "kept,Sigue,,Kept,,,\n");
        FarmText.CurrentLanguage = "en";
        Assert.Throws<FormatException>(() => FarmText.Load(csv));
        Assert.Equal("Kept", FarmText.Get("kept"));
    }

    [Fact]
    public void QuotedFieldsKeepCommasNewlinesAndDoubledQuotes()
    {
        var rows = FarmText.Parse("a,\"b,c\"\r\n\"say \"\"hi\"\"\",\"two\nlines\"");
        Assert.Equal(2, rows.Count);
        Assert.Equal(new[] { "a", "b,c" }, rows[0]);
        Assert.Equal(new[] { "say \"hi\"", "two\nlines" }, rows[1]);
    }
}
