namespace GarmeVo.Core.Ai;

/// <summary>
/// Known identifiers to strip from AI prompts. Built from the local machine so nothing of the
/// kind is ever hard-coded into source.
/// </summary>
public sealed class AiRedactionContext
{
    /// <summary>
    /// One shared instance whose values are read once, when it is first created. Init setters let
    /// callers build a context with other values.
    /// </summary>
    public static AiRedactionContext Current { get; } = new();

    public string UserName { get; init; } = Environment.UserName;
    public string UserProfileDir { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string MachineName { get; init; } = Environment.MachineName;

    /// <summary>Extra values the scrubber must remove, e.g. an explicitly selected report path.</summary>
    public IReadOnlyList<string> ExtraSensitiveValues { get; init; } = [];
}
