using System;
using System.Linq;

namespace TeklaMcpServer.Services.Licensing;

/// <summary>The account key a user copies from email or from the licence page.</summary>
public static class AccountKey
{
    /// <summary>The characters a key may hold (no 0, O, 1, I or L).</summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>Characters after "OBDEDOR-", split into four groups of five.</summary>
    public const int Length = 20;

    /// <summary>
    /// The key in its written form "OBDEDOR-XXXXX-XXXXX-XXXXX-XXXXX", from text that may lack the dashes or
    /// the "OBDEDOR" prefix. Null and a message when the text is not a key.
    /// </summary>
    public static string? Normalise(string? text, out string? problem)
    {
        problem = null;
        string upper = (text ?? string.Empty).Trim().Trim('"', '\'', '<', '>', '(', ')', '.')
            .ToUpperInvariant();
        string body = new(upper.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        if (body.StartsWith("OBDEDOR", StringComparison.Ordinal)
            && (body.Length == Length + 7 || upper.StartsWith("OBDEDOR-", StringComparison.Ordinal)
                || upper.StartsWith("OBDEDOR ", StringComparison.Ordinal)))
            body = body[7..];

        // After whitespace and dashes are dropped, an empty or blank input ends here.
        if (body.Length == 0)
        {
            problem = "Enter the account key from the BelveVio email (OBDEDOR-XXXXX-XXXXX-XXXXX-XXXXX).";
            return null;
        }
        // A licence key is recognised by its prefix before the length test, so it gets its own
        // message instead of a length complaint.
        if (upper.StartsWith("OBDEDOR1.", StringComparison.Ordinal))
        {
            problem = "This is a licence key (obdedor1. ...), not an account key: install it with " +
                "Install licence key.";
            return null;
        }
        if (body.Length != Length)
        {
            problem = $"An account key has {Length} letters and digits after OBDEDOR- " +
                $"(OBDEDOR-XXXXX-XXXXX-XXXXX-XXXXX); this one has {body.Length}.";
            return null;
        }
        // Each wrong character is named once, in order of first appearance.
        var foreign = body.Where(c => Alphabet.IndexOf(c) < 0).Distinct().ToList();
        if (foreign.Count > 0)
        {
            problem = "An account key never holds " +
                string.Join(", ", foreign.Select(c => "'" + c + "'")) +
                " (it has no 0, O, 1, I or L): check the key in the email.";
            return null;
        }
        // Twenty accepted characters become four dash-separated groups of five after "OBDEDOR-".
        return "OBDEDOR-" + body[..5] + "-" + body.Substring(5, 5) + "-" + body.Substring(10, 5)
            + "-" + body.Substring(15, 5);
    }

    /// <summary>Same key with all but its last four characters hidden, for text that goes to a support package.</summary>
    public static string Masked(string normalised) =>
        normalised.Length == 31 ? "OBDEDOR-*****-*****-*****-*" + normalised[27..] : "OBDEDOR-*****";
}
