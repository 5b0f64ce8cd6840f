/*
 * Checks the MILELIA.Common Public helpers against fixed inputs: text tests and encodings, MD5 in
 * its three forms, and epoch-time and random-number conversions, with no state shared between
 * facts beyond a temporary file.
 */
using System;
using System.IO;
using System.Text;
using MILELIA.Common;
using Xunit;

public class CommonTests
{
    [Fact]
    public void TextHelpers()
    {
        Assert.True(Public.IsInt("0123"));
        // Only unsigned ASCII digits count, so a sign or Arabic-Indic digits make IsInt false.
        Assert.False(Public.IsInt("-1"));
        Assert.False(Public.IsInt("١٢"));
        // The second argument is the index checked: index 1 is 中, index 0 is a.
        Assert.True(Public.IsChinese("a中", 1));
        Assert.False(Public.IsChinese("a中", 0));
        // Every byte is encoded, letters and newline too, in lowercase hex, with 中 as three bytes.
        Assert.Equal("%41%0a%e4%b8%ad", Public.UrlEncodeAll("A\n中"));
        Assert.Equal("a%20%u4E2D", Public.Escape("a 中"));
        Assert.Equal("中文", Public.Unescape(Public.Escape("中文")));
        Assert.Equal("5Lit5paH", Public.EncodeBase64("中文"));
        Assert.Equal("中文", Public.DecodeBase64("5Lit5paH"));
    }

    [Fact]
    public void Hashes()
    {
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Public.MD5("abc"));
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "abc");
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Public.GetFileMd5(file));
        var stream = new MemoryStream(Encoding.ASCII.GetBytes("xabc"));
        // Starting at position 1 skips the x, so the digest is that of abc, in uppercase unlike
        // MD5.
        stream.Position = 1;
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Public.GetMd5ByStream(stream));
    }

    [Fact]
    public void TimeAndRandom()
    {
        // Timestamps are milliseconds shown eight hours past the epoch; 86401000 is one day and
        // one second.
        Assert.Equal(new DateTime(1970, 1, 1, 8, 0, 0), Public.GetTimeByTimestamp(0));
        Assert.Equal(new DateTime(1970, 1, 2, 8, 0, 1), Public.GetTimeByTimestamp(86401000));
        Assert.Equal("86400000", Public.GetTime(new DateTime(1970, 1, 2)));
        // A day before the epoch gives the same 86400000 as a day after.
        Assert.Equal("86400000", Public.GetTime(new DateTime(1969, 12, 31)));
        Assert.Equal("86400", Public.GetTimeSec(new DateTime(1970, 1, 2)));
        var now = (DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
        Assert.InRange(double.Parse(Public.GetTimeSec()), now - 5, now + 5);
        Assert.InRange(double.Parse(Public.GetTime()) / 1000, now - 5, now + 5);
        // The upper bound is exclusive, so (3, 4) can only give 3.
        Assert.Equal(3, Public.GetRndNumber(3, 4));
        Assert.InRange(Public.GetRndNumber(0, 10), 0, 9);
    }
}
