using BepInEx.Configuration;

namespace DangerousWaters
{
    /// <summary>
    /// Setting hints that the BepInEx ConfigurationManager reads by field name, if it is installed.
    /// A field left null is ignored.
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// These field names must stay unchanged, because the manager finds them by name.
        /// </summary>
        public bool? IsAdvanced;
        public bool? Browsable;
        public bool? ReadOnly;
        public string Category;
        public int? Order;
    }
}
