/*
 * Names the 32-bit brand codes the reader recognises, so a brand read as an unsigned integer can
 * be matched against a member.
 */
namespace PRINEVO.File.ISO
{
    internal enum Brand : uint
    {
        Mp41 = 0x6D703431,
        Mp42 = 0x6D703432,
        Isom = 0x69736F6D,
        Iso2 = 0x69736F32,
        Iso3 = 0x69736F33,
        Iso4 = 0x69736F34,
        Iso5 = 0x69736F35,
        Iso6 = 0x69736F36,
        Iso7 = 0x69736F37,
        Iso8 = 0x69736F38,
        Iso9 = 0x69736F39,
        Avc1 = 0x61766331,
        Mp71 = 0x6D703731,
    }
}
