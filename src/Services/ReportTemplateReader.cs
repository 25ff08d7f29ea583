using System;
using System.Collections.Generic;
using System.Text;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Reads the small subset of the report template language (.rpt) that carries
/// the layout: <c>type</c>, <c>template { notes }</c>, and for each page
/// (<c>firstpage</c>, <c>pagerow</c>, <c>grouprow</c>, ...) every
/// <c>valuefield</c>/<c>text</c> with its name and formula. Formulas follow C++
/// string rules, so <c>"0.000\n"</c> is two characters, not a backslash and an
/// n. No TeklaStructures assembly is needed, only the UTF-8 text.
/// </summary>
public static class ReportTemplateReader
{
    /// <summary>A braced node of the template file with its properties.</summary>
    public sealed class Block
    {
        /// <summary>The keyword or name the block opens with.</summary>
        public string Kind { get; }

        /// <summary>The optional name given after the keyword.</summary>
        public string? Id { get; }

        /// <summary>The leaf assignments of the block.</summary>
        public Dictionary<string, string> Properties { get; }

        /// <summary>The blocks nested inside.</summary>
        public List<Block> Children { get; }

        public Block(string kind, string? id)
        {
            Kind = kind;
            Id = id;
            Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Children = new List<Block>();
        }
    }

    /// <summary>Dig level beyond which a block stops being descended into.</summary>
    private const int MaxDepth = 8;

    /// <summary>Block count beyond which a file stops being walked (DoS guard).</summary>
    private const int MaxBlocks = 20000;

    /// <summary>Characters of a formula kept per field (longer ones are cut).</summary>
    public const int FormulaLimit = 160;

    private sealed record Token(string Text, bool Quoted);

    /// <summary>Tokenizes and parses, returning the <c>template</c> block or null.</summary>
    /// <param name="text">The .rpt file content.</param>
    /// <returns>The template root block, or null when the text has none.</returns>
    public static Block? Parse(string text)
    {
        List<Token> tokens = Tokenize(text);
        int position = 0;
        // Shared across every nested ReadBlock call, so MaxBlocks caps the whole file, not each
        // subtree.
        int blocks = 0;
        while (position < tokens.Count)
        {
            Token token = tokens[position];
            // Stray tokens before the template (strings, punctuation, numbers) are stepped over
            // one at a time so the scan always advances.
            if (token.Quoted || !IsWord(token.Text))
            {
                position++;
                continue;
            }

            // ReadBlock always moves position forward, even when it returns null, so this loop
            // ends on any input.
            Block? found = ReadBlock(tokens, ref position, depth: 0, ref blocks);
            // Top-level blocks other than template are read and then dropped; the first template
            // block wins.
            if (found is not null && string.Equals(found.Kind, "template", StringComparison.OrdinalIgnoreCase))
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>Builds the flat DTO from a parsed template and its file names.</summary>
    /// <param name="root">The parsed template block, or null.</param>
    /// <param name="name">The template name (file name without extension).</param>
    /// <param name="scope">Who it is reachable to.</param>
    /// <param name="folder">The folder it was found in.</param>
    /// <param name="withLayout">Whether the page rows and fields are wanted.</param>
    /// <returns>The description.</returns>
    public static ReportTemplateDto Describe(Block? root, string name, string scope, string folder, bool withLayout)
    {
        if (root is null)
        {
            return new ReportTemplateDto(name, scope, folder, null, null, null, withLayout
                ? "The file holds no template block the reader understands."
                : null);
        }

        string? type = Get(root, "type");
        string? notes = Get(root, "notes");
        if (!withLayout)
        {
            return new ReportTemplateDto(name, scope, folder, type, notes, null, null);
        }

        List<ReportRowDto> rows = new List<ReportRowDto>();
        foreach (Block row in root.Children)
        {
            List<ReportFieldDto> fields = new List<ReportFieldDto>();
            foreach (Block child in row.Children)
            {
                // Kinds are matched case-insensitively, and the lower-cased form is what the DTO
                // reports.
                string kind = child.Kind.ToLowerInvariant();
                if (kind != "valuefield" && kind != "text")
                {
                    continue;
                }

                // A text field keeps its content under "string" rather than "formula", so that is
                // the fallback.
                string? formula = Get(child, "formula") ?? Get(child, "string");
                // The name falls back to the block id and then to an empty string, so a field name
                // is never null.
                fields.Add(new ReportFieldDto(Get(child, "name") ?? child.Id ?? string.Empty,
                    kind, Get(child, "datatype"), Cut(formula, FormulaLimit)));
            }

            rows.Add(new ReportRowDto(row.Kind.ToLowerInvariant(), Get(row, "name") ?? row.Id ?? string.Empty,
                Get(row, "contenttype"), fields));
        }

        return new ReportTemplateDto(name, scope, folder, type, notes, rows, null);
    }

    /// <summary>Reads a leaf, treating an empty string as missing.</summary>
    /// <param name="block">The block.</param>
    /// <param name="key">The property key.</param>
    /// <returns>The value, or null.</returns>
    private static string? Get(Block block, string key)
    {
        // An empty value counts as missing, which lets the ?? fallbacks above move on to the next
        // key.
        return block.Properties.TryGetValue(key, out string? value) && value.Length > 0 ? value : null;
    }

    /// <summary>Cuts a text to a limit, flattening its line breaks.</summary>
    /// <param name="text">The text.</param>
    /// <param name="limit">Maximum characters kept.</param>
    /// <returns>The cut text, or null.</returns>
    private static string? Cut(string? text, int limit)
    {
        if (text is null)
        {
            return null;
        }

        // Carriage returns are dropped and newlines become spaces, so "a\r\nb" reads "a b" and
        // stays on one line.
        string flat = text.Replace("\r", string.Empty).Replace('\n', ' ');
        // With a limit of 160, a 200-character formula becomes its first 160 characters plus
        // "...", 163 in all.
        return flat.Length > limit ? flat.Substring(0, limit) + "..." : flat;
    }

    private static bool IsWord(string text)
    {
        return text.Length > 0 && (char.IsLetter(text[0]) || text[0] == '_');
    }

    /// <summary>
    /// Splits the text into words, punctuation and quoted strings. Escape
    /// sequences are resolved inside strings, C++ style, which is what makes
    /// the line breaks in the formulas readable.
    /// </summary>
    /// <param name="text">The file content.</param>
    /// <returns>The tokens.</returns>
    private static List<Token> Tokenize(string text)
    {
        const string Punctuation = "{}();=,";
        List<Token> tokens = new List<Token>();
        int position = 0;
        while (position < text.Length)
        {
            char current = text[position];
            // A byte order mark left in the decoded text is skipped like whitespace, so the first
            // word still parses.
            if (char.IsWhiteSpace(current) || current == '\uFEFF')
            {
                position++;
                continue;
            }

            if (current == '"')
            {
                StringBuilder sb = new StringBuilder();
                position++;
                while (position < text.Length && text[position] != '"')
                {
                    // A backslash as the very last character is kept as is, because there is
                    // nothing after it to escape.
                    if (text[position] == '\\' && position + 1 < text.Length)
                    {
                        position++;
                        sb.Append(text[position] switch
                        {
                            'n' => '\n',
                            't' => '\t',
                            'r' => '\r',
                            char other => other,
                        });
                    }
                    else
                    {
                        sb.Append(text[position]);
                    }

                    position++;
                }

                // Steps over the closing quote; an unterminated string just runs to the end of the
                // text.
                position++;
                tokens.Add(new Token(sb.ToString(), true));
                continue;
            }

            if (Punctuation.IndexOf(current) >= 0)
            {
                tokens.Add(new Token(current.ToString(), false));
                position++;
                continue;
            }

            int start = position;
            // A bare word ends at whitespace, punctuation or a quote, so abc"x" splits into a word
            // and a string.
            while (position < text.Length && !char.IsWhiteSpace(text[position])
                && Punctuation.IndexOf(text[position]) < 0 && text[position] != '"')
            {
                position++;
            }

            tokens.Add(new Token(text.Substring(start, position - start), false));
        }

        return tokens;
    }

    /// <summary>Tests a token and returns whether it is the given punctuation.</summary>
    /// <param name="tokens">The tokens.</param>
    /// <param name="position">The position.</param>
    /// <param name="punctuation">The punctuation.</param>
    /// <returns>Whether it matches.</returns>
    private static bool Is(List<Token> tokens, int position, string punctuation)
    {
        return position < tokens.Count && !tokens[position].Quoted && tokens[position].Text == punctuation;
    }

    /// <summary>
    /// Reads a braced block at the position, advancing it past the block.
    /// Assignments inside are stored under their key, values verbatim (a space
    /// inserted between the pieces of a value); nested blocks keep the order
    /// they appear in.
    /// </summary>
    /// <param name="tokens">The tokens.</param>
    /// <param name="position">The position, updated past the block.</param>
    /// <param name="depth">The current dig level.</param>
    /// <param name="blocks">The running block count, updated as it goes.</param>
    /// <returns>The block, or null when nothing readable is there.</returns>
    private static Block? ReadBlock(List<Token> tokens, ref int position, int depth, ref int blocks)
    {
        string kind = tokens[position].Text;
        int cursor = position + 1;
        string? id = null;
        // Only a word directly followed by "{" is taken as the id, so "pagerow Header {" gets the
        // id Header.
        if (cursor < tokens.Count && !tokens[cursor].Quoted && IsWord(tokens[cursor].Text)
            && Is(tokens, cursor + 1, "{"))
        {
            id = tokens[cursor].Text;
            cursor++;
        }

        // The block counter is bumped only once the brace and depth checks pass, so rejected
        // keywords use none of the budget.
        if (!Is(tokens, cursor, "{") || depth > MaxDepth || ++blocks > MaxBlocks)
        {
            // Moves only past the keyword; the caller then walks the unread body token by token,
            // treating its inner braces as stray tokens.
            position++;
            return null;
        }

        position = cursor + 1;
        Block block = new Block(kind, id);
        // A missing closing brace ends the block at the end of the tokens instead of failing.
        while (position < tokens.Count && !Is(tokens, position, "}"))
        {
            Token token = tokens[position];
            if (token.Quoted || !IsWord(token.Text))
            {
                position++;
                continue;
            }

            if (Is(tokens, position + 1, "="))
            {
                string key = token.Text;
                position += 2;
                StringBuilder sb = new StringBuilder();
                int written = 0;
                while (position < tokens.Count && !Is(tokens, position, ";") && !Is(tokens, position, "}"))
                {
                    Token piece = tokens[position];
                    // Every piece after the first is spaced off, except quoted strings and a ","
                    // or ")", which attach to what came before.
                    bool join = written++ > 0 && !piece.Quoted && piece.Text is not "," and not ")";
                    // No space after "(", so the tokens f ( x , y ) are stored as f(x, y).
                    if (join && (sb.Length == 0 || sb[sb.Length - 1] != '('))
                    {
                        sb.Append(' ');
                    }

                    sb.Append(piece.Text);
                    position++;
                }

                // A repeated key overwrites the earlier value, and keys match ignoring case.
                block.Properties[key] = sb.ToString();
                if (Is(tokens, position, ";"))
                {
                    position++;
                }

                continue;
            }

            // A non-assignment word is tried as a nested block; when it has no brace, ReadBlock
            // steps over it.
            Block? child = ReadBlock(tokens, ref position, depth + 1, ref blocks);
            if (child is not null)
            {
                block.Children.Add(child);
                // An optional ";" after a nested block is consumed so it is not read as a stray
                // token.
                if (Is(tokens, position, ";"))
                {
                    position++;
                }
            }
        }

        if (Is(tokens, position, "}"))
        {
            position++;
        }

        return block;
    }
}
