/*
 * Names handler vendor codes; zero marks an unspecified vendor.
 */
namespace PRINEVO.File.ISO
{
    internal enum HandlerVendor : uint
    {
        Unspecified = 0,
        Apple = 0x6170706C,
    }
}
