/*
 * Covers BleepsEmoji three ways. Render turns codes and classic emoticons into emoji, ToWire turns
 * emoji and codes into the cheapest wire text, spaced so it is found again, and CompleteAt
 * replaces a finished code at the caret while typing and moves the caret to match.
 */
using ShackAssistant.Helpers.Audio.Bleeps;
using Xunit;

namespace Bleeps.Tests;

public class EmojiTests
{
    [Fact]
    public void CodesAndClassicsRenderAsWordsAndGoOnTheWireInTheirCheapestForm()
    {
        // Unknown codes stay as typed, and a classic touching a letter, as in x:) or :)x, stays as
        // text.
        Assert.Equal("🙂 and :nope: 🙂 x:) :)x 🙂. ❤ 🙁", BleepsEmoji.Render(":smile: and :nope: :) x:) :)x :-). <3 :("));
        // The classic is cheapest and gets spaces so the receiver finds it again; no space before '.'.
        Assert.Equal("hi :) there :).", BleepsEmoji.ToWire("hi🙂there 🙂."));
        Assert.Equal("I <3 you :lol:", BleepsEmoji.ToWire("I ❤\uFE0F you 😂"));
        Assert.Equal("so :) ok", BleepsEmoji.ToWire("so :smile: ok"));
        Assert.Equal(BleepsEmoji.Render("hi :) there"), BleepsEmoji.Render(BleepsEmoji.ToWire("hi🙂there")));
    }

    [Fact]
    public void CompleteAtTurnsAFinishedCodeOrAClassicBeforeSpaceIntoTheEmoji()
    {
        Assert.True(BleepsEmoji.CompleteAt("hi :smile:", 10, out var t, out var c));
        // The seven-character code becomes one emoji of two UTF-16 units, so the caret moves from
        // 10 to 5.
        Assert.Equal(("hi 🙂", 5), (t, c));
        Assert.True(BleepsEmoji.CompleteAt("hi :) x", 6, out t, out c));
        // The two-character ":)" becomes a two-unit emoji, so the caret stays at 6; ":-(" below is
        // three characters becoming two, so the caret moves from 4 to 3.
        Assert.Equal(("hi 🙂 x", 6), (t, c));
        Assert.True(BleepsEmoji.CompleteAt(":-( ", 4, out t, out c));
        Assert.Equal(("🙁 ", 3), (t, c));
        // Nothing changes when the classic is glued to a letter, has no following space or the
        // caret sits before that space, when the code is unknown, or when the caret is past the
        // text. Text and caret then come back as given.
        foreach (var (text, caret) in new[] { ("a:) ", 4), ("hi :)", 5), (":nope:", 6), (":)", 1), (":) ", 9) })
        {
            Assert.False(BleepsEmoji.CompleteAt(text, caret, out t, out c));
            Assert.Equal((text, caret), (t, c));
        }
    }
}
