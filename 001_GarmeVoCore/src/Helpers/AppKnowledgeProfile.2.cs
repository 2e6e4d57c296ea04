namespace GarmeVo.Core.Helpers;

/// <summary>
/// Descriptive text about one installed program, held as free-form strings.
/// </summary>
public sealed record AppKnowledgeProfile(
    string Category,
    string Purpose,
    string SystemImportance,
    string UpdatePriority,
    string UpdateBenefits,
    string PotentialRisks,
    string UninstallSafety,
    string UninstallConsequences);
