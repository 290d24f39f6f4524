/*
 * Wraps WebClient so an asynchronous download is cancelled once no progress has been reported for
 * the timeout window, and each HttpWebRequest it creates gets the same limit. Each GetWebRequest
 * call restarts a one-second polling timer and stamps the last-activity time. Progress events
 * refresh that stamp, the timer callback cancels when the gap grows too large, and the completion
 * event sets a flag and disposes the timer. A pre-resolved IP, when set, replaces the request's
 * host.
 */
using System;
using System.Threading;
using System.Net;
using System.ComponentModel;

namespace Squirrel
{
    class WebClientWithTimeout : WebClient
    {
        bool downloadCompleted = false;
        Timer timeoutTimer;
        DateTime dtLastCheck;
        string ipAddr;

        /// <summary>
        /// In milliseconds, used both as the stall window and as the per-request timeouts.
        /// </summary>
        int downloadTimeout = 60 * 1000; // one minute

        public WebClientWithTimeout(int downloadTimeout = 60 * 1000)
        {
            this.downloadTimeout = downloadTimeout;
            this.DownloadProgressChanged += WebClientWithTimeout_DownloadProgressChanged;
            this.DownloadFileCompleted += WebClientWithTimeout_DownloadFileCompleted;
        }

        ~WebClientWithTimeout()
        {
            this.DownloadProgressChanged -= WebClientWithTimeout_DownloadProgressChanged;
            this.DownloadFileCompleted -= WebClientWithTimeout_DownloadFileCompleted;

            if (timeoutTimer != null)
            {
                timeoutTimer.Dispose();
                timeoutTimer = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            timeoutTimer?.Dispose();
            base.Dispose(disposing);
        }

        private void WebClientWithTimeout_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            dtLastCheck = DateTime.Now;
        }

        private void WebClientWithTimeout_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            downloadCompleted = true;
            // The next request starts a new timer.
            timeoutTimer?.Dispose();
        }

        private void TimerCallback(Object o)
        {
            // A tick that races the completion does nothing.
            if (downloadCompleted) return;

            // With 60000 ms and progress last seen at 0 s, the tick at 61 s is the first past the
            // limit and cancels. Math.Abs makes a backward clock jump count as elapsed time too.
            if (Math.Abs((DateTime.Now - dtLastCheck).TotalMilliseconds) > downloadTimeout)
            {
                this.CancelAsync();
            }

            return;
        }

        private void ResetTimer()
        {
            if (timeoutTimer != null)
            {
                timeoutTimer.Dispose();
                timeoutTimer = null;
            }

            downloadCompleted = false;
            // Starting the stamp here makes the stall window count from request creation, before
            // any progress event arrives.
            dtLastCheck = DateTime.Now;

            // require for rapid fire calls
            timeoutTimer = new System.Threading.Timer(TimerCallback, null, 1000, 1000);
        }

        public void SetHostIPFromDoH(string ipAddr)
        {
            // Kept for every later request on this client, and a null or empty value turns the
            // substitution off.
            this.ipAddr = ipAddr;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            ResetTimer();

            // We may try to short-cut DNS resolution here by replacing the hostname of the address we
            // have to an already-resolved IP address. For more information, reference:
            // https://support.microsoft.com/en-ca/help/823751/error-message-was-received-when-an-https-connection-to-an-iis-6-0-serv
            if (String.IsNullOrEmpty(ipAddr)) {
                // No IP was supplied, so the original address and normal DNS lookup are used.
                var req = base.GetWebRequest(address);
                req.Timeout = downloadTimeout;
                ((HttpWebRequest) req).ReadWriteTimeout = downloadTimeout;
                ((HttpWebRequest) req).ContinueTimeout = downloadTimeout;
                return req;
            }

            var u = new UriBuilder(address);
            u.Host = ipAddr;

            // Only the host is swapped, so the scheme, port, path and query of the address carry
            // over.
            var request = base.GetWebRequest(u.Uri);
            request.Timeout = downloadTimeout;
            ((HttpWebRequest) request).ReadWriteTimeout = downloadTimeout;
            ((HttpWebRequest) request).ContinueTimeout = downloadTimeout;
            ((HttpWebRequest) request).Host = address.Host;
            // The Host header set just above keeps the original name, so the server sees it while
            // the connection goes to the IP.
            return request;
        }
    }
}
