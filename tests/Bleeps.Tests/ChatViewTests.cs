/*
 * Checks how ChatView colours callsigns and formats signal-to-noise text, each time changing
 * options in AppSettings and applying them with ReloadOptions.
 */
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using Xunit;

namespace Bleeps.Tests;

public class ChatViewTests
{
    [Fact]
    public void EachNewCallTakesTheNextPaletteColourAndKeepsItButMonoGivesOne()
    {
        TestEnv.Init();
        var s = new AppSettings();
        s.Set("bleeps", "colours", "colours");
        // The next new call starts at palette index 9, and the one after it wraps to 0.
        s.Set("bleeps", "next_colour", 9);
        using var view = new ChatView(s);
        Assert.Equal(ChatView.LightPalette[9], view.ColourOf("zz9aaa"));
        Assert.Equal(ChatView.LightPalette[0], view.ColourOf("ZZ9BBB"));
        // Calls match in any case, and a call keeps the colour it first got.
        Assert.Equal(ChatView.LightPalette[9], view.ColourOf("ZZ9AAA"));
        // Each call's index is stored under a colour_ key, which reads back in any case.
        Assert.Equal("9", s.Get("bleeps", "colour_ZZ9AAA"));
        Assert.Equal("0", s.Get("bleeps", "colour_zz9bbb"));

        s.Set("bleeps", "colours", "Mono");
        view.ReloadOptions();
        Assert.Equal(view.ForeColor, view.ColourOf("ZZ9AAA"));
        Assert.Equal(view.ForeColor, view.ColourOf("ZZ9CCC"));
        // Mono gives every call the view's ForeColor and stores no index for a new call.
        Assert.Equal("", s.Get("bleeps", "colour_ZZ9CCC"));
    }

    [Fact]
    public void DbTextIsSignedAndClampedInEitherFormat()
    {
        TestEnv.Init();
        var s = new AppSettings();
        s.Set("bleeps", "fmt_db", "db");
        using var view = new ChatView(s);
        string[] Texts() => new[] { double.NaN, 15.2, 15, 3.6, -3.4, -20, -20.5 }.Select(db => view.DbText(new ChatView.Entry { Id = 1, SnrDb = db })).ToArray();
        // Values are shown from -20 to +15 dB, rounded: 3.6 shows as +4, 15.2 as above the top and
        // -20.5 as below the bottom, while NaN gives no text.
        Assert.Equal(new[] { "", "> +15 dB", "+15 dB", "+4 dB", "-3 dB", "-20 dB", "< -20 dB" }, Texts());
        s.Set("bleeps", "fmt_db", "brackets");
        view.ReloadOptions();
        Assert.Equal(new[] { "", "(>15)", "(+15)", "(+4)", "(-3)", "(-20)", "(<-20)" }, Texts());
    }
}
