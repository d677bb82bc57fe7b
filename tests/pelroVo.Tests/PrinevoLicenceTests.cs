/*
 * Checks that each of the twelve listed PRINEVO constructors throws UnauthorizedAccessException. A
 * table keyed by a readable label maps each case to a factory delegate. The theory receives a
 * label, looks up its delegate and passes it to Assert.Throws, which runs it.
 */
using System;
using System.Collections.Generic;
using PRINEVO.DASH;
using PRINEVO.File.ISO;
using PRINEVO.Network;
using PRINEVO.RTMP;
using Xunit;

namespace pelroVo.Tests
{
    // Every public media object of the four PRINEVO parts checks the licence in its constructor;
    // the licence server's stand-in refuses every check.
    public class PrinevoLicenceTests
    {
        /// <summary>
        /// The keys must match the InlineData strings exactly. A label missing here makes the
        /// indexer throw KeyNotFoundException, so that case fails instead of passing.
        /// </summary>
        static readonly Dictionary<string, Func<object>> Jobs = new Dictionary<string, Func<object>>
        {
            ["IsoSink()"] = () => new IsoSink(),
            ["IsoSink(ParsingParameters)"] = () => new IsoSink(new ParsingParameters { UseSegments = true }),
            ["IsoSource()"] = () => new IsoSource(),
            ["StreamingServer()"] = () => new StreamingServer(),
            ["RtmpPublisherSink()"] = () => new RtmpPublisherSink(),
            ["RtmpClientSource()"] = () => new RtmpClientSource(),
            ["WebRtcSignalingServer(ports)"] = () => new WebRtcSignalingServer(8080, 0, "/webrtc", ""),
            ["WebRtcSignalingServer(HttpServer)"] = () => new WebRtcSignalingServer(new HttpServer(8080, 0), "/webrtc", ""),
            ["WebRtcNativeSink()"] = () => new WebRtcNativeSink(),
            ["DashServer(ports)"] = () => new DashServer(8080, 0, "/dash"),
            ["DashServer(HttpServer)"] = () => new DashServer(new HttpServer(8080, 0), "/dash"),
            ["DashServerSink()"] = () => new DashServerSink(),
        };

        [Theory]
        [InlineData("IsoSink()")]
        [InlineData("IsoSink(ParsingParameters)")]
        [InlineData("IsoSource()")]
        [InlineData("StreamingServer()")]
        [InlineData("RtmpPublisherSink()")]
        [InlineData("RtmpClientSource()")]
        [InlineData("WebRtcSignalingServer(ports)")]
        [InlineData("WebRtcSignalingServer(HttpServer)")]
        [InlineData("WebRtcNativeSink()")]
        [InlineData("DashServer(ports)")]
        [InlineData("DashServer(HttpServer)")]
        [InlineData("DashServerSink()")]
        public void Construction_is_refused_by_the_licence_check(string job)
        {
            // Assert.Throws requires exactly UnauthorizedAccessException. A derived exception
            // type, or a constructor that returns normally, fails the case.
            Assert.Throws<UnauthorizedAccessException>(Jobs[job]);
        }
    }
}
