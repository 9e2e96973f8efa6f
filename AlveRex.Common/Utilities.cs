using System.Configuration;
using System.Web.Configuration;

namespace AlveRex.Common
{
    public static class Utilities
    {
        /// <summary>
        /// Gets the connection string named by the default membership provider of the config in force
        /// </summary>
        public static string GetDefaultMembershipProviderConnectionString()
        {
            MembershipSection membership = (MembershipSection)WebConfigurationManager.GetSection("system.web/membership");
            string connectionStringName = membership.Providers[membership.DefaultProvider].Parameters["connectionStringName"];
            return WebConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
        }
    }
}
