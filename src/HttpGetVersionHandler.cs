/*
 * Answers "/get_version" with the version number and download URL stored in the zone-1 database.
 * If no record with Version above 0 exists, it creates one with version 100 and a fixed URL, saves
 * it, and returns it. Later calls then find that record.
 */
using System.Collections.Generic;
using System.Net;

namespace ET.Server
{
    [HttpHandler(SceneType.Http, "/get_version")]
    public class HttpGetVersionHandler : IHttpHandler
    {
        public async ETTask Handle(Entity domain, HttpListenerContext context)
        {
            List<VersionInfo>? versionInfos = await DBManagerComponent.Instance.GetZoneDB(1).Query<VersionInfo>(d => d.Version > 0);
            VersionInfo info;
            if (versionInfos != null && versionInfos.Count > 0)
            {
                // When several records match, whichever the query returns first is used. No
                // ordering is applied.
                info = versionInfos[0];
            }
            else
            {
                info = new VersionInfo();
                info.Id = IdGenerater.Instance.GenerateId();
                info.Version = 100;
                info.Url = "https://d.apkpure.com/b/APK/com.tencent.tmgp.sgame?version=latest";
                // Saving the default record means the next request reads it instead of creating
                // another one with a new id.
                await DBManagerComponent.Instance.GetZoneDB(1).Save(info);
            }

            HttpGetVersionResponse res = new HttpGetVersionResponse();
            res.Version = info.Version;
            res.Url = info.Url;
            HttpHelper.Response(context, res);

            await ETTask.CompletedTask;
        }
    }
}
