/*
 * Checks what the feature receiver does to a web application's web.config modifications.
 * Activation must add one trust entry and apply it, and deactivation must take out only its own
 * entries, in both the pending and the applied lists.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using TwitterWebPart.Features.Web_Config_Modification;
using Xunit;

public class FeatureReceiverTests
{
    private readonly SPWebApplication _webapp = new SPWebApplication();
    private readonly Web_Config_ModificationEventReceiver _receiver = new Web_Config_ModificationEventReceiver();

    /// <summary>
    /// Each access builds new properties, all pointing at the same _webapp, as SharePoint passes
    /// fresh properties to each event.
    /// </summary>
    private SPFeatureReceiverProperties Properties => new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = _webapp } };

    [Fact]
    public void ActivationSetsTrustLevelToFull()
    {
        _receiver.FeatureActivated(Properties);
        SPWebConfigModification modification = Assert.Single(_webapp.WebConfigModifications);
        Assert.Equal(("level", "configuration/system.web/trust", "Full", "TwitterWebPart"), (modification.Name, modification.Path, modification.Value, modification.Owner));
        Assert.Equal(SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, modification.Type);
        // Assert.Same shows that the applied list holds the very object added, so activation must
        // both update the web application and apply the modifications.
        Assert.Same(modification, Assert.Single(_webapp.AppliedWebConfigModifications));
    }

    [Fact]
    public void DeactivationRemovesOnlyItsOwnModifications()
    {
        // This modification is added before activation under another owner, and must survive
        // deactivation in both lists.
        var other = new SPWebConfigModification("mode", "configuration/system.web/customErrors") { Owner = "OtherSolution" };
        _webapp.WebConfigModifications.Add(other);
        _receiver.FeatureActivated(Properties);
        _receiver.FeatureDeactivating(Properties);
        Assert.Same(other, Assert.Single(_webapp.WebConfigModifications));
        Assert.Same(other, Assert.Single(_webapp.AppliedWebConfigModifications));
    }
}
