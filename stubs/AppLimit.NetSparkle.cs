// Stand-in for AppLimit.NetSparkle, which NuGet does not serve here: only the members the program
// calls. It reads the appcast and tells the user about a newer version; nothing is downloaded or
// installed.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace AppLimit.NetSparkle
{
    /// <summary>
    /// Checks an appcast (RSS whose items carry a version, as sparkle:version on the enclosure or
    /// as a version element) for a version newer than the running program's.
    /// </summary>
    public class Sparkle
    {
        private readonly string _appcastUrl;

        public Sparkle(string appcastUrl)
        {
            _appcastUrl = appcastUrl;
        }

        /// <summary>
        /// Checks once on a background thread when checkNow is set (keepChecking is not supported
        /// here; the program passes false) and tells the user on the UI dispatcher when a newer
        /// version exists; verbose also tells that the program is up to date or could not check.
        /// </summary>
        public void StartLoop(bool checkNow, bool keepChecking, bool verbose)
        {
            if (!checkNow)
                return;
            var running = Assembly.GetEntryAssembly().GetName();
            var dispatcher = Application.Current.Dispatcher;
            new Thread(() =>
            {
                string text;
                try
                {
                    var newest = XDocument.Load(_appcastUrl).Descendants("item")
                        .Select(item => new { Item = item, Text = VersionOf(item) })
                        .Select(v => new { v.Item, v.Text, Version = Version.TryParse(v.Text, out var parsed) ? parsed : null })
                        .Where(v => v.Version != null)
                        .OrderByDescending(v => v.Version)
                        .FirstOrDefault() ?? throw new FormatException("the update feed names no version.");
                    if (newest.Version > running.Version)
                        text = "Version " + newest.Text + " of " + running.Name + " is available." +
                               (newest.Item.Element("link") != null ? Environment.NewLine + "Get it from " + (string)newest.Item.Element("link") : "");
                    else if (verbose)
                        text = running.Name + " is up to date.";
                    else
                        return;
                }
                catch (Exception e)
                {
                    if (!verbose)
                        return;
                    text = "Could not check for updates: " + e.Message;
                }
                dispatcher.BeginInvoke(new Action(() => MessageBox.Show(text, running.Name)));
            }) { IsBackground = true }.Start();
        }

        private static string VersionOf(XElement item)
        {
            var attribute = item.Element("enclosure")?.Attributes().FirstOrDefault(a => a.Name.LocalName == "version");
            return attribute != null ? attribute.Value : (string)item.Elements().FirstOrDefault(e => e.Name.LocalName == "version");
        }
    }
}
