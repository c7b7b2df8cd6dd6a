/*
 * Lets the browser start downloads by asking the user where to save, with the suggested file name
 * filled in; progress updates are ignored.
 */
using CefSharp;

namespace Evvebex.LWeb.LWeb802
{
    class DownloadHandler : IDownloadHandler
    {
        public void OnBeforeDownload(IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            //no callback was provided so just return
            if (callback.IsDisposed)
                return;

            // The using block disposes the callback once the choice has been handed back.
            using (callback)
            {
                //show the dialog
                callback.Continue(downloadItem.SuggestedFileName, showDialog: true);
            }
        }

        public void OnDownloadUpdated(IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {

        }
    }
}
