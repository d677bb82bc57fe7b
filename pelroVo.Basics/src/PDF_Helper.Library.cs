/*
 * Wraps one instance of the native PDF library: the constructor loads the library, creates an
 * instance, keeps its ID and registers it for shutdown. Each wrapper forwards that ID with its own
 * arguments to the matching delegate. Once dll is null, that is after a failed load or after
 * ReleaseLibrary, each wrapper returns 0 without calling anything.
 */
using System;

namespace pelroVo.Basics
{
    public partial class PDF_Helper
    {
        private DLL dll;
        private int instanceID;

        public PDF_Helper(string dllFileName)
        {
            dll = new DLL(dllFileName);
            // A library that loaded without the create export is dropped as well, leaving dll null
            // so the object stays usable but inert.
            if (!dll.Loaded || dll.DebenuPDFLibraryCreateLibrary == null)
            {
                dll = null;
                return;
            }
            instanceID = dll.DebenuPDFLibraryCreateLibrary();
            dll.RegisterForShutdown(instanceID);
        }

        public int UnlockKey(string LicenseKey)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryUnlockKey(this.instanceID, LicenseKey);
        }

        public int ReleaseLibrary()
        {
            if (dll == null) return 0;
            // Release ends the registered instances before freeing the library. Clearing dll
            // afterwards turns every later call, a second ReleaseLibrary included, into a plain 0
            // instead of a call into freed code.
            dll.Release();
            dll = null;
            return 1;
        }

        public int DAOpenFileReadOnly(string InputFileName, string Password)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryDAOpenFileReadOnly(this.instanceID, InputFileName, Password);
        }

        public int DAGetPageCount(int FileHandle)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryDAGetPageCount(this.instanceID, FileHandle);
        }

        public int DACloseFile(int FileHandle)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryDACloseFile(this.instanceID, FileHandle);
        }

        public int DAFindPage(int FileHandle, int Page)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryDAFindPage(this.instanceID, FileHandle, Page);
        }

        public int DASetPageMode(int FileHandle, int NewMode)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryDASetPageMode(this.instanceID, FileHandle, NewMode);
        }

        public double DAGetPageWidth(int FileHandle, int PageRef)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryDAGetPageWidth(this.instanceID, FileHandle, PageRef);
        }

        public double DAGetPageHeight(int FileHandle, int PageRef)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryDAGetPageHeight(this.instanceID, FileHandle, PageRef);
        }

        public int DARenderPageToDC(int FileHandle, int PageRef, double DPI, IntPtr DC)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryDARenderPageToDC(this.instanceID, FileHandle, PageRef, DPI, DC);
        }
    }
}
