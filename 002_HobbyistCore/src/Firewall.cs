using System;
using VLC_Streamer_Configuration.SettingsService;

namespace Hobbyist_Core
{
    /// <summary>
    /// Inbound Windows Firewall rules, through the firewall's COM API.
    /// </summary>
    public static class Firewall
    {
        private const int ActionAllow = 1;  // NET_FW_ACTION_ALLOW
        private const int DirectionIn = 1;  // NET_FW_RULE_DIR_IN

        /// <summary>
        /// Allows the program in; true when a rule already does, or one was added. Adding needs
        /// administrator rights: false means access was denied; other failures throw.
        /// </summary>
        public static bool Allow(string exePath, string name)
        {
            try
            {
                dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
                foreach (dynamic existing in policy.Rules)
                {
                    if (string.Equals((string)existing.ApplicationName, exePath, StringComparison.OrdinalIgnoreCase) &&
                        existing.Enabled && existing.Action == ActionAllow && existing.Direction == DirectionIn)
                    {
                        return true;
                    }
                }

                dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
                rule.Name = name;
                rule.ApplicationName = exePath;
                rule.Action = ActionAllow;
                rule.Direction = DirectionIn;
                rule.Enabled = true;
                policy.Rules.Add(rule);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static bool AllowBonjour()
        {
            return Allow(ApplicationSettings.GetMDNSResponderPath(), "Bonjour Service");
        }
    }
}
