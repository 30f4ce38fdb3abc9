using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BO = System.Numerics.BitOperations;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// Bleeps codec: four-tone symbols, a rate-1/2 K=7 convolutional code, a convolutional
/// interleaver and Costas syncs.
///
/// The frame starts with three Costas words [0,2,3,1] and ends with two [1,3,2,0]. A Costas
/// word is repeated between every group of <see cref="SyncEvery"/> data symbols.
///
/// The information bits are a fixed header (version, the sender's callsign in 6-bit
/// characters, CRC-12 over both), six zero bits, the text as varicode words, an end marker,
/// a CRC-16 over the text bytes and a six-bit zero tail.
/// </summary>
public static class BleepsCode
{
    /// <summary>
    /// At 48000 samples per second, 2304 samples per symbol gives 20.83 symbols per second. The
    /// Fast mode halves the sample count, which doubles the rate.
    /// </summary>
    public const int SampleRate = 48000, SamplesPerSymbol = 2304;
    /// <summary>
    /// With the tone spacing equal to the symbol rate, the tones differ by whole cycles over one
    /// symbol, so the four tones are orthogonal within a symbol.
    /// </summary>
    public const double Baud = (double)SampleRate / SamplesPerSymbol, ToneSpacing = Baud;
    public const int Tones = 4, StartSyncs = 3, EndSyncs = 2, SyncEvery = 48, Version = 0;

    /// <summary>Callsign characters, 6 bits each. Space is padding only.</summary>
    public const string CallChars = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789/";
    /// <summary>
    /// HeaderBits is 4 + 10*6 + 12 = 76. Tail is K-1 = 6 bits, enough to return the encoder
    /// register to zero.
    /// </summary>
    public const int MaxCallChars = 10, HeaderBits = 76, MaxTextBytes = 250, Tail = 6;

    /// <summary>End-of-message byte.</summary>
    public const byte Eot = 4;

    /// <summary>Default interleaver shape and its delay in coded bits.</summary>
    public const int IlBranches = 8, IlStep = 2, IlLatency = (IlBranches - 1) * IlStep * IlBranches;

    /// <summary>
    /// Byte values in rank order: the byte at rank position i gets the i-th varicode word, so
    /// the bytes listed first get the shortest words. Bytes not listed follow in value order,
    /// so any byte can be sent.
    /// </summary>
    static byte[] BuildRank()
    {
        // Each byte must appear exactly once and there must be 256 entries in all, or
        // BuildVaricode leaves some byte without a word.
        var rank = new List<byte>();
        // These 95 characters cover printable ASCII from space to '~', so all of them rank before
        // EOT.
        const string chars = " etaoinsrhldcumfpgwybvkxjqz.,ETAOINSRHLDCUMFPGWYBVKXJQZ0123456789?!'-/:;()\"@#&+=*%$_<>[]{}|\\~^`";
        foreach (var ch in chars)
            rank.Add( (byte)ch );
        // EOT takes rank 95, which falls among the 10-bit words.
        rank.Add( Eot );
        rank.Add( 195 );         // common UTF-8 lead bytes
        rank.Add( 226 );
        rank.Add( 10 );           // LF
        for (var b = 0; b < 256; ++b)
            if (!rank.Contains( (byte)b ))
                rank.Add( (byte)b );
        return rank.ToArray();
    }

    public static readonly byte[] Rank = BuildRank();   // rank position -> byte

    /// <summary>
    /// Varicode words in order of length and value: each starts and ends with 1 and holds no
    /// "00", so two zeros always mark the end of a word.
    /// </summary>
    static string[] BuildVaricode()
    {
        var words = new List<string>();
        // The number of words of each length follows the Fibonacci numbers (1, 1, 2, 3, 5, ...).
        // So 232 words fit in 11 bits, and the last 24 ranks get 12-bit words.
        for (int len = 1; words.Count < 256; ++len)
        {
            for (long x = 0; x < (1L << len) && words.Count < 256; ++x)
            {
                // Counting x upward yields each length's words in value order. The first words are
                // "1", "11", "101" and "111", so space gets "1" and 'e' gets "11".
                var w = Convert.ToString( x, 2 ).PadLeft( len, '0' );
                if (w[0] == '1' && w[^1] == '1' && !w.Contains( "00" ))
                    words.Add( w );
            }
        }
        var emitted = new string[256];
        for (var b = 0; b < 256; ++b)
            emitted[Rank[b]] = words[b];
        return emitted;
    }

    public static readonly string[] Varicode = BuildVaricode();   // emitted words, by byte value
    /// <summary>
    /// ToDictionary throws on a duplicate key, so every varicode word must be distinct.
    /// </summary>
    static readonly Dictionary<string, byte> _fromWord =
        Enumerable.Range( 0, 256 ).ToDictionary( b => Varicode[b], b => (byte)b );

    /// <summary>
    /// These are tap masks over the 7-bit register, with the newest input in bit 0. ConvEncode and
    /// Viterbi must use the same masks.
    /// </summary>
    const int G0 = 0b1101101, G1 = 0b1001111;

    static int Parity(int x) => BO.PopCount( (uint)x ) & 1;

    /// <summary>CRC-12, polynomial 0x80F, initial value 0, over single bits.</summary>
    public static int Crc12(IReadOnlyList<byte> bits, int start, int count)
    {
        int r = 0;
        for (int i = start; i < start + count; ++i)
        {
            // Each bit is fed into the top of the register, which yields the remainder of the
            // message times x^12. Bits must be 0 or 1 and are taken in order.
            int x = ((r >> 11) & 1) ^ bits[i];
            r = (r << 1) & 0xfff;
            if (x != 0)
                r ^= 0b1000_0000_1111;
        }
        return r;
    }

    /// <summary>CRC-16/CCITT, polynomial 0x1021, initial value 0xFFFF.</summary>
    public static int Crc16(IReadOnlyList<byte> bytes)
    {
        // Each byte is processed MSB first, with no final XOR. Empty input returns 0xFFFF, and
        // "123456789" gives 0x29B1.
        int r = 0xffff;
        foreach (var b in bytes)
        {
            for (int i = 7; i >= 0; --i)
            {
                int x = ((r >> 15) & 1) ^ ((b >> i) & 1);
                r = (r << 1) & 0xffff;
                if (x != 0)
                    r ^= 0x1021;
            }
        }
        return r;
    }

    public static string CleanCall(string? call, out string problem)
    {
        // Case is folded and outer spaces are trimmed, so " k1abc " becomes "K1ABC".
        var c = (call ?? "").Trim().ToUpperInvariant();
        problem = "";
        if (c.Length == 0)
        {
            problem = "no callsign";
            // Failure returns null and sets a non-empty problem. InfoBits checks for null.
            return null!;
        }
        if (c.Length > MaxCallChars)
        {
            problem = $"a callsign of at most {MaxCallChars} characters";
            return null!;
        }
        // The explicit space test is needed because space is in CallChars as padding, so IndexOf
        // alone would accept an inner space.
        if (c.Any( ch => ch == ' ' || CallChars.IndexOf( ch ) < 0 ))
        {
            problem = "a callsign of letters, digits and /";
            return null!;
        }
        return c;
    }

    /// <summary>
    /// Writes the low n bits of value, most significant first, and drops any higher bits: Put(bits,
    /// 5, 4) adds 0,1,0,1.
    /// </summary>
    static void Put(List<byte> bits, int value, int n)
    {
        for (int i = n - 1; i >= 0; --i)
            bits.Add( (byte)((value >> i) & 1) );
    }

    /// <summary>
    /// Information bits: 4+10*6+12 header, 6 zeros, varicode text, end marker, 16-bit CRC-16,
    /// 6-bit zero tail.
    /// </summary>
    public static List<byte> InfoBits(string call, string text)
    {
        var c = CleanCall( call, out var why );
        if (c == null)
            throw new ArgumentException( why );
        var utf = Encoding.UTF8.GetBytes( text ?? "" );
        if (utf.Length > MaxTextBytes)
            throw new ArgumentException( $"at most {MaxTextBytes} bytes of text ({utf.Length})" );
        // A byte 4 inside the text would be read as the end marker and would cut the message
        // short.
        if (utf.Contains( Eot ))
            throw new ArgumentException( "the text contains character 4 (end of message)" );

        var bits = new List<byte>();
        Put( bits, Version, 4 );
        // Padding with spaces (code 0) keeps the header at 76 bits for any callsign length.
        foreach (var ch in c.PadRight( MaxCallChars ))
            Put( bits, CallChars.IndexOf( ch ), 6 );
        // This CRC covers the first 64 bits: the version and the callsign.
        Put( bits, Crc12( bits, 0, bits.Count ), 12 );
        // DecodeFromInfo starts reading text at HeaderBits + 6, so this count must match that
        // offset.
        Put( bits, 0, 6 );         // separates the header from the text
        foreach (var b in utf)
        {
            var w = Varicode[b];
            foreach (var c2 in w)
                bits.Add( (byte)(c2 - '0') );
            bits.Add( 0 );          // two zeros between codewords
            bits.Add( 0 );
        }
        // The reader stops after this word's two zeros and reads the CRC from there, so nothing
        // may come between the marker and the CRC.
        var eot = Varicode[Eot];
        foreach (var c2 in eot)
            bits.Add( (byte)(c2 - '0') );
        bits.Add( 0 );
        bits.Add( 0 );
        // The CRC covers the UTF-8 bytes, not the varicode bits. The decoder recomputes it over
        // the bytes it recovered, so a dropped or misread word shows up as a mismatch.
        Put( bits, Crc16( utf ), 16 );
        Put( bits, 0, 6 );          // constraint-length tail, so the final CRC bits are trellis-protected
        return bits;
    }

    /// <summary>Rate-1/2 K=7 convolutional code. Two output bits per input bit.</summary>
    public static byte[] ConvEncode(IReadOnlyList<byte> input)
    {
        var outp = new byte[2 * input.Count];
        int reg = 0;
        for (int i = 0; i < input.Count; ++i)
        {
            // The register holds the last seven input bits, with the newest in bit 0. It starts at
            // zero, which Viterbi assumes unless anyStart is set.
            reg = ((reg << 1) | input[i]) & 0x7f;
            outp[2 * i] = (byte)Parity( reg & G0 );
            outp[2 * i + 1] = (byte)Parity( reg & G1 );
        }
        return outp;
    }

    /// <summary>
    /// Convolutional interleaver: output position j carries the input bit delayed by
    /// (j mod branches)*step*branches positions; the inverse is <see cref="Deinterleave"/>.
    /// </summary>
    public static byte[] Interleave(IReadOnlyList<byte> x, int branches = 8, int step = 2)
    {
        // With 8 branches and step 2, the span is 7*2*8 = 112 coded bits, the same as IlLatency.
        // Step 4 gives 224.
        int span = (branches - 1) * step * branches;
        // The output is longer than the input by the span. Positions whose source falls outside
        // the input are filled with zeros.
        int n = x.Count + span;
        var outp = new byte[n];
        for (int j = 0; j < n; ++j)
        {
            // The delay is a multiple of branches, so each bit stays in its branch. With 8
            // branches and step 2, output 17 is in branch 1 and takes input 1.
            int src = j - (j % branches) * step * branches;
            outp[j] = src >= 0 && src < x.Count ? x[src] : (byte)0;
        }
        return outp;
    }

    public static float[] Deinterleave(IReadOnlyList<float> y, int branches = 8, int step = 2)
    {
        // branches and step must match the values used by the interleaver, or bits land in the
        // wrong places.
        int span = (branches - 1) * step * branches;
        // Dropping the span restores the original coded length. An input no longer than the span
        // gives an empty array.
        int n = y.Count - span;
        if (n <= 0)
            return Array.Empty<float>();
        var outp = new float[n];
        for (int j = 0; j < n; ++j)
        {
            int src = j + span;
            // Here branch b is delayed by (branches-1-b)*step*branches, so every bit sees the same
            // total delay of span, and output j equals interleaver input j.
            int k = src - (branches - 1 - src % branches) * step * branches;
            outp[j] = k >= 0 && k < y.Count ? y[k] : 0f;
        }
        return outp;
    }

    /// <summary>Two coded bits per data symbol, mapped to a tone ToneOf[a*2+b].</summary>
    public static readonly int[] ToneOf = { 0, 1, 3, 2 };
    /// <summary>
    /// This is a Gray mapping: adjacent tones differ in one bit. Swapping 2 and 3 is its own
    /// inverse, so the same table maps a tone back to its value.
    /// </summary>
    public static readonly int[] ValueOf = { 0, 1, 3, 2 };   // tone -> a*2+b

    public static int[] DataSymbols(IReadOnlyList<byte> coded)
    {
        // An odd count drops the last bit. Coded values must be 0 or 1.
        var outp = new int[coded.Count / 2];
        for (int i = 0; i < outp.Length; ++i)
            outp[i] = ToneOf[coded[2 * i] * 2 + coded[2 * i + 1]];
        return outp;
    }

    public static readonly int[] Costas = { 0, 2, 3, 1 };
    /// <summary>
    /// Each end word is the start word reversed. Both pairs equal those of BleepsSpeed.Normal.
    /// </summary>
    public static readonly int[] CostasEnd = { 1, 3, 2, 0 };

    /// <summary>
    /// Repeated-Costas syncs between groups of 48 data symbols. Zero while data is at most 48.
    /// </summary>
    public static int MidSyncs(int data) => data <= 0 ? 0 : (data - 1) / SyncEvery;

    public static int[] Frame(IReadOnlyList<int> data)
    {
        return Frame( data, BleepsSpeed.Normal );
    }

    public static int[] Frame(IReadOnlyList<int> data, BleepsSpeed sp)
    {
        var costas = sp.Costas;
        var costasEnd = sp.CostasEnd;
        var outp = new List<int>();
        for (int i = 0; i < StartSyncs; ++i)
            outp.AddRange( costas );
        for (int i = 0; i < data.Count; ++i)
        {
            // A sync goes before data symbols 48, 96 and so on, never before the first one, which
            // matches MidSyncs. For example, 49 or 96 data symbols get one mid sync.
            if (i > 0 && (i % SyncEvery) == 0)
                outp.AddRange( costas );
            outp.Add( data[i] );
        }
        for (int i = 0; i < EndSyncs; ++i)
            outp.AddRange( costasEnd );
        return outp.ToArray();
    }

    public static int[] Encode(string call, string text, int branches = 8, int step = 2)
    {
        // This overload always frames with the Normal sync words, whatever interleaver shape is
        // passed.
        return Frame( DataSymbols( Interleave( ConvEncode( InfoBits( call, text ) ), branches, step ) ) );
    }

    public static int[] Encode(string call, string text, BleepsSpeed sp)
    {
        return Frame( DataSymbols( Interleave( ConvEncode( InfoBits( call, text ) ), sp.IlBranches, sp.IlStep ) ), sp );
    }

    public static double Seconds(string call, string text)
    {
        // With empty text: 116 info bits become 232 coded bits, then 344 after interleaving,
        // giving 172 data symbols. Adding 3 mid syncs gives 204 symbols, about 9.79 s.
        return Encode( call, text ).Length / Baud;
    }

    public static double Seconds(string call, string text, BleepsSpeed sp)
    {
        // For Fast with empty text, the span of 224 gives 228 data symbols and 4 mid syncs, for
        // 264 symbols, about 6.34 s.
        return Encode( call, text, sp ).Length / sp.Baud;
    }

    /// <summary>
    /// Strips the frame back to data symbols, or returns null if the symbol count does not
    /// fit this framing.
    /// </summary>
    public static int[]? StripFrame(IReadOnlyList<int> frame)
    {
        return StripFrame( frame, BleepsSpeed.Normal );
    }

    public static int[]? StripFrame(IReadOnlyList<int> frame, BleepsSpeed sp)
    {
        int leading = StartSyncs * 4, trailing = EndSyncs * 4;
        int rest = frame.Count - leading - trailing;
        if (rest <= 0)
            return null;
        int n = rest;
        // n plus its syncs grows strictly with n, so at most one n fits. A rest of 49 to 52 fits
        // none, since 48 data symbols take 48 positions and 49 take 53.
        while (n > 0 && n + 4 * MidSyncs( n ) > rest)
            --n;
        if (n + 4 * MidSyncs( n ) != rest)
            return null;
        var data = new int[n];
        int pos = leading;
        for (int i = 0; i < n; ++i)
        {
            if (i > 0 && (i % SyncEvery) == 0)
                pos += 4;
            data[i] = frame[pos++];
        }
        return data;
    }

    /// <summary>
    /// Per-coded-bit soft values from per-tone energies: for each of the two bits, the
    /// strongest energy among tones where the bit is 1 minus the strongest where it is 0.
    /// </summary>
    public static float[] SoftBits(IReadOnlyList<float[]> energies)
    {
        var soft = new float[2 * energies.Count];
        for (int i = 0; i < energies.Count; ++i)
        {
            var e = energies[i];
            // Each bit value is carried by two of the four tones, so both maxima always get set.
            float v1 = float.MinValue, v0 = float.MinValue, a1 = float.MinValue, a0 = float.MinValue;
            for (int t = 0; t < Tones; ++t)
            {
                // ValueOf gives a*2+b, so bit a is the 2 bit and bit b is the 1 bit.
                int v = ValueOf[t];
                if ((v & 2) != 0)
                    v1 = Math.Max( v1, e[t] );
                else
                    v0 = Math.Max( v0, e[t] );
                if ((v & 1) != 0)
                    a1 = Math.Max( a1, e[t] );
                else
                    a0 = Math.Max( a0, e[t] );
            }
            // With one-hot energies each value is +1 or -1. For example, tone 3 is value 2, giving
            // +1 for a and -1 for b.
            soft[2 * i] = v1 - v0;
            soft[2 * i + 1] = a1 - a0;
        }
        return soft;
    }

    public static List<float[]> HardEnergies(IEnumerable<int> tones)
    {
        return tones.Select( t =>
        {
            var e = new float[Tones];
            // Tones must be 0 to 3.
            e[t] = 1f;
            return e;
        } ).ToList();
    }

    /// <summary>
    /// Maximum likelihood path for the K=7 rate-1/2 code, starting at state zero unless
    /// <paramref name="anyStart"/> is set, and tracing back from the best final state. Soft
    /// value: positive means like bit 1, confidence = |r|. The path metric is the correlation
    /// of the soft values with the expected coded bits.
    /// </summary>
    public static byte[] Viterbi(IReadOnlyList<float> r, bool anyStart = false)
    {
        int n = r.Count / 2;
        const int states = 64;
        float[] merit = new float[states], prev = new float[states];
        // Without anyStart only state 0 is reachable at the start, because ConvEncode also starts
        // from zero.
        Array.Fill( merit, anyStart ? 0f : float.NegativeInfinity );
        merit[0] = 0;
        var fromState = new byte[n, states];
        var fromBit = new byte[n, states];
        for (int i = 0; i < n; ++i)
        {
            Array.Fill( prev, float.NegativeInfinity );
            // An odd count leaves the last value unused.
            float a = r[2 * i], b = r[2 * i + 1];
            for (int s = 0; s < states; ++s)
            {
                if (float.IsNegativeInfinity( merit[s] ))
                    continue;
                for (int bit = 0; bit <= 1; ++bit)
                {
                    // This is the same update as ConvEncode: the new bit enters bit 0, and the
                    // next state is the low six bits.
                    int reg = ((s << 1) | bit) & 0x7f;
                    int ns = reg & 0x3f;
                    // correlation: +r for bit 1, -r for bit 0
                    float m = merit[s] + (Parity( reg & G0 ) == 1 ? a : -a)
                                       + (Parity( reg & G1 ) == 1 ? b : -b);
                    // The strict comparison keeps the first of two equal paths, which is the one
                    // from the lower state.
                    if (m > prev[ns])
                    {
                        prev[ns] = m;
                        fromState[i, ns] = (byte)s;
                        fromBit[i, ns] = (byte)bit;
                    }
                }
            }
            (merit, prev) = (prev, merit);
        }
        // The best final state is chosen rather than forcing state 0. Ties go to the lowest state.
        int end = 0;
        for (int s = 1; s < states; ++s)
            if (merit[s] > merit[end])
                end = s;

        // Trace back from the best final state.
        var u = new byte[n];
        // The result includes the six tail bits. An n of 0 gives an empty array.
        for (int i = n - 1; i >= 0; --i)
        {
            u[i] = fromBit[i, end];
            end = fromState[i, end];
        }
        return u;
    }

    /// <summary>
    /// Parses the header: the sender and the version, or a null sender if the bits are too
    /// few, the CRC-12 fails or the callsign is not valid.
    /// </summary>
    public static (string? Call, int Version) ParseHeader(IReadOnlyList<byte> u)
    {
        if (u.Count < HeaderBits)
            return (null, 0);
        int Num(int a, int n)
        {
            int v = 0;
            // Reads MSB first, matching Put.
            for (int i = a; i < a + n; ++i)
                v = (v << 1) | u[i];
            return v;
        }
        if (Crc12( u, 0, HeaderBits - 12 ) != Num( HeaderBits - 12, 12 ))
            return (null, 0);
        var s = new StringBuilder();
        for (int i = 0; i < MaxCallChars; ++i)
        {
            int c = Num( 4 + 6 * i, 6 );
            // Six bits reach 63 but CallChars has only 38 characters, so codes 38 to 63 are
            // rejected.
            if (c >= CallChars.Length)
                return (null, 0);
            s.Append( CallChars[c] );
        }
        var call = s.ToString().TrimEnd();
        // Space is allowed only as trailing padding.
        if (call.Length == 0 || call.Contains( ' ' ))
            return (null, 0);
        return (call, Num( 0, 4 ));
    }

    /// <summary>
    /// Varicode words from <paramref name="start"/> up to the end marker, with the position after
    /// the marker, or -1 if no marker was found.
    /// </summary>
    public static (List<byte> Bytes, int AfterMarker) ReadVaricode(IReadOnlyList<byte> u, int start)
    {
        var outp = new List<byte>();
        var w = new StringBuilder();
        // Counts the zeros since the last 1.
        int zeros = 0;
        for (int i = start; i < u.Count; ++i)
        {
            if (u[i] == 1)
            {
                if (zeros == 1)
                    w.Append( '0' );   // a single zero is part of the word
                zeros = 0;
                w.Append( '1' );
            }
            else if (++zeros == 2 && w.Length > 0)
            {
                // Only the second zero of a run ends a word. Longer runs and zeros before the
                // first word are skipped. Words over 12 bits never match.
                if (_fromWord.TryGetValue( w.ToString(), out var b ))
                {
                    if (b == Eot)
                        return (outp, i + 1);
                    outp.Add( b );
                }
                w.Clear();         // unknown words are dropped
            }
        }
        return (outp, -1);
    }

    /// <summary>
    /// Call is null when the header fails. Complete requires both the end marker and a matching
    /// CRC-16.
    /// </summary>
    public sealed record Decoded(string? Call, string Text, bool Complete, int Version);

    public static Decoded? Decode(IReadOnlyList<int> frame)
    {
        var mid = StripFrame( frame );
        // Each known tone becomes soft values of ±1. This path assumes the Normal framing and
        // interleaver shape.
        return mid == null ? null : DecodeSoft( SoftBits( HardEnergies( mid ) ) );
    }

    /// <summary>From per-coded-bit soft energies: deinterleave, Viterbi, parse.</summary>
    public static Decoded? DecodeSoft(IReadOnlyList<float> soft, int branches = 8, int step = 2)
    {
        // Too few values give empty bits, which end as a Decoded with a null Call rather than as
        // null.
        return DecodeFromInfo( Viterbi( Deinterleave( soft, branches, step ), false ) );
    }

    /// <summary>From already-corrected information bits: header, text, and whether the CRC agrees.</summary>
    public static Decoded? DecodeFromInfo(IReadOnlyList<byte> u)
    {
        var (call, version) = ParseHeader( u );
        // A failed header still produces a Decoded, with empty text and Complete set to false.
        if (call == null)
            return new Decoded( null, "", false, 0 );
        var (bytes, end) = ReadVaricode( u, HeaderBits + 6 );
        bool ok = false;
        // The text is returned even without a marker or a matching CRC, so a partial message is
        // still available.
        if (end >= 0 && end + 16 <= u.Count)
        {
            int crc = 0;
            for (int i = 0; i < 16; ++i)
                crc = (crc << 1) | u[end + i];
            ok = crc == Crc16( bytes );
        }
        return new Decoded( call, Utf8( bytes ), ok, version );
    }

    /// <summary>UTF-8 with no BOM; invalid bytes are replaced instead of throwing.</summary>
    public static string Utf8(IReadOnlyList<byte> bytes) =>
        new UTF8Encoding( encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false ).GetString( bytes.ToArray() );
}
