using System.Text;

namespace Solrenor.Core.Sources;

/// <summary>
/// LZ-String compressToBase64, ported from the lz-string npm package.
/// </summary>
public static class LzString
{
    private const string KeyStrBase64 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";

    public static string CompressToBase64(string input)
    {
        // Six bits per output character index the first 64 characters of the alphabet.
        var res = Compress(input, 6, i => KeyStrBase64[i]);
        // Pads with '=' to a multiple of four characters.
        return (res.Length % 4) switch
        {
            1 => res + "===",
            2 => res + "==",
            3 => res + "=",
            _ => res,
        };
    }

    private static string Compress(string uncompressed, int bitsPerChar, Func<int, char> getCharFromInt)
    {
        if (uncompressed is null) return "";
        var dictionary = new Dictionary<string, int>();
        var dictionaryToCreate = new HashSet<string>();
        string w = "";
        // Codes 0, 1 and 2 are reserved: 8-bit literal, 16-bit literal and end of stream.
        // Dictionary entries therefore start at 3.
        int enlargeIn = 2, dictSize = 3, numBits = 2;
        var data = new StringBuilder();
        int dataVal = 0, dataPosition = 0;

        void WriteBit(int bit)
        {
            dataVal = (dataVal << 1) | bit;
            if (dataPosition == bitsPerChar - 1) { dataPosition = 0; data.Append(getCharFromInt(dataVal)); dataVal = 0; }
            else dataPosition++;
        }
        void WriteBits(int value, int count)
        {
            // Writes the low bit of value first. Each output character fills from its high bit
            // down.
            for (int i = 0; i < count; i++) { WriteBit(value & 1); value >>= 1; }
        }
        // When the countdown hits zero the code width grows by one bit, and the next window is
        // 2^numBits codes.
        void Enlarge() { if (--enlargeIn == 0) { enlargeIn = 1 << numBits; numBits++; } }

        foreach (char c in uncompressed)
        {
            string cStr = c.ToString();
            if (!dictionary.ContainsKey(cStr)) { dictionary[cStr] = dictSize++; dictionaryToCreate.Add(cStr); }
            string wc = w + cStr;
            if (dictionary.ContainsKey(wc)) { w = wc; continue; }
            // The first use of a single character emits it as a literal, and the width countdown
            // advances one extra time.
            if (dictionaryToCreate.Contains(w))
            {
                if (w[0] < 256) { WriteBits(0, numBits); WriteBits(w[0], 8); }
                else { WriteBits(1, numBits); WriteBits(w[0], 16); }
                Enlarge();
                dictionaryToCreate.Remove(w);
            }
            else WriteBits(dictionary[w], numBits);
            Enlarge();
            dictionary[wc] = dictSize++;
            w = cStr;
        }
        if (w.Length > 0)
        {
            if (dictionaryToCreate.Contains(w))
            {
                if (w[0] < 256) { WriteBits(0, numBits); WriteBits(w[0], 8); }
                else { WriteBits(1, numBits); WriteBits(w[0], 16); }
                Enlarge();
                dictionaryToCreate.Remove(w);
            }
            else WriteBits(dictionary[w], numBits);
            Enlarge();
        }
        WriteBits(2, numBits); // end-of-stream marker
        // Shifts in zero bits until the last partial character is complete, so no bits are lost.
        while (true) { dataVal <<= 1; if (dataPosition == bitsPerChar - 1) { data.Append(getCharFromInt(dataVal)); break; } dataPosition++; }
        return data.ToString();
    }
}
