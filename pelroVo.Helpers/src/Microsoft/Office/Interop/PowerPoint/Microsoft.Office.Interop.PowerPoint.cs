/*
 * Declares the slice of PowerPoint's COM object model the program reaches: creating the
 * application, opening presentations, running and closing slide shows, reading the current show
 * position, quitting, and receiving close and slide-show events. Each ComImport interface carrying
 * TypeIdentifier and a Guid is treated as equivalent to PowerPoint's own interface, so objects
 * pass between them without conversion. Calls go from Application.Presentations.Open to a
 * Presentation, then through SlideShowSettings.Run to a SlideShowWindow, whose View gives
 * CurrentShowPosition. Members must sit at PowerPoint's vtable slots, which the _VtblGap
 * placeholders keep.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>
    /// Event handler signatures; each receives the COM object the event concerns, marshalled as an
    /// interface pointer.
    /// </summary>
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
        /// <summary>
        /// Reserves eight vtable slots so Open lands at PowerPoint's position; each _VtblGap name
        /// ends in its slot count, and removing or resizing one shifts every later member.
        /// </summary>
        void _VtblGap1_8();

        /// <summary>
        /// Returns the opened presentation; a failure PowerPoint reports arrives as an exception
        /// rather than as null.
        /// </summary>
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
        void _VtblGap1_2();

        /// <summary>
        /// Reached from SlideShowSettings.Run; View leads to the show's current position.
        /// </summary>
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
        void _VtblGap1_2();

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
        void _VtblGap1_10();

        /// <summary>
        /// Starts the presentation's slide show and returns its window.
        /// </summary>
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
        void _VtblGap1_30();

        /// <summary>
        /// Read through SlideShowWindow.View; its slot follows the 30-slot gap above.
        /// </summary>
        [DispId(2027)]
        int CurrentShowPosition
        {
            [DispId(2027)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }

    /// <summary>
    /// Declares no members, so it adds no slots; the gaps in Presentations and SlideShowWindows
    /// must cover every slot before their own members.
    /// </summary>
    [TypeIdentifier]
    [Guid("91493450-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public interface Collection
    {
    }

    [TypeIdentifier]
    [Guid("9149349D-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public interface _Presentation
    {
        /// <summary>
        /// Skips 14 slots to reach SlideShowSettings; Close follows after another 25.
        /// </summary>
        void _VtblGap1_14();

        [DispId(2015)]
        SlideShowSettings SlideShowSettings
        {
            [DispId(2015)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        void _VtblGap2_25();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2039)]
        void Close();
    }

    /// <summary>
    /// Shares _Presentation's Guid and adds nothing, so it is the same COM interface under the name
    /// used by Open and the event handlers.
    /// </summary>
    [TypeIdentifier]
    [Guid("9149349D-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public interface Presentation : _Presentation
    {
    }

    /// <summary>
    /// Methods reached on the application object; Application joins this with the event interface
    /// and carries the same Guid.
    /// </summary>
    [TypeIdentifier]
    [Guid("91493442-5A91-11CF-8700-00AA0060263B")]
    [DefaultMember("Name")]
    [ComImport]
    public interface _Application
    {
        [DispId(2001)]
        Presentations Presentations
        {
            [DispId(2001)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        void _VtblGap1_4();

        [DispId(2006)]
        SlideShowWindows SlideShowWindows
        {
            [DispId(2006)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        void _VtblGap2_16();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2021)]
        void Quit();

        void _VtblGap3_13();

        /// <summary>
        /// The getter and setter each occupy one slot, getter first; swapping them would call the
        /// wrong one.
        /// </summary>
        [DispId(2030)]
        Microsoft.Office.Core.MsoTriState Visible
        {
            [DispId(2030)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(2030)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            set;
        }

        void _VtblGap4_2();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2033)]
        void Activate();
    }

    /// <summary>
    /// Dispatch-only source interface: events arrive by DispId through IDispatch, so DispIds 2004,
    /// 2013, 2014 and 2031 are what must match PowerPoint.
    /// </summary>
    [TypeIdentifier]
    [Guid("914934C2-5A91-11CF-8700-00AA0060263B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface EApplication
    {
        void _VtblGap1_3();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2004)]
        void PresentationClose([In][MarshalAs(UnmanagedType.Interface)] Presentation Pres);

        void _VtblGap2_8();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2013)]
        void SlideShowNextSlide([In][MarshalAs(UnmanagedType.Interface)] SlideShowWindow Wn);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2014)]
        void SlideShowEnd([In][MarshalAs(UnmanagedType.Interface)] Presentation Pres);

        void _VtblGap3_16();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2031)]
        void PresentationCloseFinal([In][MarshalAs(UnmanagedType.Interface)] Presentation Pres);
    }

    // C# source can't mark it [ComImport] without a Guid, so it is a plain (non-equivalent) interface
    [ComEventInterface(typeof(EApplication), typeof(EApplication))]
    public interface EApplication_Event
    {
        void _VtblGap1_6();

        /// <summary>
        /// Handlers added to these events are tied to the same-named EApplication members through
        /// the ComEventInterface attribute.
        /// </summary>
        event EApplication_PresentationCloseEventHandler PresentationClose;

        void _VtblGap2_16();

        event EApplication_SlideShowNextSlideEventHandler SlideShowNextSlide;

        event EApplication_SlideShowEndEventHandler SlideShowEnd;

        void _VtblGap3_32();

        event EApplication_PresentationCloseFinalEventHandler PresentationCloseFinal;
    }

    // The embedded copy names no coclass ([CoClass(typeof(object))]): from source, "new Application()"
    // needs the PowerPoint.Application coclass itself.
    [TypeIdentifier]
    [Guid("91493442-5A91-11CF-8700-00AA0060263B")]
    [CoClass(typeof(ApplicationClass))]
    [ComImport]
    public interface Application : _Application, EApplication_Event
    {
    }

    /// <summary>
    /// Its Guid is the class id used to create PowerPoint when code writes new Application(); the
    /// class itself stays empty.
    /// </summary>
    [Guid("91493441-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public class ApplicationClass
    {
    }
}
