using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Microsoft.Office.Interop.PowerPoint
{
    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.EApplication_PresentationCloseEventHandler")]
    public delegate void EApplication_PresentationCloseEventHandler([In][MarshalAs(UnmanagedType.Interface)] Presentation Pres);

    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.EApplication_PresentationCloseFinalEventHandler")]
    public delegate void EApplication_PresentationCloseFinalEventHandler([In][MarshalAs(UnmanagedType.Interface)] Presentation Pres);

    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.EApplication_SlideShowEndEventHandler")]
    public delegate void EApplication_SlideShowEndEventHandler([In][MarshalAs(UnmanagedType.Interface)] Presentation Pres);

    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.EApplication_SlideShowNextSlideEventHandler")]
    public delegate void EApplication_SlideShowNextSlideEventHandler([In][MarshalAs(UnmanagedType.Interface)] SlideShowWindow Wn);

    [TypeIdentifier]
    [DefaultMember("Item")]
    [Guid("91493462-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public interface Presentations : Collection
    {
        [DispId(2005)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Presentation Open([In][MarshalAs(UnmanagedType.BStr)] string FileName, [In] Microsoft.Office.Core.MsoTriState ReadOnly = Microsoft.Office.Core.MsoTriState.msoFalse, [In] Microsoft.Office.Core.MsoTriState Untitled = Microsoft.Office.Core.MsoTriState.msoFalse, [In] Microsoft.Office.Core.MsoTriState WithWindow = Microsoft.Office.Core.MsoTriState.msoTrue);
    }

    [TypeIdentifier]
    [Guid("91493453-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public interface SlideShowWindow
    {
        [DispId(2003)]
        SlideShowView View
        {
            [DispId(2003)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [TypeIdentifier]
    [DefaultMember("Item")]
    [ComImport]
    [Guid("91493456-5A91-11CF-8700-00AA0060263B")]
    public interface SlideShowWindows : Collection
    {
        [DispId(11)]
        int Count
        {
            [DispId(11)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }

    [TypeIdentifier]
    [Guid("9149345A-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public interface SlideShowSettings
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2008)]
        [return: MarshalAs(UnmanagedType.Interface)]
        SlideShowWindow Run();
    }

    [Guid("91493459-5A91-11CF-8700-00AA0060263B")]
    [TypeIdentifier]
    [ComImport]
    public interface SlideShowView
    {
        [DispId(2027)]
        int CurrentShowPosition
        {
            [DispId(2027)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
}
