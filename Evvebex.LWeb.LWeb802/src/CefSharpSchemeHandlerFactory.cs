/*
 * Hands the browser a new file handler for each request on the scheme named by SchemeName, so no
 * handler state is shared between requests.
 */
using CefSharp;

namespace Evvebex.LWeb.LWeb802
{
    class CefSharpSchemeHandlerFactory : ISchemeHandlerFactory
    {
        public static string SchemeName = "lwebapp";

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            return new CefSharpSchemeHandler();
        }
    }
}
