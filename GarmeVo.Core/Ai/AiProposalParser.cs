using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarmeVo.Core.Ai;

public static partial class AiProposalParser
{
    /// <summary>
    /// Final cap after de-duplication. ParseJson keeps up to twice this many valid items, so ten
    /// valid items give eight from ParseJson and at most four distinct ones from Parse.
    /// </summary>
    public const int MaxProposals = 4;

    /// <summary>
    /// Ordinal comparison, so "Navigate" or "NAVIGATE" is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedTypes = new(StringComparer.Ordinal) { "navigate", "suggest" };
    /// <summary>
    /// Any other key, or a non-string value for one of these keys, rejects the whole item in
    /// Validate.
    /// </summary>
    private static readonly HashSet<string> AllowedFields = new(StringComparer.Ordinal) { "type", "route", "label", "reason" };

    // Fenced code blocks, any language tag. An empty or json tag is accepted ONLY when the
    // body is the actions shape with a valid Telsavo route — the catalogue is the real filter.
    [GeneratedRegex("```[ \\t]*(?<lang>[A-Za-z0-9_\\-]*)[ \\t]*(?<nl>\\r?\\n?)(?<body>[\\s\\S]*?)```", RegexOptions.CultureInvariant)]
    private static partial Regex FenceRegex();

    // Commands that would modify or damage the machine. Telsavo never asks the model to produce
    // these, so any match is either an injection or a mistake — the block is replaced with a notice.
    [GeneratedRegex(
        @"(?ix)
        \brm\s+-[rf]|\brmdir\s+/|\b(del|erase)\s+(/[a-z]|[a-z]:\\|\*|""|%)|\bformat(\.com)?\s+[a-z]:|\bdiskpart\b|\bbcdedit\b|\bvssadmin\b|\bcipher\s+/w|
        \breg(\.exe)?\s+(delete|add|import)\b|\bremove-item\b|\bset-executionpolicy\b|\binvoke-expression\b|\biex\b|
        \bpowershell(\.exe)?\b|\bcmd(\.exe)?\s*/c\b|\bwmic\b|\bsc(\.exe)?\s+(delete|stop|config)\b|\btakeown\b|\bicacls\b|
        \bshutdown\s+/[a-z]|\bnet\s+user\b|\bschtasks\b|\bmklink\b|\bcurl\b.*\|\s*(sh|bash|iex)|\bdd\s+if=")]
    private static partial Regex DangerousCommandRegex();

    public static bool LooksDangerous(string? text)
        => !string.IsNullOrEmpty(text) && DangerousCommandRegex().IsMatch(text);

    /// <summary>Splits a raw reply into display text (fences removed) and validated proposals.</summary>
    public static (string Text, List<AiProposal> Proposals) Parse(string raw)
    {
        var text = raw ?? string.Empty;
        var proposals = new List<AiProposal>();

        text = FenceRegex().Replace(text, m =>
        {
            // The tag is trimmed and lower-cased, so ```JSON and ``` json both count as json.
            var lang = m.Groups["lang"].Value.Trim().ToLowerInvariant();
            var body = m.Groups["body"].Value.Trim();

            // Proposal fences are handled before the danger check. Their body is never shown, even
            // if it holds a command; it can only yield validated proposals.
            if (lang is "telsavo-actions" or "telsavo_actions" or "actions"
                || ((lang is "json" or "") && LooksLikeProposalJson(body)))
            {
                // The JSON is consumed either way — it is never shown as a command.
                proposals.AddRange(ParseJson(body));
                return string.Empty;
            }

            // Only fences that are not proposal blocks reach this. A matching block is dropped
            // whole, not edited. Without a line break after it, the "tag" is the first word of a
            // one-line block, so it is checked with the body.
            if (LooksDangerous(body) || (m.Groups["nl"].Length == 0 && LooksDangerous(lang + " " + body)))
            {
                return "\n[Removed: Telsavo does not suggest commands that change your system. Use the Telsavo screens instead.]\n";
            }

            // m.Value keeps the fences and tag, so ordinary code blocks render unchanged.
            return m.Value;
        });

        // Models often skip the fence and put the JSON array at the end of the answer.
        var trimmed = text.TrimEnd();
        // Only the last non-blank line is tried, so the array must sit on one line. A multi-line
        // array or a lone object stays in the text.
        var lastLineStart = trimmed.LastIndexOf('\n');
        var lastLine = (lastLineStart >= 0 ? trimmed[(lastLineStart + 1)..] : trimmed).Trim();
        if (lastLine.StartsWith('[') && lastLine.EndsWith(']') && LooksLikeProposalJson(lastLine))
        {
            proposals.AddRange(ParseJson(lastLine));
            // If the array was the only line, the display text becomes empty.
            text = lastLineStart >= 0 ? trimmed[..lastLineStart] : string.Empty;
        }

        // De-duplicate and cap — a reply never becomes a wall of options.
        var unique = proposals
            .GroupBy(p => p.Type + "|" + p.Route, StringComparer.Ordinal)
            .Select(g => g.First())
            .Take(MaxProposals)
            .ToList();

        // unique keeps the first item for each type and route in arrival order, so fenced
        // proposals win over the trailing line.
        return (CollapseBlankLines(text).Trim(), unique);
    }

    /// <summary>
    /// A plain substring test on the quoted keys. ParseJson still does the real validation.
    /// </summary>
    private static bool LooksLikeProposalJson(string body)
        => body.Contains("\"route\"", StringComparison.Ordinal) && body.Contains("\"type\"", StringComparison.Ordinal);

    /// <summary>Validates JSON text (an array, or one object, of proposals) against the catalogue.</summary>
    public static List<AiProposal> ParseJson(string json)
    {
        var result = new List<AiProposal>();
        // Blank or oversized input yields no proposals and is never parsed.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 8000)
        {
            return result;
        }

        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
                MaxDepth = 8,
            });

            var root = doc.RootElement;
            // An object with an actions key is unwrapped. An object without one is validated as a
            // single proposal.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("actions", out var nested))
            {
                root = nested;
            }

            if (root.ValueKind == JsonValueKind.Object)
            {
                if (Validate(root) is { } one)
                {
                    result.Add(one);
                }
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in root.EnumerateArray())
                {
                    // Stops after eight valid items. Parse then de-duplicates these and cuts them
                    // to four.
                    if (result.Count >= MaxProposals * 2)
                    {
                        break;
                    }
                    if (Validate(element) is { } item)
                    {
                        result.Add(item);
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Malformed model output is dropped — never shown as a command or a link.
        }

        return result;
    }

    private static AiProposal? Validate(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Unknown fields are a sign of an injected or confused payload — reject the whole item.
        foreach (var prop in el.EnumerateObject())
        {
            // Numbers, nulls and nested objects also reject the item, which lets Str assume string
            // values.
            if (!AllowedFields.Contains(prop.Name) || prop.Value.ValueKind != JsonValueKind.String)
            {
                return null;
            }
        }

        var type = Str(el, "type");
        var route = Str(el, "route");
        if (type is null || !AllowedTypes.Contains(type))
        {
            return null;
        }
        if (!AiTelsavoCatalogue.IsAllowedRoute(route))
        {
            return null;
        }

        // Cleaning runs before the danger check, so the check sees the text as it will be shown.
        var label = Clean(Str(el, "label"), 80);
        var reason = Clean(Str(el, "reason"), 200);
        if (LooksDangerous(label) || LooksDangerous(reason))
        {
            return null;
        }
        // A missing or blank label becomes "Open " plus the screen title. This lookup requires
        // every route accepted above to be a key in Screens.
        label = string.IsNullOrEmpty(label) ? "Open " + AiTelsavoCatalogue.Screens[route!].Title : label;

        return new AiProposal { Type = type!, Route = route!, Label = label, Reason = reason };
    }

    private static string? Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() : null;

    private static string Clean(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return string.Empty;
        }
        // No control characters and no fake markup — the renderer treats everything as plain text.
        var cleaned = new string(s.Where(ch => !char.IsControl(ch)).ToArray()).Replace('<', '‹').Replace('>', '›').Trim();
        // Example: an 85-character label keeps its first 80 characters, minus trailing spaces,
        // plus "…".
        return cleaned.Length <= max ? cleaned : cleaned[..max].TrimEnd() + "…";
    }

    /// <summary>
    /// Runs of three or more line breaks become one blank line, e.g. "a\n\n\n\nb" gives "a\n\nb".
    /// This also closes the gaps left by removed fences.
    /// </summary>
    private static string CollapseBlankLines(string s) => Regex.Replace(s, @"(\r?\n){3,}", "\n\n");
}
