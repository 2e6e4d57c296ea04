using System.Text.Json.Serialization;

namespace GarmeVo.Core.Models;

/// <summary>
/// Tiered severity contract for scan findings. <see cref="VerifiedProblem"/> is reserved for
/// deterministic, evidence-backed defects (bad SMART, failing device/service, proven thermal
/// throttling) — never inferred from heuristics alone. Serialised by name through
/// JsonStringEnumConverter, so renaming a member changes the JSON. Members run from least to most
/// severe.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SeverityTier
{
    Healthy,
    OptionalSuggestion,
    PotentialIssue,
    VerifiedProblem
}

/// <summary>
/// How sure a finding actually is. Never invented: when a probe could not read the underlying
/// value, the finding is recorded as <see cref="NotRecorded"/> rather than guessed at.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConfidenceLevel
{
    /// <summary>Read directly from the registry, WMI, or a vendor's own utility.</summary>
    Verified,
    /// <summary>Derived from a heuristic (e.g. path naming), not a definitive store.</summary>
    Estimated,
    /// <summary>The probe could not read the value; the finding is emitted anyway so the
    /// subsystem still shows as checked rather than being silently dropped.</summary>
    NotRecorded
}
