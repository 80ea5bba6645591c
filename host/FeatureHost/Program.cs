// Example host for the feature receiver: does SharePoint's part of activating and deactivating the feature.
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using TwitterWebPart.Features.Web_Config_Modification;

/// <summary>
/// Runs the feature receiver against a web application that already holds another owner's setting,
/// and prints what web.config holds after activation and after deactivation.
/// </summary>
class Program
{
    static void Main()
    {
        var webapp = new SPWebApplication();
        // This modification belongs to "OtherSolution", so the second printout shows whether
        // deactivation leaves another owner's entries in place.
        webapp.WebConfigModifications.Add(new SPWebConfigModification("mode", "configuration/system.web/customErrors") { Value = "Off", Owner = "OtherSolution" });
        webapp.Update();
        // Update persists the pending collection, and ApplyWebConfigModifications then writes it
        // out; without both steps, the list that Print reads would stay empty.
        SPFarm.Local.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        // Feature.Parent is the only way the receiver is handed the web application.
        var properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = webapp } };
        var receiver = new Web_Config_ModificationEventReceiver();
        receiver.FeatureActivated(properties);
        Print("After activation", webapp);
        receiver.FeatureDeactivating(properties);
        Print("After deactivation", webapp);
    }

    static void Print(string title, SPWebApplication webapp)
    {
        Console.WriteLine(title + ", web.config holds:");
        // Reads the applied list, which is what web.config holds, not the pending
        // WebConfigModifications collection.
        foreach (SPWebConfigModification modification in webapp.AppliedWebConfigModifications)
        {
            Console.WriteLine($"  {modification.Name} at {modification.Path} = {modification.Value} (owner {modification.Owner})");
        }
    }
}
