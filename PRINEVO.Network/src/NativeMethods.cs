/*
 * Declares platform-invoke bindings to a native WebRTC library that ships as separate 32-bit and
 * 64-bit DLLs, plus the Windows loader and Media Foundation startup calls. Each WebRTC entry point
 * is declared twice with the same signature, once per DLL, and a public static wrapper picks the
 * copy that matches the process bitness, so callers use one name on either platform. Every wrapper
 * returns the native status as the Result enum unchanged, with no checking or retrying.
 * CreateChannel takes an Int32 instance by reference, and the per-channel functions take an Int32
 * instance as their first argument, with peers addressed by an Int64 id within it.
 */
using System;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace PRINEVO.Network
{
    /// <summary>
    /// Holds no state; its members are static externs, static wrappers and the shared Result and
    /// callback types.
    /// </summary>
    internal class NativeMethods
    {
        
        /// <summary>
        /// Calls the Windows loader directly with the given path; the loader returns IntPtr.Zero
        /// when the library cannot be loaded.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllPath);
        /// <summary>
        /// Media Foundation startup; the int is an HRESULT, where zero means success and a negative
        /// value means failure, and version and flags are passed through as given.
        /// </summary>
        [DllImport("mfplat.dll")] public static extern int MFStartup(int version, int flags);
        /// <summary>
        /// Each successful MFStartup is expected to be balanced by one MFShutdown, which also
        /// returns an HRESULT.
        /// </summary>
        [DllImport("mfplat.dll")] public static extern int MFShutdown();

        /// <summary>
        /// The 32-bit declarations are private and reached only through the wrappers, which call
        /// them when Environment.Is64BitProcess is false; the ICE server string is marshaled as a
        /// null-terminated UTF-16 pointer that is valid only for the duration of the call.
        /// </summary>
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "Initialize", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcInitialize32([In] Int32 expectedConnectionCount, [In][MarshalAs(UnmanagedType.LPWStr)] string iceServers);
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "Uninitialize", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcUninitialize32();
        /// <summary>
        /// All three arguments are in/out by reference, so the native side can fill in a buffer
        /// pointer, its size and an id.
        /// </summary>
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "GetBuffer", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcGetBuffer32([In, Out] ref IntPtr buffer, [In, Out] ref Int32 bufferSize, [In, Out] ref Int32 bufferId);
        /// <summary>
        /// The delegate is marshaled as a raw function pointer, which the garbage collector does
        /// not track, so the caller must keep the delegate object reachable for as long as the
        /// native library may invoke it.
        /// </summary>
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "RegisterCallback", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcRegisterCallback32([In][MarshalAs(UnmanagedType.FunctionPtr)] NewMessageCallback callback);
        /// <summary>
        /// instance is passed by reference in both directions, so the native call may replace the
        /// value in the caller's variable.
        /// </summary>
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "CreateChannel", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcCreateChannel32([In][Out] ref Int32 instance);
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "AddMediaType", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcAddMediaType32([In] Int32 instance, [In] Int32 streamIndex, [In] Int32 contentType, [In][MarshalAs(UnmanagedType.LPWStr)] string mediaType);
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "Start", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcStart32([In] Int32 instance);
        /// <summary>
        /// dts and pts are forwarded as 64-bit values without conversion, and keyframe uses the
        /// default bool marshaling, a four-byte Win32 BOOL.
        /// </summary>
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "PushMedia", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcPushMedia32([In] Int32 instance, [In] Int32 streamIndex, [In] Int32 bufferId, [In] Int32 actualBufferSize, [In] Int64 dts, [In] Int64 pts, [In] bool keyframe);
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "AddPeer", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcAddPeer32([In] Int32 instance, [In] Int64 peerId);
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "DeletePeer", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcDeletePeer32([In] Int32 instance, [In] Int64 peerId);
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "ProcessPeerMessage", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcProcessPeerMessage32([In] Int32 instance, [In] Int64 peerId, [In][MarshalAs(UnmanagedType.LPWStr)] string message);
        [DllImport("PRINEVO.WebRTC.Native32.dll", EntryPoint = "Close", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcClose32([In] Int32 instance);


        /// <summary>
        /// Mirrors the 32-bit set entry for entry against the 64-bit DLL; because platform invoke
        /// resolves a library on the first call to a declared method, only the DLL that matches the
        /// running process needs to be loadable.
        /// </summary>
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "Initialize", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcInitialize64([In] Int32 expectedConnectionCount, [In][MarshalAs(UnmanagedType.LPWStr)] string iceServers);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "Uninitialize", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcUninitialize64();
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "GetBuffer", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcGetBuffer64([In, Out] ref IntPtr buffer, [In, Out] ref Int32 bufferSize, [In, Out] ref Int32 bufferId);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "RegisterCallback", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcRegisterCallback64([In][MarshalAs(UnmanagedType.FunctionPtr)] NewMessageCallback callback);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "CreateChannel", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcCreateChannel64([In][Out] ref Int32 instance);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "AddMediaType", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcAddMediaType64([In] Int32 instance, [In] Int32 streamIndex, [In] Int32 contentType, [In][MarshalAs(UnmanagedType.LPWStr)] string mediaType);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "Start", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcStart64([In] Int32 instance);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "PushMedia", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcPushMedia64([In] Int32 instance, [In] Int32 streamIndex, [In] Int32 bufferId, [In] Int32 actualBufferSize, [In] Int64 dts, [In] Int64 pts, [In] bool keyframe);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "AddPeer", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcAddPeer64([In] Int32 instance, [In] Int64 peerId);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "DeletePeer", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcDeletePeer64([In] Int32 instance, [In] Int64 peerId);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "ProcessPeerMessage", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcProcessPeerMessage64([In] Int32 instance, [In] Int64 peerId, [In][MarshalAs(UnmanagedType.LPWStr)] string message);
        [DllImport("PRINEVO.WebRTC.Native64.dll", EntryPoint = "Close", CallingConvention = CallingConvention.Cdecl)]
        static extern Result WebRtcClose64([In] Int32 instance);
        


        #region Static interop calls

        /// <summary>
        /// Each wrapper below follows this pattern: one bitness test per call, then a direct
        /// forward of the arguments and of the native Result.
        /// </summary>
        public static Result WebRtcInitialize(Int32 expectedConnectionCount, string iceServers)
        {
            // Environment.Is64BitProcess reflects the running process, not the operating system,
            // so a 32-bit process on 64-bit Windows takes the 32-bit branch.
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcInitialize32(expectedConnectionCount, iceServers);
            }
            else
            {
                return WebRtcInitialize64(expectedConnectionCount, iceServers);
            }
        }

        public static Result WebRtcUninitialize()
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcUninitialize32();
            }
            else
            {
                return WebRtcUninitialize64();
            }
        }

        /// <summary>
        /// The arguments are forwarded as refs, so whatever the native side writes to buffer,
        /// bufferSize and bufferId reaches the caller's variables.
        /// </summary>
        public static Result WebRtcGetBuffer(ref IntPtr buffer, ref Int32 bufferSize, ref Int32 bufferId)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcGetBuffer32(ref buffer, ref bufferSize, ref bufferId);
            }
            else
            {
                return WebRtcGetBuffer64(ref buffer, ref bufferSize, ref bufferId);
            }
        }

        /// <summary>
        /// Registration goes to whichever DLL matches the process, and the delegate lifetime rule
        /// above applies to the argument passed here.
        /// </summary>
        public static Result WebRtcRegisterCallback(NewMessageCallback callback)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcRegisterCallback32(callback);
            }
            else
            {
                return WebRtcRegisterCallback64(callback);
            }
        }


        /// <summary>
        /// The caller's instance variable is updated through the ref by whichever DLL handles the
        /// call.
        /// </summary>
        public static Result WebRtcCreateChannel(ref Int32 instance)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcCreateChannel32(ref instance);
            }
            else
            {
                return WebRtcCreateChannel64(ref instance);
            }
        }

        public static Result WebRtcAddMediaType(Int32 instance, Int32 streamIndex, Int32 contentType, string mediaType)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcAddMediaType32(instance, streamIndex, contentType, mediaType);
            }
            else
            {
                return WebRtcAddMediaType64(instance, streamIndex, contentType, mediaType);
            }
        }

        public static Result WebRtcStart(Int32 instance)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcStart32(instance);
            }
            else
            {
                return WebRtcStart64(instance);
            }
        }

        /// <summary>
        /// The buffer is named by bufferId rather than by pointer, and actualBufferSize is passed
        /// separately from the size that GetBuffer reports.
        /// </summary>
        public static Result WebRtcPushMedia(Int32 instance, Int32 streamIndex, Int32 bufferId, Int32 actualBufferSize, Int64 dts, Int64 pts, bool keyframe)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcPushMedia32(instance, streamIndex, bufferId, actualBufferSize, dts, pts, keyframe);
            }
            else
            {
                return WebRtcPushMedia64(instance, streamIndex, bufferId, actualBufferSize, dts, pts, keyframe);
            }
        }

        /// <summary>
        /// The wrappers do not check whether the Int64 peer id is already known within the
        /// instance.
        /// </summary>
        public static Result WebRtcAddPeer(Int32 instance, Int64 peerId)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcAddPeer32(instance, peerId);
            }
            else
            {
                return WebRtcAddPeer64(instance, peerId);
            }
        }

        public static Result WebRtcDeletePeer(Int32 instance, Int64 peerId)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcDeletePeer32(instance, peerId);
            }
            else
            {
                return WebRtcDeletePeer64(instance, peerId);
            }
        }

        /// <summary>
        /// The message is marshaled as UTF-16 for the duration of the call only, so native code
        /// that needs it afterwards must copy it.
        /// </summary>
        public static Result WebRtcProcessPeerMessage(Int32 instance, Int64 peerId, string message)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcProcessPeerMessage32(instance, peerId, message);
            }
            else
            {
                return WebRtcProcessPeerMessage64(instance, peerId, message);
            }
        }

        /// <summary>
        /// Close takes an instance, unlike Uninitialize, which takes none.
        /// </summary>
        public static Result WebRtcClose(Int32 instance)
        {
            if (Environment.Is64BitProcess == false)
            {
                return WebRtcClose32(instance);
            }
            else
            {
                return WebRtcClose64(instance);
            }
        }


        /// <summary>
        /// Members map one to one onto the native int returns, so their order matters: Success is 0
        /// and the rest count up from it, GeneralError 1 through InsufficientBuffer 7, and
        /// inserting or reordering members would misread codes; a native value outside 0 to 7 still
        /// casts to Result, as an unnamed value.
        /// </summary>
        public enum Result : int
        {
            Success = 0,
            GeneralError,
            InstanceNotFound,
            InvalidArgument,
            UnsupportedSource,
            InvalidState,
            Eos,
            InsufficientBuffer
        }

        /// <summary>
        /// Signature the native library uses to call back with messages; it is declared cdecl to
        /// match the registered pointer, and the LPWStr message is converted into a managed string
        /// on entry.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate Result NewMessageCallback(
            Int32 instance,
            Int64 peerId,
            [MarshalAs(UnmanagedType.LPWStr)] string message);

        #endregion

    }
}
