// Stand-in for the media SDK's Win32 helper namespaces, which the program imports but uses nothing from.
namespace PRINEVO.Common.Ext.Win32 { static class Win32Anchor { } }
namespace PRINEVO.Common.Ext.Win32.Native { static class NativeAnchor { } }
