/*
 * Turns a caller's mark content request into a validated MarkContentSpec: an ordered list of
 * glyphs plus an optional font spec. The request is either a plain list of field names joined by a
 * named separator, or an explicit element list mixing fields, literal text, line breaks and
 * spaces; Parse enforces that exactly one is given and takes the matching path. ParseElement
 * checks each element and ParseFont checks the font, and every failure throws
 * ModelEditValidationException with a message telling the caller what to send instead. The
 * Describe methods build comma-joined summaries of a validated spec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>One glyph of a mark's content: a field, literal text, a line break or a space.</summary>
    internal sealed record MarkElementSpec(MarkElementKind Kind, string Value = "");

    /// <summary>The kinds of glyph; a separator between fields is a space.</summary>
    internal enum MarkElementKind { Field, Text, NewLine, Space, Separator = Space }

    /// <summary>Validated form of the caller's exact glyph request; null properties mean "leave".</summary>
    internal sealed record MarkFontSpec(string Name, double? Height, string Color, bool? Bold, bool? Italic)
    {
        /// <summary>
        /// Null parts are dropped, so Height 2.5 with Bold false gives "height 2.5, bold off", and
        /// a spec with every part null gives an empty string.
        /// </summary>
        public string Describe() => string.Join(", ", new[] {
            Name == null ? null : "name " + Name,
            Height == null ? null : "height " + Height.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            Color == null ? null : "colour " + Color,
            Bold == null ? null : "bold " + (Bold.Value ? "on" : "off"),
            Italic == null ? null : "italic " + (Italic.Value ? "on" : "off")
        }.Where(s => s != null));
    }

    /// <summary>Validated form of the caller's content.</summary>
    internal sealed record MarkContentSpec(IReadOnlyList<MarkElementSpec> Elements, MarkFontSpec Font)
    {
        /// <summary>
        /// Separator is an alias of Space, so both fall to the default arm; Field Profile, Text " /
        /// ", Field Material gives Profile, " / ", Material.
        /// </summary>
        public string Describe() => string.Join(", ", Elements.Select(e => e.Kind switch {
            MarkElementKind.Field => e.Value,
            MarkElementKind.Text => "\"" + e.Value + "\"",
            MarkElementKind.NewLine => "newline",
            _ => "space"
        }));
    }

    internal static class MarkContentValidation
    {
        /// <summary>
        /// "none" is accepted but adds no glyph between fields.
        /// </summary>
        public static readonly string[] Separators = { "none", "space", "newline" };
        /// <summary>
        /// The font colour is matched against this list without regard to case, and the list's
        /// spelling is what ends up in the spec.
        /// </summary>
        public static readonly string[] FontColors = { "Black", "Red", "Green", "Blue", "Cyan", "Yellow", "Magenta", "Gray30", "Gray50", "Gray70", "Gray90" };
        const int MaxElements = 40;
        const int MaxTextLength = 200;

        /// <summary>
        /// Validates the caller's content. Exactly one of <paramref name="fields"/> (the plain
        /// list) and <paramref name="elements"/> (fields plus literal text plus line breaks and
        /// spaces) must be given.
        /// </summary>
        public static MarkContentSpec Parse(IReadOnlyList<string> fields, IReadOnlyList<MarkElementDto> elements,
                                            string separator, MarkFontDto font)
        {
            // An empty list counts the same as a missing one.
            var hasFields = fields != null && fields.Count > 0;
            var hasElements = elements != null && elements.Count > 0;
            if (hasFields && hasElements)
                throw new ModelEditValidationException(
                    "Give either fields or elements, not both: fields is the plain list of field names, elements mixes fields, literal text and line breaks.");
            if (!hasFields && !hasElements)
                throw new ModelEditValidationException(
                    "Nothing to show: give fields (e.g. [\"Profile\", \"Material\"]) or elements " +
                    "(e.g. [{\"field\":\"Profile\"},{\"text\":\" / \"},{\"field\":\"Material\"}]).");

            // A blank separator is treated as not given; trimming and lower-casing let " Space "
            // pass as "space".
            var sep = string.IsNullOrWhiteSpace(separator) ? null : separator.Trim().ToLowerInvariant();
            if (sep != null && !Separators.Contains(sep))
                throw new ModelEditValidationException("separator '" + separator + "' is not valid: use " +
                                                       string.Join(", ", Separators.Select(s => "\"" + s + "\"")) + ".");

            var glyphs = new List<MarkElementSpec>();
            if (hasFields)
            {
                // Duplicates are dropped without regard to case, keeping the first spelling:
                // ["Profile", "profile", "Material"] with "space" gives Field Profile, Space,
                // Field Material.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in fields.Select(f => f?.Trim() ?? string.Empty).Where(f => f.Length > 0))
                {
                    if (!seen.Add(name)) continue;
                    // The separator goes only between fields, never before the first one.
                    if (glyphs.Count > 0 && sep is "space" or "newline")
                        glyphs.Add(new MarkElementSpec(sep == "newline" ? MarkElementKind.NewLine : MarkElementKind.Space));
                    glyphs.Add(new MarkElementSpec(MarkElementKind.Field, name));
                }
                // Reached when every name was null or whitespace, since the filter above removed
                // them all.
                if (glyphs.Count == 0)
                    throw new ModelEditValidationException("fields held only blank names. Use obdedor_describe_mark_fields to see valid field names for a part mark.");
            }
            else
            {
                // With elements, any non-blank separator is an error, including "none".
                if (sep != null)
                    throw new ModelEditValidationException("separator applies to fields only; with elements, put {\"newline\": true}, {\"space\": true} or {\"text\": \"...\"} between the fields yourself.");
                // The count is checked before any element is parsed, so an over-long list fails
                // without per-element errors.
                if (elements.Count > MaxElements)
                    throw new ModelEditValidationException($"{elements.Count} elements given; at most {MaxElements} per mark.");
                for (var i = 0; i < elements.Count; i++)
                    glyphs.Add(ParseElement(elements[i], i));
                // Rejects a list made only of line breaks and spaces, which would produce a mark
                // with nothing visible in it.
                if (glyphs.All(e => e.Kind is not (MarkElementKind.Field or MarkElementKind.Text)))
                    throw new ModelEditValidationException("elements held no field and no text, only line breaks or spaces; the mark would show nothing.");
            }

            return new MarkContentSpec(glyphs, ParseFont(font));
        }

        static MarkElementSpec ParseElement(MarkElementDto dto, int index)
        {
            var where = $"elements[{index}]";
            if (dto == null)
                throw new ModelEditValidationException(where + " is empty: give {\"field\"}, {\"text\"}, {\"newline\": true} or {\"space\": true}.");
            if (dto.UnknownKeys is { Count: > 0 } unknown)
                throw new ModelEditValidationException(where + ": unknown key(s) " +
                    string.Join(", ", unknown.Keys.Select(k => "'" + k + "'")) + ". An element has exactly one of field, text, newline, space. Nothing was done.");
            // Field counts only when it is not whitespace, but text counts when it is non-empty,
            // so a text of " " is a valid element; newline and space count only when true. For
            // example {"text": " ", "newline": false} counts 1 and yields Text " ".
            var given = (!string.IsNullOrWhiteSpace(dto.Field) ? 1 : 0) + (!string.IsNullOrEmpty(dto.Text) ? 1 : 0)
                      + (dto.Newline == true ? 1 : 0) + (dto.Space == true ? 1 : 0);
            if (given != 1)
                throw new ModelEditValidationException($"{where} must hold exactly one of field, text, newline=true or space=true (found {given}).");

            if (!string.IsNullOrWhiteSpace(dto.Field))
                return new MarkElementSpec(MarkElementKind.Field, dto.Field.Trim());
            if (!string.IsNullOrEmpty(dto.Text))
            {
                if (dto.Text.Length > MaxTextLength)
                    throw new ModelEditValidationException($"{where}: text is {dto.Text.Length} characters; at most {MaxTextLength}.");
                // Rejects tabs and raw line breaks as well; a break must be its own newline
                // element.
                if (dto.Text.Any(char.IsControl))
                    throw new ModelEditValidationException(where + ": text holds a control character; use {\"newline\": true} for a line break.");
                return new MarkElementSpec(MarkElementKind.Text, dto.Text);
            }
            // With exactly one key counted and neither field nor text present, the element is
            // either newline or space.
            return new MarkElementSpec(dto.Newline == true ? MarkElementKind.NewLine : MarkElementKind.Space);
        }

        /// <summary>Validates the requested font parts; null means leave every glyph's font as Tekla has it.</summary>
        static MarkFontSpec ParseFont(MarkFontDto font)
        {
            if (font == null) return null;
            if (font.UnknownKeys is { Count: > 0 } unknown)
                throw new ModelEditValidationException("font: unknown key(s) " +
                    string.Join(", ", unknown.Keys.Select(k => "'" + k + "'")) + ". A font has name, height, color, bold, italic. Nothing was done.");

            var name = string.IsNullOrWhiteSpace(font.Name) ? null : font.Name.Trim();
            // NaN and infinity are tested explicitly because NaN fails every comparison and would
            // otherwise get past the range checks; the valid range is above 0 up to and including
            // 100.
            if (font.Height is { } height && (double.IsNaN(height) || double.IsInfinity(height) || height <= 0 || height > 100))
                throw new ModelEditValidationException(FormattableString.Invariant($"font.height {height} is not valid: use paper mm above 0 and at most 100."));
            string colour = null;
            if (!string.IsNullOrWhiteSpace(font.Color))
            {
                colour = FontColors.FirstOrDefault(c => string.Equals(c, font.Color.Trim(), StringComparison.OrdinalIgnoreCase));
                if (colour == null)
                    throw new ModelEditValidationException("font.color '" + font.Color + "' is not valid. Valid colours: " + string.Join(", ", FontColors) + ".");
            }
            // A font whose parts are all empty collapses to null, so {"name": "  "} leaves every
            // glyph's font unchanged.
            return name == null && font.Height == null && colour == null && font.Bold == null && font.Italic == null
                ? null
                : new MarkFontSpec(name, font.Height, colour, font.Bold, font.Italic);
        }
    }
}
