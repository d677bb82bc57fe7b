/*
 * Names one 32-bit extension type code for matching values read as uint.
 */
namespace PRINEVO.File.ISO
{
    internal enum ExtensionType : uint
    {
        FDItem = 0x6664656C,
    }
}
