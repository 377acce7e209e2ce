/*
 * Display hints that Configuration Manager reads, by field name, from entry tags.
 */
namespace SolvoTia
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? IsAdvanced;
        public string DispName;
    }
}
