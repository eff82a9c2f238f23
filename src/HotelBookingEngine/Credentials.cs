using System.Collections.Generic;
using System.Linq;

namespace HotelBookingEngine
{
    public static class Credentials
    {
        /// <summary>
        /// Takes user, password and context from the agent's mapping for the supplier code; false when there is none.
        /// </summary>
        public static bool getCredentials(List<AgentSupplierMapping> mappings, ref string userName, ref string password, ref string context, string traceid, string supplierCode, bool flag)
        {
            AgentSupplierMapping mapping = mappings?.FirstOrDefault(m => m.SupplierCode == supplierCode);
            if (mapping == null)
                return false;
            userName = mapping.UserName;
            password = mapping.Password;
            context = mapping.Context;
            return true;
        }
    }
}
