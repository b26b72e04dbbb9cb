using System;
using System.Dynamic;
using InventoryPlusPlugIn;

namespace EInvoiceEWB.Services
{
    /// <summary>
    /// The premium licence belongs to the host: the module asks it through RaisePluginEvent and
    /// only an answer of true counts.
    /// </summary>
    public static class LicenseGate
    {
        public static bool IsPremiumUser()
        {
            try
            {
                var plugin = EInvoiceEWBPlugin.Instance;
                if (plugin == null) return false;

                dynamic question = new ExpandoObject();
                question.Action = "IsPremiumUser";
                var args = new PluginEventArgs { pluginType = PluginType.EInvoiceEWB, param = question };
                plugin.OnRaisePluginEvent(args);

                // No handler, no answer or anything but a boolean true is treated as not premium.
                object answer = args.Result;
                return answer is bool premium && premium;
            }
            catch (Exception ex)
            {
                AuditLogger.LogError("LicenseGate", ex, "Licence query to host failed");
                return false;
            }
        }
    }
}
