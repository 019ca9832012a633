// Stand-in for toasts on the phone's screen (Windows.UI.Notifications, Windows.Data.Xml.Dom): Show prints the
// toast's XML on standard output, one line a toast.
using System;
using System.Xml.Linq;
using Windows.Data.Xml.Dom;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private XDocument document;

        public void LoadXml(string xml)
        {
            document = XDocument.Parse(xml);
        }

        public string GetXml()
        {
            return document.ToString(SaveOptions.DisableFormatting);
        }
    }
}

namespace Windows.UI.Notifications
{
    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier()
        {
            return new ToastNotifier();
        }
    }

    public sealed class ToastNotifier
    {
        public void Show(ToastNotification notification)
        {
            Console.WriteLine(notification.Content.GetXml());
        }
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
    }
}
