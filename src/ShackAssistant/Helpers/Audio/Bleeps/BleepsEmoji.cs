/*
 * Converts between emoji, short :code: words and classic emoticons, for display and for
 * transmission. Everything is derived from the All table: two lookup dictionaries and three
 * regexes are built from it when the type initializes. Render turns codes and classics into emoji,
 * and CompleteAt does the same while the user types. ToWire first renders, then replaces each
 * emoji with whichever of its forms WireOf finds cheapest in Varicode bits. On receive, Segments
 * splits text around emoji, and Picture loads, scales and caches an embedded image for each emoji
 * under a lock.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ShackAssistant.Helpers.Audio.Bleeps;

public static class BleepsEmoji
{
    const string Vs16 = "\uFE0F"; // strip for table lookups

    public const string Credit = "Emoji graphics: Twemoji by Twitter, Inc and other contributors, CC-BY 4.0";

    /// <summary>
    /// Classics are a params array, so entries written without any get an empty array, not null.
    /// </summary>
    static Item I(string g, string e, string code, params string[] classic) => new(g, e, code, classic);

    // All classics are accepted and rendered. Codes are plain words so :name:
    // competes on Varicode bit cost, not syntax.
    public static readonly IReadOnlyList<Item> All = new Item[]
    {
        // ── faces ──
        I("Faces","🙂","smile", ":)", ":-)"),      I("Faces","😀","grin", ":D", ":-D"),
        I("Faces","😉","wink", ";)", ";-)"),        I("Faces","🙁","sad", ":(", ":-("),
        I("Faces","😛","tongue", ":P", ":-P", ":p"), I("Faces","😜","crazy", ";P"),
        I("Faces","😮","oh", ":O", ":o"),            I("Faces","😢","cry", ":'("),
        I("Faces","😐","meh", ":|"),
        I("Faces","😂","lol"), I("Faces","🤣","rofl"), I("Faces","😅","phew"),
        I("Faces","😊","happy"), I("Faces","😍","love"), I("Faces","😎","cool"),
        I("Faces","🤔","hmm"), I("Faces","😴","zzz"), I("Faces","😬","eek"),
        I("Faces","😡","mad"), I("Faces","😱","omg"), I("Faces","🤓","nerd"),
        I("Faces","😇","halo"), I("Faces","🥳","yay"), I("Faces","🤗","hug"),
        I("Faces","🥶","cold"), I("Faces","🥵","hot"), I("Faces","🤯","wow"),
        I("Faces","😷","ill"), I("Faces","🙃","flip"), I("Faces","🤐","zip"),

        // ── gestures ──
        I("Gestures","👍","+1"), I("Gestures","👎","-1"), I("Gestures","👋","hi"),
        I("Gestures","🙏","tnx"), I("Gestures","👌","ok"), I("Gestures","👏","clap"),
        I("Gestures","💪","arm"), I("Gestures","🤝","deal"), I("Gestures","✌","peace"),
        I("Gestures","🤞","luck"), I("Gestures","👀","eyes"), I("Gestures","🤷","shrug"),
        I("Gestures","✋","hand"),

        // ── symbols ──
        I("Symbols","❤","heart", "<3"),       I("Symbols","💔","broken", "</3"),
        I("Symbols","⭐","star"),              I("Symbols","✅","yes"),
        I("Symbols","❌","no"),                I("Symbols","❓","?"),
        I("Symbols","❗","!"),                I("Symbols","⚠","warn"),
        I("Symbols","💯","100"),              I("Symbols","🔥","fire"),
        I("Symbols","✨","shine"),             I("Symbols","🎉","party"),
        I("Symbols","🏆","cup"),              I("Symbols","🎵","note"),
        I("Symbols","🔔","bell"),             I("Symbols","🎂","bday"),

        // ── radio / tech ──
        I("Radio","📻","rig"),  I("Radio","📡","dish"), I("Radio","🛰","sat"),
        I("Radio","📶","sig"),  I("Radio","🎙","mic"),  I("Radio","🎧","hp"),
        I("Radio","🔊","loud"), I("Radio","🔇","mute"), I("Radio","🔋","bat"),
        I("Radio","🔌","plug"), I("Radio","⚡","zap"),  I("Radio","💻","pc"),
        I("Radio","📱","tel"),  I("Radio","⌨","kbd"),  I("Radio","🔧","fix"),
        I("Radio","🔭","scope"),I("Radio","💡","idea"), I("Radio","🌐","www"),
        I("Radio","✉","mail"),  I("Radio","⏰","time"), I("Radio","⌛","wait"),
        I("Radio","🔍","find"), I("Radio","🧲","mag"),

        // ── weather / nature ──
        I("Weather","☀","sun"),    I("Weather","🌤","fair"), I("Weather","☁","cloud"),
        I("Weather","🌧","rain"),   I("Weather","⛈","storm"), I("Weather","❄","snow"),
        I("Weather","🌈","rbow"),   I("Weather","🌙","moon"), I("Weather","🌍","world"),
        I("Weather","🌊","sea"),    I("Weather","🌬","wind"), I("Weather","🌫","fog"),
        I("Weather","🌅","dawn"),

        // ── food ──
        I("Food","☕","cof"), I("Food","🍺","beer"), I("Food","🍷","wine"),
        I("Food","🍕","pizza"), I("Food","🍔","burg"), I("Food","🍪","cookie"),
        I("Food","🍎","apple"), I("Food","🧀","cheese"), I("Food","🍫","choc"),
        I("Food","🍰","cake"),

        // ── outdoors / travel ──
        I("Outdoors","🏠","home"), I("Outdoors","🚗","car"),   I("Outdoors","✈","plane"),
        I("Outdoors","🚲","bike"),  I("Outdoors","⛺","camp"), I("Outdoors","⛰","mtn"),
        I("Outdoors","🏝","isle"),  I("Outdoors","🌳","park"), I("Outdoors","🗺","map"),
        I("Outdoors","🧭","comp"),  I("Outdoors","⛵","boat"), I("Outdoors","🐕","dog"),
        I("Outdoors","🐈","cat"),   I("Outdoors","🎁","gift"), I("Outdoors","📷","cam"),
        I("Outdoors","📖","book"),  I("Outdoors","🎄","xmas"),
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so every Code and every classic across the whole
    /// table must be unique or type initialization fails. These fields rely on being declared after
    /// All and before _classic, because static initializers run in textual order.
    /// </summary>
    static readonly Dictionary<string, Item> _byCode = All.ToDictionary(i => i.Code, StringComparer.Ordinal);
    static readonly Dictionary<string, Item> _byClassic = All.SelectMany(i => i.Classic.Select(c => (c, i))).ToDictionary(p => p.c, p => p.i, StringComparer.Ordinal);

    /// <summary>
    /// Codes are 1 to 6 characters drawn from lowercase letters, digits and + - ? !, so a table
    /// code outside that set (for example "cookie" is the 6-character limit) could never be
    /// matched.
    /// </summary>
    static readonly Regex _code = new(@":([a-z0-9+\-?!]{1,6}):", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Alternatives are sorted longest first, so a longer classic is tried before a shorter one
    /// that begins the same way. A classic must start the text or follow whitespace, and end the
    /// text or precede whitespace or one of . , ! ? so "hi :)." matches but "x:)" does not.
    /// </summary>
    static readonly Regex _classic = new(@"(?<=^|\s)(" + string.Join("|", _byClassic.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape)) + @")(?=$|\s|[.,!?])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 holds the table emoji without any trailing U+FE0F, which the match still consumes so
    /// it is dropped along with the emoji.
    /// </summary>
    static readonly Regex _emoji = new("(" + string.Join("|", All.Select(i => i.Emoji).OrderByDescending(e => e.Length).Select(Regex.Escape)) + @")\uFE0F?", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public sealed record Item(string Group, string Emoji, string Code, string[] Classic)
    {
        /// <summary>
        /// For the smile entry this yields ":smile:   :)  :-)", and for lol just ":lol:".
        /// </summary>
        public string Hint => Classic.Length == 0 ? $":{Code}:" : $":{Code}:   {string.Join("  ", Classic)}";
    }

    public static IEnumerable<string> Groups => All.Select(i => i.Group).Distinct();

    /// <summary>Display only. Never put this in an outgoing message.</summary>
    public static string Render(string text)
    {
        // Null comes back as "" and empty as itself.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Codes are replaced before classics, and an unknown :code: is left as typed.
        string r = _code.Replace(text, m => _byCode.TryGetValue(m.Groups[1].Value, out var it) ? it.Emoji : m.Value);
        // The indexer cannot miss, because _classic only matches keys of _byClassic.
        return _classic.Replace(r, m => _byClassic[m.Value].Emoji);
    }

    /// <summary>Replaces every emoji with its cheapest wire form. Bare classics
    /// get spaces around them so the receiver can recognise them again.</summary>
    public static string ToWire(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Rendering first means every code and classic is already an emoji, so each one is
        // re-encoded by the same cost rule.
        string s = Render(text);
        var sb = new StringBuilder();
        int last = 0;
        foreach (Match m in _emoji.Matches(s))
        {
            sb.Append(s, last, m.Index - last);
            // First cannot throw, because group 1 only ever matches an Emoji from All.
            var (wire, bare) = WireOf(All.First(i => i.Emoji == m.Groups[1].Value));
            // A bare classic needs whitespace before it to satisfy _classic's lookbehind on the
            // receiving side. For example, if WireOf picks ":)" then "hi🙂there" becomes "hi :)
            // there".
            if (bare && sb.Length > 0 && !char.IsWhiteSpace(sb[^1])) sb.Append(' ');
            sb.Append(wire);
            int end = m.Index + m.Length;
            // Likewise, a space is added after it unless it is followed by the end of the text,
            // whitespace or punctuation that the lookahead accepts.
            if (bare && end < s.Length && !char.IsWhiteSpace(s[end]) && ".,!?".IndexOf(s[end]) < 0) sb.Append(' ');
            last = end;
        }
        sb.Append(s, last, s.Length - last);
        return sb.ToString();
    }

    public static (string Wire, bool Bare) WireOf(Item it)
    {
        if (it.Classic.Length > 0)
        {
            // OrderBy is stable, so among equally cheap classics the one listed first wins.
            string classic = it.Classic.OrderBy(Bits).First();
            // A classic wins ties against both the code and the emoji; Bare is true only on this
            // path.
            if (Bits(classic) <= Math.Min(Bits($":{it.Code}:"), Bits(it.Emoji)))
                return (classic, true);
        }
        string code = $":{it.Code}:";
        // The code must be strictly cheaper, so the emoji itself wins a tie.
        if (Bits(code) < Bits(it.Emoji)) return (code, false);
        return (it.Emoji, false);
    }

    /// <summary>
    /// Each UTF-8 byte indexes the Varicode table, adding its entry length plus 2. Emoji bytes
    /// exceed 127, so the table needs an entry for all 256 byte values.
    /// </summary>
    public static int Bits(string s)
        => Encoding.UTF8.GetBytes(s).Sum(b => BleepsCode.Varicode[b].Length + 2);

    public static string FileOf(string emoji)
        => string.Join("-", Elements(emoji).SelectMany(EnumerateRunes).Where(r => r.Value != 0xFE0F).Select(r => r.Value.ToString("x"))) + ".png";

    /// <summary>
    /// Yields the runes as IEnumerable&lt;Rune&gt;, the shape SelectMany in FileOf consumes.
    /// </summary>
    static IEnumerable<Rune> EnumerateRunes(string s)
    {
        foreach (var rune in s.EnumerateRunes()) yield return rune;
    }

    /// <summary>
    /// Null results are cached too, so a missing or broken image is not retried.
    /// </summary>
    static readonly Dictionary<(string E, int Px), System.Drawing.Image?> _pics = new();

    /// <summary>Scaled picture of a known emoji from the embedded set, cached
    /// per size; null when there is none.</summary>
    public static System.Drawing.Image? Picture(string emoji, int px)
    {
        // Sizes outside 8..144 are pinned, e.g. 200 becomes 144, so they share one cache entry.
        px = Math.Clamp(px, 8, 144);
        string key = emoji.Replace(Vs16, "");
        // The whole load runs inside the lock, so concurrent callers wait rather than build the
        // same image twice.
        lock (_pics)
        {
            if (_pics.TryGetValue((key, px), out var hit)) return hit;
            System.Drawing.Image? img = null;
            try
            {
                // Only table emoji are loaded; any other string yields a cached null.
                if (All.Any(i => i.Emoji == key))
                {
                    // The resource name is "Twemoji." plus FileOf, e.g. "Twemoji.1f44d.png".
                    using var s = typeof(BleepsEmoji).Assembly.GetManifestResourceStream("Twemoji." + FileOf(key));
                    if (s is not null)
                    {
                        using var src = System.Drawing.Image.FromStream(s);
                        // The canvas is cached and handed to every later caller of the same key
                        // and size, so callers must not dispose it.
                        var canvas = new System.Drawing.Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                        using (var g = System.Drawing.Graphics.FromImage(canvas))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.DrawImage(src, new System.Drawing.Rectangle(0, 0, px, px));
                        }
                        img = canvas;
                    }
                }
            }
            catch { img = null; }
            // Any exception while loading or drawing ends up here as a cached null.
            _pics[(key, px)] = img;
            return img;
        }
    }

    /// <summary>Receive path: split rendered text into text and emoji segments.</summary>
    public static IEnumerable<(string Text, bool IsEmoji)> Segments(string shown)
    {
        int last = 0;
        // For "hi 🙂!" this yields ("hi ", false), ("🙂", true), ("!", false); empty text runs are
        // skipped.
        foreach (Match m in _emoji.Matches(shown))
        {
            if (m.Index > last) yield return (shown[last..m.Index], false);
            yield return (m.Groups[1].Value, true);
            last = m.Index + m.Length;
        }
        if (last < shown.Length) yield return (shown[last..], false);
    }

    /// <summary>
    /// Enumerates user-perceived characters (grapheme clusters) rather than UTF-16 chars.
    /// </summary>
    public static IEnumerable<string> Elements(string s)
    {
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    /// <summary>Turns a completed :code: or a classic followed by whitespace into the emoji.
    /// Returns false when nothing at the caret changed.</summary>
    public static bool CompleteAt(string text, int caret, out string newText, out int newCaret)
    {
        newText = text; newCaret = caret;
        // Fewer than two characters before the caret cannot hold a code or a classic plus
        // whitespace; a caret past the end is rejected too.
        if (caret < 2 || caret > text.Length) return false;
        string before = text[..caret];

        // The code must end exactly at the caret, so ":smile" without its closing colon is left
        // alone.
        var m = Regex.Match(before, @":([a-z0-9+\-?!]{1,6}):$", RegexOptions.CultureInvariant);
        if (m.Success && _byCode.TryGetValue(m.Groups[1].Value, out var byCode))
        {
            newText = before[..m.Index] + byCode.Emoji + text[caret..];
            // For "hi :smile:" with the caret at 10 the text becomes "hi 🙂" and the caret 5,
            // because the emoji takes two UTF-16 chars.
            newCaret = m.Index + byCode.Emoji.Length;
            return true;
        }

        // Classics are only completed once whitespace is typed after them, and that whitespace
        // character is kept; trailing punctuation does not trigger completion here.
        if (char.IsWhiteSpace(before[^1]))
        {
            string trimmed = before[..^1];
            foreach (var key in _byClassic.Keys.OrderByDescending(k => k.Length))
            {
                if (trimmed.EndsWith(key, StringComparison.Ordinal))
                {
                    int start = trimmed.Length - key.Length;
                    // As in _classic, the emoticon must start the text or follow whitespace.
                    if (start == 0 || char.IsWhiteSpace(trimmed[start - 1]))
                    {
                        string e = _byClassic[key].Emoji;
                        newText = trimmed[..start] + e + before[^1] + text[caret..];
                        // For "ok :) " with the caret at 6, start is 3, giving "ok 🙂 " and a caret
                        // of 3 + 2 + 1 = 6.
                        newCaret = start + e.Length + 1;
                        return true;
                    }
                }
            }
        }
        return false;
    }
}
