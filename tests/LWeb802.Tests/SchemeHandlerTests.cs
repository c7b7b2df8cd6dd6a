using System.IO;
using System.Linq;
using System.Text;
using CefSharp;
using Evvebex.LWeb.LWeb802;
using Evvebex.LWeb.Shared.Appl;
using Xunit;

namespace LWeb802.Tests
{
    public class SchemeHandlerTests
    {
        class Request : IRequest
        {
            public string Url { get; set; }
        }

        class Response : IResponse
        {
            public int StatusCode { get; set; }
            public string StatusText { get; set; }
            public string MimeType { get; set; }
        }

        class Callback : ICallback
        {
            public bool continued;
            public void Continue() { continued = true; }
            public void Dispose() { }
        }

        [Fact]
        public void servesWwwFilesBesideTheLibraryOnly()
        {
            string www = Path.Combine(Presenter.getLibDir(), "www");
            string outside = Path.Combine(Presenter.getLibDir(), "outside.html");
            byte[] page = Encoding.UTF8.GetBytes("<html><body>LWEB</body></html>");
            Directory.CreateDirectory(www);
            File.WriteAllBytes(Path.Combine(www, "index.html"), page);
            File.WriteAllBytes(outside, page);
            try
            {
                // Browser, frame and request are passed as null, so the handler must not need them
                // when it is created.
                IResourceHandler h = new CefSharpSchemeHandlerFactory().Create(null, null, "lwebapp", null);
                var cb = new Callback();
                // An empty path after app/ serves index.html, and Continue tells the caller that
                // the response is ready.
                Assert.True(h.ProcessRequest(new Request { Url = "lwebapp://app/" }, cb));
                Assert.True(cb.continued);
                var resp = new Response();
                long length;
                string redirect;
                h.GetResponseHeaders(resp, out length, out redirect);
                Assert.Equal(page.Length, length);
                Assert.Equal(200, resp.StatusCode);
                Assert.Equal("text/html", resp.MimeType);
                // 256 bytes is more than the page, so one read returns all of it; this
                // MemoryStream has a fixed size and cannot grow.
                var data = new MemoryStream(new byte[256]);
                int read;
                Assert.True(h.ReadResponse(data, out read, cb));
                Assert.Equal(page, data.ToArray().Take(read));
                // The handler writes at the stream's position and advances it by exactly the bytes
                // it reports.
                Assert.Equal(read, data.Position);

                // an absolute path leaves www
                h = new CefSharpSchemeHandlerFactory().Create(null, null, "lwebapp", null);
                cb = new Callback();
                // outside is an absolute path, so the URL reaches a file outside www and must be
                // refused without calling Continue.
                Assert.False(h.ProcessRequest(new Request { Url = "lwebapp://app/" + outside }, cb));
                Assert.False(cb.continued);
                // After a refused request ReadResponse gives no data.
                Assert.False(h.ReadResponse(new MemoryStream(new byte[256]), out read, cb));
                Assert.Equal(0, read);
            }
            finally
            {
                Directory.Delete(www, true);
                File.Delete(outside);
            }
        }
    }
}
