using System;
using System.Globalization;
using Windows.Devices.Geolocation;
using Windows.Storage;
using Instrumentation;

namespace LocationCrowdsourcing
{
    /// <summary>
    /// Meters the power that location crowdsourcing uses: the location fixes of a day.
    /// </summary>
    public static class DevicePowerHelper
    {
        private const string PowerUsageMetricsDaySettingName = "PowerUsageMetricsDay";

        private const string LocationFixCountSettingName = "PowerUsageLocationFixCount";

        /// <summary>
        /// On the first run of a new day, traces the finished day's count and starts the count again.
        /// </summary>
        public static void CheckForPowerUsageMetricsReset()
        {
            var settings = ApplicationData.Current.LocalSettings.Values;
            var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var metricsDay = settings[PowerUsageMetricsDaySettingName] as string;
            if (metricsDay == today)
            {
                return;
            }

            if (metricsDay != null)
            {
                MapsEventSource.Log.TracePowerUsageMetrics(metricsDay, settings[LocationFixCountSettingName] as int? ?? 0);
            }

            settings[PowerUsageMetricsDaySettingName] = today;
            settings[LocationFixCountSettingName] = 0;
        }

        // Every fix that these classes take is taken and counted here.
        internal static Geoposition TakeLocationFix()
        {
            var settings = ApplicationData.Current.LocalSettings.Values;
            settings[LocationFixCountSettingName] = (settings[LocationFixCountSettingName] as int? ?? 0) + 1;
            return new Geolocator().GetGeopositionAsync().GetAwaiter().GetResult();
        }
    }
}
