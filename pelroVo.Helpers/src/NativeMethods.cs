using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace pelroVo.Helpers
{
    public static class NativeMethods
    {
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength, StringBuilder packageFamilyName);

        /// <summary>
        /// A packaged Windows program sees the files it writes under the user's application data in
        /// its private copy (%LOCALAPPDATA%\Packages\[family name]\LocalCache\Roaming\...). Returns that
        /// path for pPath; a program that is not packaged sees pPath itself.
        /// </summary>
        public static string Get_App_Private_Path(string pPath)
        {
            string lFamily_Name;
            try
            {
                int lLength = 0;
                if (GetCurrentPackageFamilyName(ref lLength, null) != ERROR_INSUFFICIENT_BUFFER)
                    return pPath;
                StringBuilder lName = new StringBuilder(lLength);
                if (GetCurrentPackageFamilyName(ref lLength, lName) != 0)
                    return pPath;
                lFamily_Name = lName.ToString();
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Not Windows, or a Windows without packages
                return pPath;
            }

            string lApp_Data = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(pPath).StartsWith(lApp_Data, StringComparison.OrdinalIgnoreCase))
                return pPath;

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", lFamily_Name,
                "LocalCache", "Roaming", Path.GetFullPath(pPath).Substring(lApp_Data.Length));
        }
    }
}
