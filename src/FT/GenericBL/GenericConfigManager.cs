/*
 * Reads the WEBADMIN_CONN_STRING connection string from configuration each time it is accessed; if
 * the entry is missing, the read throws.
 */
using System.Configuration;

namespace FT.GenericBL
{
    public static class GenericConfigManager
    {
        public static string WEBADMIN_CONN_STRING { get { return ConfigurationManager.ConnectionStrings["WEBADMIN_CONN_STRING"].ConnectionString; } }
    }
}
