// Stand-in for the app's local settings on Windows, a host that can't be had on Linux: in memory.
using System.Collections.Generic;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        public ApplicationDataContainerSettings Values { get; } = new ApplicationDataContainerSettings();
    }

    public sealed class ApplicationDataContainerSettings : Dictionary<string, object>
    {
        // A missing key reads as null, as on Windows.
        public new object this[string key]
        {
            get { return this.TryGetValue(key, out var value) ? value : null; }
            set { base[key] = value; }
        }
    }
}
