/*
 * Holds one shared read-only Guid, Empty, in a static class.
 */
using System;
namespace PRINEVO.File.ISO
{
    static class ExtendedBoxTypes
    {
        public static readonly Guid Empty = new Guid ("00000000-0000-0000-0000-000000000000");
    }
}
