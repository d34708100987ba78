// Stand-in for the Jotunn library: its GUID, the network compatibility attribute and the
// configuration manager's attributes. Jotunn's server sync of admin-only settings is not rebuilt.
namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

// Tags a setting for the configuration manager; IsAdminOnly marks a rule the server sets.
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}
