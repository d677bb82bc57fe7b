/*
 * Collects integer instance IDs into a private list.
 */
using System.Collections.Generic;
namespace pelroVo.Basics
{
    partial class DLL
    {
        private List<int> shutDownList;

        public void RegisterForShutdown(int instanceID)
        {
            // Duplicate IDs are not filtered, so repeat registrations are stored again.
            shutDownList.Add(instanceID);
        }
    }

}
