/*
 * Table-driven tests call the two action gates and the deletion path guard, each with one input,
 * and compare the result.
 */
using System.Text.Json;
using GarmeVo.Core.Licensing;
using GarmeVo.Core.Safety;

namespace GarmeVo.Tests;

public class PolicyTests
{
    /// <summary>
    /// Only the cleanup and duplicates areas and recovery.createRestorePoint are gated. Matching is
    /// case-sensitive and needs a real prefix, so Cleanup.run, .cleanup and empty text stay open.
    /// </summary>
    [Theory]
    [InlineData("cleanup.run", true)]
    [InlineData("duplicates.scan", true)]
    [InlineData("recovery.createRestorePoint", true)]
    [InlineData("cleanup.cancel", false)]
    [InlineData("recovery.history", false)]
    [InlineData("registry.restoreBackup", false)]
    [InlineData("licence.status", false)]
    [InlineData("automation.runTaskNow", false)]
    [InlineData("Cleanup.run", false)]
    [InlineData(".cleanup", false)]
    [InlineData("", false)]
    public void AccessPolicy_GatesToolAreasButKeepsTheSafetySurfaceOpen(string action, bool gated) =>
        Assert.Equal(gated, AccessActionPolicy.RequiresAccess(action));

    /// <summary>
    /// ai_port is required only when a payload enables or approves something. Only the JSON literal
    /// true counts, not the string "true". ai.updateAgent is free only when its payload sets
    /// enabled to false and nothing else.
    /// </summary>
    [Theory]
    [InlineData("automation.runTaskNow", null, "automation")]
    [InlineData("automation.state", null, null)]
    [InlineData("ai.assistant.pullModel", null, "ai_port")]
    [InlineData("ai.assistant.status", null, null)]
    [InlineData("ai.createAgent", null, "ai_port")]
    [InlineData("ai.setEnabled", """{"enabled":true}""", "ai_port")]
    [InlineData("ai.setEnabled", """{"enabled":"true"}""", null)]
    [InlineData("ai.setEnabled", """{"enabled":false}""", null)]
    [InlineData("ai.updateAgent", """{"enabled":false}""", null)]
    [InlineData("ai.updateAgent", """{"name":"x"}""", "ai_port")]
    [InlineData("ai.updateAgent", """{"enabled":false,"permissions":[]}""", "ai_port")]
    [InlineData("ai.resolveApproval", """{"approved":true}""", "ai_port")]
    [InlineData("ai.resolveApproval", """{"approved":false}""", null)]
    [InlineData("cleanup.run", null, null)]
    public void PremiumPolicy_MapsActionsAndPayloadsToFeatures(string action, string? payload, string? feature)
    {
        // A null payload reaches the policy as a null element, not as a JSON null.
        JsonElement? element = payload is null ? null : JsonDocument.Parse(payload).RootElement;
        Assert.Equal(feature, PremiumActionPolicy.GetRequiredFeature(action, element));
    }

    [Fact]
    public void PathGuard_RefusesTheFoldersThatHoldProfilesAndSharedSettings()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The checked folders are the parent of the user profile, the user's AppData, and the
        // shared application data folder. Each folder is also the assertion message, so a failure
        // shows which one.
        foreach (var folder in new[] { Path.GetDirectoryName(profile)!, Path.Combine(profile, "AppData"), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) })
            Assert.False(PathGuard.ValidateDeletion(folder).Safe, folder);
    }
}
