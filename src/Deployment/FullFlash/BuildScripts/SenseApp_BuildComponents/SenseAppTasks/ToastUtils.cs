/*
 * Turns launch arguments and two lines of text into ToastText02 toast XML and shows it through the
 * toast notifier. The Get methods return fixed English strings that can serve as that text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace ToastHelper
{
    public static class ToastUtils
    {
        /*
         * Builds the toast's XML and shows it. The arguments (may be null) become the toast's launch arguments,
         * text and secondLine are the two lines of text shown.
         * */
        public static void SendToast(IDictionary<string, string> arguments, string text, string secondLine)
        {
            // The pairs are joined as key=value with '&' between them, so {ToastLaunch: 1} gives
            // launch="ToastLaunch=1". An empty dictionary gives launch="", and a null one gives a
            // null attribute, which XElement drops.
            XAttribute launch = arguments == null ? null : new XAttribute("launch", string.Join("&", arguments.Select(a => a.Key + "=" + a.Value)));
            var toast = new XElement("toast", launch,
                new XElement("visual",
                    new XElement("binding", new XAttribute("template", "ToastText02"),
                        new XElement("text", new XAttribute("id", "1"), text),
                        new XElement("text", new XAttribute("id", "2"), secondLine))));

            var toastXml = new XmlDocument();
            // The toast is built with LINQ to XML, but the notifier takes a Windows.Data.Xml.Dom
            // document. It is therefore turned into unindented text and loaded from that string.
            toastXml.LoadXml(toast.ToString(SaveOptions.DisableFormatting));
            ToastNotificationManager.CreateToastNotifier().Show(new ToastNotification(toastXml));
        }

        public static string GetUpdateAvailableToastText()
        {
            return "Updates are available for Sense services. Tap to get them.";
        }

        public static string GetLocationChangedToastText()
        {
            return "Location access has changed. Some Sense features depend on your location.";
        }

        public static string GetLearnMoreToastText()
        {
            return "Sense has been updated. Tap to learn more.";
        }
    }
}
