/*
 * Tests rules shared across the product: tool and repair ids accept the same strings, repairs are
 * gated by risk level, and each product tier gets a fixed set of features. The identifier theory
 * feeds each value to both id types and expects the same answer from both. The feature tests walk
 * every feature and check tier access and resource profile agree.
 */
using EternalOS.Core.Licensing;
using EternalOS.Core.Repairs;
using EternalOS.Core.Safety;

namespace EternalOS.Tests;

public sealed class OperationIdentifierTests
{
    /// <summary>
    /// Rejected rows: a leading or trailing separator, two separators in a row, an upper-case
    /// letter, a space, empty and null.
    /// </summary>
    [Theory]
    [InlineData("audio.microphone_snapshot", true)]
    [InlineData("a-1", true)]
    [InlineData(".a", false)]
    [InlineData("a-", false)]
    [InlineData("a._b", false)]
    [InlineData("Audio", false)]
    [InlineData("a b", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Identifiers_FollowTheSameRules(string? value, bool valid)
    {
        // The ! lets null reach TryCreate, which answers false with a null id instead of throwing.
        Assert.Equal(valid, DiagnosticToolId.TryCreate(value!, out var toolId));
        Assert.Equal(valid, RepairActionId.TryCreate(value!, out var repairId));
        Assert.Equal(valid ? value : null, toolId?.Value);
        Assert.Equal(valid ? value : null, repairId?.Value);
        if (!valid)
        {
            // ThrowsAny accepts any ArgumentException subtype, so null and malformed values need
            // not throw the same type.
            Assert.ThrowsAny<ArgumentException>(() => new DiagnosticToolId(value!));
            Assert.ThrowsAny<ArgumentException>(() => new RepairActionId(value!));
        }
    }

    [Theory]
    [InlineData(128, true)]
    [InlineData(129, false)]
    public void Identifiers_AreAtMost128Characters(int length, bool valid)
    {
        // 128 characters is the longest id accepted.
        Assert.Equal(valid, DiagnosticToolId.TryCreate(new string('a', length), out _));
    }
}

public sealed class RepairSafetyTests
{
    [Theory]
    [InlineData(RiskLevel.ReadOnly, true)]
    [InlineData(RiskLevel.SafeChange, false)]
    [InlineData(RiskLevel.SystemChange, false)]
    public void Policy_OnlyReadOnlyRunsWithoutConfirmation(RiskLevel riskLevel, bool automatic)
    {
        // ReadOnly alone runs automatically; for each defined level the two answers are opposite.
        Assert.Equal(automatic, RepairActionPolicy.CanRunAutomatically(riskLevel));
        Assert.Equal(!automatic, RepairActionPolicy.RequiresExplicitConfirmation(riskLevel));
    }

    [Fact]
    public void Policy_UndefinedLevelThrows()
    {
        // An undefined level throws instead of falling to either answer.
        Assert.Throws<ArgumentOutOfRangeException>(() => RepairActionPolicy.CanRunAutomatically((RiskLevel)99));
        Assert.Throws<ArgumentOutOfRangeException>(() => RepairActionPolicy.RequiresExplicitConfirmation((RiskLevel)99));
    }

    [Theory]
    [InlineData(RiskLevel.SystemChange, true, null)]
    [InlineData(RiskLevel.ReadOnly, true, "riskLevel")]
    [InlineData((RiskLevel)99, true, "riskLevel")]
    [InlineData(RiskLevel.SafeChange, false, "requiresConfirmation")]
    public void Descriptor_RefusesReadOnlyUndefinedAndUnconfirmed(RiskLevel riskLevel, bool requiresConfirmation, string? refused)
    {
        // A local function so ThrowsAny can take it as the delegate.
        RepairActionDescriptor Create() => new(
            new RepairActionId("audio.restart_service"), "Repair_Name", "Repair_Description",
            riskLevel, requiresElevation: true, requiresConfirmation, canRollback: false);

        // Only the SystemChange row with confirmation builds successfully; ReadOnly, an undefined
        // level, and a missing confirmation are refused.
        if (refused is null)
        {
            Assert.True(Create().RequiresConfirmation);
            return;
        }

        Assert.Equal(refused, Assert.ThrowsAny<ArgumentException>(Create).ParamName);
    }
}

public sealed class FeatureAccessTests
{
    [Theory]
    [InlineData(ProductTier.Free, new[] { "local.diagnostics", "local.microphone", "local.clean_uninstall_analysis", "local.history" })]
    [InlineData(ProductTier.Pro, new[] { "local.diagnostics", "local.microphone", "local.clean_uninstall_analysis", "local.history", "cloud.ai_explanation", "cloud.advanced_ai", "cloud.history" })]
    public void CanUse_GivesEachTierItsFeatures(ProductTier tier, string[] expected)
    {
        // Keeps the order of EternalOsFeatures.All: Free gets the four local features, Pro those
        // four plus three cloud ones.
        Assert.Equal(expected, EternalOsFeatures.All.Where(feature => FeatureAccessPolicy.CanUse(tier, feature)).Select(feature => feature.Id));
    }

    [Fact]
    public void ProFeaturesSpendResources_AndLocalFeaturesMustRemainFree()
    {
        Assert.All(EternalOsFeatures.All, feature =>
        {
            // For every feature, being LocalOnly, having to remain free and needing only the Free
            // tier all coincide.
            Assert.Equal(feature.ResourceProfile == FeatureResourceProfile.LocalOnly, FeatureAccessPolicy.MustRemainFree(feature));
            Assert.Equal(feature.MinimumTier == ProductTier.Free, FeatureAccessPolicy.MustRemainFree(feature));
        });
    }
}
