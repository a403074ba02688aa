/*
 * Shows a point's coordinates on the app's medium tile, or clears the tile.
 */
using System.Globalization;
using Windows.Data.Xml.Dom;
using Windows.Devices.Geolocation;
using Windows.UI.Notifications;

namespace BackgroundTasks
{
    public static class LiveTile
    {
        public static void SendTileUpdate(Geopoint point)
        {
            var tileXml = new XmlDocument();
            // Invariant culture and F5 keep a dot and five decimals in any locale, so 47.6205,
            // -122.3493 becomes "47.62050, -122.34930".
            tileXml.LoadXml(string.Format(
                CultureInfo.InvariantCulture,
                "<tile><visual><binding template=\"TileMedium\"><text>{0:F5}, {1:F5}</text></binding></visual></tile>",
                point.Position.Latitude,
                point.Position.Longitude));
            TileUpdateManager.CreateTileUpdaterForApplication().Update(new TileNotification(tileXml));
        }

        public static void ClearTile()
        {
            TileUpdateManager.CreateTileUpdaterForApplication().Clear();
        }
    }
}
