// Stands in for the Apewer library: Apewer.Web.StaticController, serving the program's Web folder.
using System;
using System.IO;

namespace Apewer.Web
{

    /// <summary>从程序目录的 Web 文件夹提供 GET 请求的文件；不存在时为 404。</summary>
    public class StaticController : ApiController
    {

        internal protected override void Default()
        {
            var root = Path.GetFullPath(Path.Combine(RuntimeUtility.ApplicationPath, "Web"));
            var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(Request.Path).TrimStart('/')));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                Response.Status = 404;
                return;
            }
            Response.Binary = File.ReadAllBytes(path);
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": case ".htm": Response.ContentType = "text/html; charset=utf-8"; break;
                case ".js": Response.ContentType = "application/javascript; charset=utf-8"; break;
                case ".css": Response.ContentType = "text/css; charset=utf-8"; break;
                default: Response.ContentType = "application/octet-stream"; break;
            }
        }

    }

}
