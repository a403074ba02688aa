/*
 * Holds the app's model. The last StandardApp constructed becomes Current, and its AppModel
 * carries the crowdsourcing availability, the opt-in state and the live tile switch, each set by
 * the caller.
 */
using DataTypes;

namespace AppCore
{
    public class StandardApp
    {
        public StandardApp()
        {
            Current = this;
        }

        public static StandardApp Current { get; private set; }

        public AppModel Model { get; } = new AppModel();
    }

    public class AppModel
    {
        public bool IsLocationCrowdsourcingAvailable { get; set; }

        public AppSettings Settings { get; } = new AppSettings();

        public AppConfig Config { get; } = new AppConfig();
    }

    public class AppSettings
    {
        /// <summary>
        /// Stays NotOptedIn until set.
        /// </summary>
        public LocationCrowdsourceState LocationCrowdsourceState { get; set; }
    }

    public class AppConfig
    {
        public FeatureConfig FeatureConfig { get; } = new FeatureConfig();
    }

    public class FeatureConfig
    {
        public bool AppLiveTileEnabled { get; set; }
    }
}
