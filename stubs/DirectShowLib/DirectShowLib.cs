// Stand-in for DirectShowLib (managed DirectShow bindings, not served here). DirectShow is a
// Windows device API: this machine has no DirectShow devices, so no device is listed and the
// graph objects answer E_NOTIMPL. Only the members Device_Helper and Webcam_Settings use.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
    }

    public class DsDevice
    {
        public string Name { get; private set; }
        public IMoniker Mon { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid pCategory)
        {
            return new DsDevice[0];
        }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }
    }

    public struct FilterInfo
    {
        public string achName;
        public IFilterGraph pGraph;
    }

    public struct DsCAUUID
    {
        public int cElems;
        public IntPtr pElems;

        public Guid[] ToGuidArray()
        {
            Guid[] lGuids = new Guid[cElems];
            for (int i = 0; i < cElems; i++)
                lGuids[i] = (Guid)Marshal.PtrToStructure(new IntPtr(pElems.ToInt64() + i * Marshal.SizeOf(typeof(Guid))), typeof(Guid));
            return lGuids;
        }
    }

    public interface IPin { }

    public interface IBaseFilter
    {
        int QueryFilterInfo(out FilterInfo pInfo);
    }

    public interface IFilterGraph { }

    public interface IFilterGraph2 : IFilterGraph
    {
        int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IFilterGraph pfg);
    }

    public interface ISpecifyPropertyPages
    {
        int GetPages(out DsCAUUID pPages);
    }

    public class FilterGraph : IFilterGraph2
    {
        public int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            ppFilter = null;
            return E_NOTIMPL;
        }

        internal const int E_NOTIMPL = unchecked((int)0x80004001);
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        public int SetFiltergraph(IFilterGraph pfg)
        {
            return FilterGraph.E_NOTIMPL;
        }
    }

    public static class DsFindPin
    {
        public static IPin ByCategory(IBaseFilter pFilter, Guid pCategory, int pIndex)
        {
            return null;
        }
    }
}
