/*
 * Forwards PDF operations to the library object held in the dll field, passing this object's
 * instanceID so each call acts on its own library instance. Every method returns 0 without calling
 * anything when dll is null. Otherwise it returns the library's integer result unchanged, so
 * callers can't tell a missing library from a library call that returned 0.
 */
using System;

namespace pelroVo.Basics
{
    public partial class PDF_Helper
    {
        public int Unlocked()
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryUnlocked(this.instanceID);
        }

        public int UpdateAndFlattenFormField(int Index)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryUpdateAndFlattenFormField(this.instanceID, Index);
        }

        public int UpdateAppearanceStream(int Index)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryUpdateAppearanceStream(this.instanceID, Index);
        }

        public int UpdateTrueTypeSubsettedFont(string SubsetChars)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryUpdateTrueTypeSubsettedFont(this.instanceID, SubsetChars);
        }

        public int UseKerning(int Kern)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryUseKerning(this.instanceID, Kern);
        }

        public int UseUnsafeContentStreams(int SafetyLevel)
        {
            if (dll == null) return 0;
            return this.dll.DebenuPDFLibraryUseUnsafeContentStreams(this.instanceID, SafetyLevel);
        }

    }
}
