using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>
    /// The licence as a paste-able text: the licence file's key id, signed payload and signature,
    /// joined by dots, with <c>obdedor1.</c> in front.
    /// <para>
    /// A paste may arrive reflowed, quoted or indented by the program it passed through, so a key is
    /// read by its structure: blanks, line breaks and the quote markers after a line break are
    /// dropped, and the key is taken up to the point where its fixed-length signature ends. A paste
    /// holding two different keys is refused.
    /// </para>
    /// </summary>
    public static class LicenceKey
    {
        /// <summary>What begins a licence you can paste.</summary>
        public const string Prefix = "obdedor1.";

        /// <summary>The length of the base64 signature the key ends with.</summary>
        public const int SignatureLength = 86;

        /// <summary>The most characters one key may run on for.</summary>
        private const int MaxKeyLength = 65536;

        /// <summary>A space web pages use in the place of one.</summary>
        private const char NoBreakSpace = '\u00A0';

        /// <summary>A character a page or a form inserts between two real ones of its own.</summary>
        private const char ZeroWidthSpace = '\u200B';

        /// <summary>Invisible text some editors leave at the head of a copied value.</summary>
        private const char ByteOrderMark = '\uFEFF';

        /// <summary>
        /// A licence as a key, from the licence file's own text. The envelope is checked so a file
        /// that is not in the expected form is refused here.
        /// </summary>
        public static string ToKey(string envelopeJson)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(envelopeJson);
                JsonElement root = document.RootElement;

                // Only format 1 is accepted; a number that is not an integer or is out of Int32
                // range is refused like a wrong version.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("format", out JsonElement format)
                    || format.ValueKind != JsonValueKind.Number
                    || !format.TryGetInt32(out int version)
                    || version != 1)
                {
                    throw new ArgumentException(
                        "The text is not a licence file of format 1.", nameof(envelopeJson));
                }

                string? kid = StringOf(root, "kid");
                string? payload = StringOf(root, "payload");
                string? signature = StringOf(root, "signature");

                // The signature length must match what ReadKeyAt expects, or the resulting key
                // could not be read back.
                if (kid is null || !IsKid(kid) || payload is null || payload.Length == 0
                    || !IsBase64Url(payload) || signature is null || signature.Length != SignatureLength
                    || !IsBase64Url(signature))
                {
                    throw new ArgumentException(
                        "The licence file's kid, payload or signature is missing or not in the expected form.", nameof(envelopeJson));
                }

                return $"{Prefix}{kid}.{payload}.{signature}";
            }
            catch (JsonException exception)
            {
                // JSON faults are turned into ArgumentException so callers handle one exception
                // type.
                throw new ArgumentException($"The text is not valid JSON ({exception.Message}).", nameof(envelopeJson));
            }
        }

        /// <summary>
        /// Reads a pasted licence and returns it as the text a licence file holds, ready for
        /// <see cref="LicenceFile.Parse"/> and signature checking alike.
        /// </summary>
        /// <param name="text">The licence key, or a licence file's own text.</param>
        /// <param name="envelopeJson">The licence file's text, when the paste was a valid one.</param>
        /// <param name="problem">What was wrong with the paste, as text fit to show the person who has it.</param>
        /// <param name="wasKey">True when the paste was a key rather than a licence file's text.</param>
        /// <returns>Whether the text was a licence, whether or not it was one that will verify.</returns>
        public static bool TryParse(string text, out string envelopeJson, out string problem, out bool wasKey)
        {
            envelopeJson = string.Empty;
            problem = string.Empty;
            wasKey = false;

            // The order matters: a byte order mark stands at the very head of the text, so it is
            // removed after the outer blanks and before anything looks for a prefix.
            string pasted = (text ?? string.Empty).Trim().TrimStart(ByteOrderMark);
            if (pasted.Length == 0)
            {
                problem = "Nothing was pasted.";
                return false;
            }

            List<int> prefixes = FindPrefixes(pasted);
            if (prefixes.Count == 0)
            {
                // The file format, pasted whole: taken as it is.
                int open = pasted.IndexOf('{');
                int close = pasted.LastIndexOf('}');
                // Only the text from the first '{' to the last '}' is tried, so words around a
                // pasted file are ignored.
                if (open >= 0 && close > open && LooksLikeEnvelope(pasted.Substring(open, close - open + 1)) is { } envelope)
                {
                    envelopeJson = envelope;
                    return true;
                }

                problem = "This is not a MibeTia licence key. A key starts with \"obdedor1.\" and is in the email from BelveVio; copy it from there, or open the licence.json file instead.";
                return false;
            }

            // Every key the paste holds is read; the first reason one could not be read is what is
            // reported when none could.
            var keys = new List<(string Kid, string Payload, string Signature)>();
            string? problems = null;
            foreach (int start in prefixes)
            {
                if (!ReadKeyAt(pasted, start, out (string Kid, string Payload, string Signature) key, out string why))
                {
                    // Only the first failure is kept, so a later broken copy does not hide why the
                    // first key failed.
                    problems ??= why;
                    continue;
                }

                // The same key pasted twice is one key.
                if (!keys.Contains(key))
                    keys.Add(key);
            }

            // Identical copies were merged above, so more than one key here means the paste truly
            // holds different licences.
            if (keys.Count > 1)
            {
                problem = $"The text holds {keys.Count} different licence keys. Paste only the one you want to install.";
                return false;
            }

            if (keys.Count == 0)
            {
                problem = $"The licence key is damaged or incomplete ({problems}). Copy the whole key from the email again, from \"obdedor1.\" to its last character.";
                return false;
            }

            envelopeJson = Envelope(keys[0].Kid, keys[0].Payload, keys[0].Signature);
            wasKey = true;
            return true;
        }

        /// <summary>
        /// Reads a pasted licence and returns it as the text a licence file holds, ready for
        /// <see cref="LicenceFile.Parse"/> and signature checking alike.
        /// </summary>
        public static bool TryParse(string text, out string envelopeJson, out string problem) =>
            TryParse(text, out envelopeJson, out problem, out _);

        /// <summary>The licence file's text for a key's three parts.</summary>
        public static string Envelope(string kid, string payload, string signature) =>
            $"{{\r\n  \"format\": 1,\r\n  \"kid\": {JsonSerializer.Serialize(kid)},\r\n  \"payload\": \"{payload}\",\r\n  \"signature\": \"{signature}\"\r\n}}\r\n";

        /// <summary>
        /// Every place in the text a licence key begins: the prefix, found case-insensitively, where
        /// it does not continue a longer token.
        /// </summary>
        private static List<int> FindPrefixes(string text)
        {
            var found = new List<int>();
            // The search resumes after the whole prefix, so one prefix is never counted twice.
            for (int index = 0; (index = text.IndexOf(Prefix, index, StringComparison.OrdinalIgnoreCase)) >= 0; index += Prefix.Length)
            {
                // A prefix preceded by a key character or a dot is the tail of a longer token, not
                // the start of a key, so it is passed over.
                if (index == 0 || (!IsKeyChar(text[index - 1]) && text[index - 1] != '.'))
                    found.Add(index);
            }
            return found;
        }

        /// <summary>
        /// The key that begins at a prefix, to as much of the text as its body and its fixed-length
        /// signature fill.
        /// </summary>
        /// <remarks>
        /// Breaks inside the key are dropped, but where each one was is remembered: a signature must
        /// end at a break or at the end of the text, and the last dot after which a whole signature
        /// stands so is taken as the one before the signature.
        /// </remarks>
        private static bool ReadKeyAt(string text, int start, out (string Kid, string Payload, string Signature) key, out string problem)
        {
            key = default;
            problem = string.Empty;

            var stream = new StringBuilder();
            var breakBefore = new List<bool>();
            int position = start + Prefix.Length;
            bool afterBreak = false;

            // The walk stops at MaxKeyLength characters of key body, so a paste that never ends
            // does not grow the builder without bound.
            while (position < text.Length && stream.Length < MaxKeyLength)
            {
                char c = text[position];

                if (IsKeyChar(c) || c == '.')
                {
                    // Another prefix after a break is a second licence, read by its own walk.
                    if (afterBreak && string.Compare(text, position, Prefix, 0, Prefix.Length, StringComparison.OrdinalIgnoreCase) == 0)
                        break;

                    stream.Append(c);
                    // breakBefore[i] records whether a break stood before body character i, so the
                    // later search can tell where the text was wrapped.
                    breakBefore.Add(afterBreak);
                    afterBreak = false;
                    position++;
                    continue;
                }

                // A blank line ends the key, as does anything that is not a break.
                if (stream.Length > 0 && BlankLineAt(text, position))
                    break;

                if (!SkipBreak(text, ref position))
                    break;
                afterBreak = true;
            }

            // The extra entry stands for the end of the text, so a signature that runs to the very
            // end counts as ending at a break, and EndsAt(body.Length) stays in range.
            breakBefore.Add(true); // end of the text

            string body = stream.ToString();

            // A token ends at a break, or at a dot with a break after it.
            bool EndsAt(int end) => breakBefore[end] || (body[end] == '.' && breakBefore[end + 1]);

            int token = -1;
            // Every dot is tried and the last that qualifies wins, so dots inside the key id do
            // not end the search early.
            for (int dot = body.IndexOf('.'); dot >= 0; dot = dot + 1 < body.Length ? body.IndexOf('.', dot + 1) : -1)
            {
                // With the signature 86 characters long, a dot at index 40 needs the body to reach
                // index 127, with no dot among indexes 41 to 126 and a break or the end at 127.
                int end = dot + 1 + SignatureLength;
                if (end > body.Length
                    || body.IndexOf('.', dot + 1, SignatureLength) >= 0
                    || !EndsAt(end))
                    continue;

                string stem = body.Substring(0, dot);
                int cut = stem.LastIndexOf('.');
                // The part before the signature must itself hold a non-empty key id and a
                // non-empty payload split by a dot; a stem like "abc" or "abc." is refused.
                if (cut > 0 && cut < stem.Length - 1)
                    token = dot;
            }

            if (token < 0)
            {
                int dots = body.Count(ch => ch == '.');
                // Trailing dots are trimmed before counting, so the reported signature length is
                // that of the last part the person actually pasted.
                string shown = body.TrimEnd('.');
                int last = shown.LastIndexOf('.');
                // Fewer than two dots means the three parts are not there; otherwise the last part
                // is reported as a signature of the wrong length.
                problem = dots < 2
                    ? "it does not have its three parts (key id, signed part and signature, separated by dots)"
                    : $"its signature has {shown.Length - last - 1} characters, not {SignatureLength}";
                return false;
            }

            string signature = body.Substring(token + 1, SignatureLength);

            string stem2 = body.Substring(0, token);
            int cut2 = stem2.LastIndexOf('.');
            // The payload is the text after the last dot, so a key id may hold dots of its own,
            // which IsKid allows.
            string kid = stem2.Substring(0, cut2);
            string payload = stem2.Substring(cut2 + 1);

            if (!IsKid(kid))
            {
                problem = "its key id is not in the expected form";
                return false;
            }

            key = (kid, payload, signature);
            return true;
        }

        /// <summary>
        /// Steps over a break: a single blank character, or a line break together with the blanks,
        /// line breaks and quote markers that follow it.
        /// </summary>
        private static bool SkipBreak(string text, ref int position)
        {
            char c = text[position];

            // A zero-width space counts as a blank only on its own; after a line break it is not
            // stepped over.
            if (c is '\t' or ' ' or NoBreakSpace or ZeroWidthSpace)
            {
                position++;
                return true;
            }

            if (c is not ('\r' or '\n'))
                return false;

            // After a line break, further line breaks, blanks and the '>' quote markers mail
            // clients add are all stepped over as one break.
            while (position < text.Length && text[position] is '\t' or '\n' or '\r' or ' ' or '>' or NoBreakSpace)
                position++;

            return true;
        }

        /// <summary>
        /// Whether two line breaks separated by nothing but blanks and quote markers begin at
        /// <paramref name="position"/>.
        /// </summary>
        private static bool BlankLineAt(string text, int position)
        {
            int lines = 0;
            for (int p = position; p < text.Length; p++)
            {
                char c = text[p];
                if (c == '\n')
                {
                    if (++lines >= 2)
                        return true;
                    continue;
                }

                // Any visible character before a second line break means the line was not blank,
                // so the key goes on.
                if (c is not ('\t' or '\r' or ' ' or '>' or NoBreakSpace))
                    return false;
            }
            return false;
        }

        /// <summary>The file's own text, when the paste is one: a JSON object with a format and a payload.</summary>
        private static string? LooksLikeEnvelope(string json)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;

                return root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("format", out _)
                    && root.TryGetProperty("payload", out _)
                        ? json
                        : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>A key identifier: up to 64 key characters, in non-empty parts joined by dots.</summary>
        private static bool IsKid(string kid) =>
            kid.Length is > 0 and <= 64
            && kid.All(c => IsKeyChar(c) || c == '.')
            && kid.Split('.').All(part => part.Length > 0);

        private static bool IsKeyChar(char c) =>
            c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_';

        private static bool IsBase64Url(string text) => text.All(IsKeyChar);

        private static string? StringOf(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
        }
    }
}
