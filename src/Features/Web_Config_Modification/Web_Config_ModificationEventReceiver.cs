using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace TwitterWebPart.Features.Web_Config_Modification
{
    [Guid("fb514a95-44f0-45aa-bace-b256e7c3a553")]
    public class Web_Config_ModificationEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The feature is expected to be scoped to the web application; otherwise webapp is
            // null and the exception makes the activation fail.
            SPWebApplication webapp = properties.Feature.Parent as SPWebApplication;
            // EnsureAttribute sets the level attribute on the existing trust element to Full,
            // and Owner tags it so deactivation can find and remove it.
            SPWebConfigModification modification = new SPWebConfigModification("level", "configuration/system.web/trust");
            modification.Value = "Full";
            modification.Owner = "TwitterWebPart";
            modification.Sequence = 1;
            modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute;
            webapp.WebConfigModifications.Add(modification);
            // Update persists the modification list; applying the modifications then writes
            // them to web.config on the farm's servers.
            webapp.Update();
            SPFarm.Local.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webapp = properties.Feature.Parent as SPWebApplication;
            var webConfModifications = webapp.WebConfigModifications;
            // Matches are gathered first and removed afterwards, since removing while indexing
            // would skip entries.
            Collection<SPWebConfigModification> toRemove = new Collection<SPWebConfigModification>();
            int count = webConfModifications.Count;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    SPWebConfigModification originalModification = webConfModifications[i];
                    if (originalModification.Owner == "TwitterWebPart")
                    {
                        toRemove.Add(originalModification);
                    }
                }
                catch
                {
                }
            }

            if (toRemove.Count > 0)
            {
                foreach (SPWebConfigModification mod in toRemove)
                {
                    //we now have our original modification
                    webapp.WebConfigModifications.Remove(mod);
                }

                // Reapplying after the removal is persisted drops the owned trust setting from
                // web.config; it runs only when something was removed.
                webapp.Update();
                SPFarm.Local.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
        }
    }
}
