// Stand-in for the Start screen's tile, a host that can't be had on Linux, with the system's side
// (ContentOnShow); Windows' XmlDocument is handed on to System.Xml.
namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument : System.Xml.XmlDocument
    {
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public sealed class TileNotification
    {
        public TileNotification(XmlDocument content)
        {
            this.Content = content;
        }

        public XmlDocument Content { get; }
    }

    public sealed class TileUpdater
    {
        public static XmlDocument ContentOnShow { get; private set; }

        public void Update(TileNotification notification)
        {
            ContentOnShow = notification.Content;
        }

        public void Clear()
        {
            ContentOnShow = null;
        }
    }

    public static class TileUpdateManager
    {
        public static TileUpdater CreateTileUpdaterForApplication()
        {
            return new TileUpdater();
        }
    }
}
