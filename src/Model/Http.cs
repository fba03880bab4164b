/*
 * JSON response shapes for the router, version and Douyin callback HTTP endpoints; VersionInfo,
 * unlike them, is an Entity with Version and Url as properties.
 */
using System.Collections.Generic;

namespace ET.Server
{
    public class HttpGetRouterResponse
    {
        public List<string> Realms;
        public List<string> Routers;
    }

    public class HttpGetVersionResponse
    {
        public int Version;
        public string Url;
    }

    /// <summary>The app's version record, kept in zone 1's database.</summary>
    public class VersionInfo : Entity
    {
        public int Version { get; set; }
        public string Url { get; set; }
    }

    public class HttpDouyinApiCallbackResponse
    {
        public int Error;
        public string Message;
    }
}
