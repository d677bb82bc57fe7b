/*
 * Loads a native library by file name and binds every public instance delegate field whose name
 * matches an exported function. A field with no such export stays null, so callers test it before
 * invoking. Loaded is false when the load failed or threw. Release first hands each ID in
 * shutDownList to the release delegate and then frees the library, so the instances end while
 * their code is still mapped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace pelroVo.Basics
{
    internal partial class DLL
    {
        private IntPtr hLib = IntPtr.Zero;

        internal bool Loaded => hLib != IntPtr.Zero;

        internal DLL(string dllFileName)
        {
            shutDownList = new List<int>();
            try
            {
                hLib = LoadLibrary(dllFileName);
            }
            catch (Exception ex)
            {
                // No kernel32 (not on Windows): the library stays unloaded
                Log_Helper.Warn("PDF library not loaded: " + dllFileName, ex);
                return;
            }
            if (hLib == IntPtr.Zero)
                return;

            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                IntPtr proc = GetProcAddress(hLib, field.Name);
                if (proc != IntPtr.Zero)
                    field.SetValue(this, Marshal.GetDelegateForFunctionPointer(proc, field.FieldType));
            }
        }

        internal void Release()
        {
            foreach (int instanceID in shutDownList)
                DebenuPDFLibraryReleaseLibrary?.Invoke(instanceID);
            shutDownList.Clear();
            if (hLib != IntPtr.Zero)
                FreeLibrary(hLib);
            hLib = IntPtr.Zero;
        }
    }
}
