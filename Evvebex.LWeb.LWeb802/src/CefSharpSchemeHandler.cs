/*
 * Serves files from the www folder under the application's library directory as responses to a
 * custom browser scheme. ProcessRequest maps the URL path to a file, opens it and takes a MIME
 * type from its extension. GetResponseHeaders then reports status 200 with that type and the
 * file's length, and ReadResponse copies the file into the browser's buffer one buffer-sized chunk
 * per call, closing it at the end. The open stream and the MIME type are instance state carried
 * between these calls, so one instance serves one request, and the calls must come in that order.
 */
using System;
using System.IO;
using CefSharp;
using Evvebex.LWeb.Shared.Appl;

namespace Evvebex.LWeb.LWeb802
{
    class CefSharpSchemeHandler : IResourceHandler
    {
        String wwwDir; // local directory holding the web files
        String mimeType; // MIME type of the requested file
        FileStream stream;

        public CefSharpSchemeHandler()
        {
            wwwDir = Path.Combine(Presenter.getLibDir(), "www");
        }

        bool IResourceHandler.ProcessRequest(IRequest request, ICallback callback)
        {
            Uri uri = new Uri(request.Url);
            string aPath = uri.AbsolutePath;
            try
            {
                // Dropping the leading slash lets Path.Combine treat the rest as relative to
                // wwwDir; an empty path, as for the scheme root, serves index.html.
                aPath = aPath.Substring(1);
                var file = Path.GetFullPath(Path.Combine(wwwDir, string.IsNullOrEmpty(aPath) ? "index.html" : aPath));
                if (isInsideWwwDir(file) && File.Exists(file))
                {
                    stream = File.OpenRead(file);
                    string ext = Path.GetExtension(file);
                    mimeType = ResourceHandler.GetMimeType(ext);
                    callback.Continue();
                    return true;
                }
            }
            catch (Exception)
            {
            }
            // Reached for a missing file, a path outside wwwDir or any exception above; returning
            // false means this handler does not serve the request.
            callback.Dispose();
            return false;
        }

        private bool isInsideWwwDir(string file)
        {
            // The trailing separator makes the prefix test exact, so a sibling folder such as
            // wwwExtra, or a request like /../x that resolves outside, fails.
            string root = Path.GetFullPath(wwwDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return file.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        void IResourceHandler.GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl)
        {
            responseLength = stream == null ? 0 : stream.Length;
            redirectUrl = null;

            response.StatusCode = (int)System.Net.HttpStatusCode.OK;
            response.StatusText = "OK";
            response.MimeType = mimeType;
        }

        bool IResourceHandler.ReadResponse(Stream dataOut, out int bytesRead, ICallback callback)
        {
            callback.Dispose();
            if (stream == null)
            {
                bytesRead = 0;
                return false;
            }

            var buffer = new byte[dataOut.Length];
            bytesRead = stream.Read(buffer, 0, buffer.Length);
            dataOut.Write(buffer, 0, bytesRead);
            if (stream.Position == stream.Length)
            {
                // all sent: release the file
                stream.Close();
                stream = null;
            }
            return bytesRead > 0;
        }

        bool IResourceHandler.CanGetCookie(Cookie cookie)
        {
            return true;
        }

        bool IResourceHandler.CanSetCookie(Cookie cookie)
        {
            return true;
        }

        void IResourceHandler.Cancel()
        {
            if (stream != null)
                stream.Close();
        }
    }
}
