/*
 * Serves static files from the www folder beside the executing assembly for any path that no other
 * handler claims, and keeps small files in an in-memory byte cache. On first use HandleGetRequest
 * sets up the cache and the base path. It then maps the URL to a full path, sets the content type
 * from the extension, and answers from the cache, from disk through CacheAndWriteFile, or with a
 * 404 text. The size limit is read once from the configuration and governs both reading from and
 * storing into the cache.
 */
using Elmerio.Galrodex.Model;
using NLog;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web;

namespace Elmerio.Galrodex.Web.Handlers
{
    [Export(typeof(IHttpRequestHandler))]
    public class FileRequestHandler : DatabaseHttpRequestHandlerBase
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private static string basePath;

        /// <summary>
        /// Keyed by full file path; entries are never removed, so a file changed on disk keeps
        /// being served from its cached bytes.
        /// </summary>
        private ConcurrentDictionary<string, byte[]> cache;

        /// <summary>
        /// Stays -1 until the first request loads the configured value; a value of zero or less
        /// turns caching off for both reading and storing.
        /// </summary>
        private int cacheMaxFileSize = -1;

        private static Dictionary<string, string> contentTypes = new Dictionary<string, string>
        {
                    { ".js", "text/javascript" },
                    { ".html", "text/html" },
                    { ".htm", "text/html" },
                    { ".css", "text/css" },
                    { ".py",  "text/plain" },
                    { ".log",  "text/plain" },
                    { ".bmp", "image/bmp" },
                    { ".jpg", "image/jpeg" },
                    { ".png", "image/png" },
                    { ".txt", "text/plain " },
                    { ".gif", "image/gif" }
        };

        public FileRequestHandler()
            : base("*")
        {

        }

        public override void HandleGetRequest(HttpListenerContext context)
        {
            if (cache == null)
            {
                cache = new ConcurrentDictionary<string, byte[]>();
                cacheMaxFileSize = Database.QueryConfiguration().WebServerFileCacheMaxSize;
            }

            if (string.IsNullOrEmpty(basePath))
                basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            var absPath = context.Request.Url.AbsolutePath;
            if (absPath == "/")
                absPath = "/index.html";

            // The request path is decoded before it is joined to the www folder, and a path that
            // leaves that folder is answered as not found.
            string www = Path.GetFullPath(basePath + "/www/");
            string file = Path.GetFullPath(www + HttpUtility.UrlDecode(absPath));

            context.Response.ContentType = GetContentTypeForFile(file);

            // Cache entries only come from CacheAndWriteFile, which runs after the folder and
            // existence check, so a hit can skip both.
            if (cacheMaxFileSize > 0 && cache.ContainsKey(file))
            {
                WriteResponse(context, cache[file]);
            }
            else
            {
                if (file.StartsWith(www) && File.Exists(file))
                {
                    CacheAndWriteFile(context, file);
                }
                else
                {
                    using (var writer = new StreamWriter(context.Response.OutputStream))
                    {
                        context.Response.StatusCode = 404;
                        writer.Write("404 FILE NOT FOUND");
                    }
                }
            }
        }

        private void CacheAndWriteFile(HttpListenerContext context, string filename)
        {
            var data = File.ReadAllBytes(filename);
            // The comparison is strict: with a limit of 1000, a 999-byte file is cached and a
            // 1000-byte file is read from disk on every request.
            if (data.Length < cacheMaxFileSize)
            {
                if (logger.IsTraceEnabled)
                    logger.Trace("Caching file '{0}'", filename);
                cache[filename] = data;
            }

            WriteResponse(context, data);
        }

        private void WriteResponse(HttpListenerContext context, byte[] data)
        {
            context.Response.OutputStream.Write(data, 0, data.Length);
        }

        private static string GetContentTypeForFile(string filename)
        {
            var ext = Path.GetExtension(filename);
            // The lookup is case-sensitive, so 'photo.JPG' is sent as application/octet-stream.
            if (!contentTypes.ContainsKey(ext))
                return "application/octet-stream";
            return contentTypes[ext];
        }
    }
}
