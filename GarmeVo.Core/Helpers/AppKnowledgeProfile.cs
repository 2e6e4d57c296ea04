namespace GarmeVo.Core.Helpers;

/// <summary>
/// Factual, action-guiding knowledge for an installed program.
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
