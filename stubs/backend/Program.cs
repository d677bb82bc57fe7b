// Console entry of the backend stand-in (see Backend.cs): mono pelroVo.StubBackend.exe [port] [data file]
using System;
using System.IO;
using System.Threading;

namespace pelroVo.StubBackend
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8750;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend.data.json");
            var backend = new Backend();
            backend.Start(port, data);
            Console.WriteLine("export PELROVO_API_BASE_URL=" + backend.Api_Url);
            Console.WriteLine("export PELROVO_VIDEO_HOST_URL=" + backend.Video_Host_Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
