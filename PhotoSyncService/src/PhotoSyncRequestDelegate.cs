/*
 * Takes each request a listener hands to OnRequest and streams a PUT or POST body into a file in
 * the save path, named by the last segment of the unescaped request path. Every outcome, refusal
 * or failure is answered with a status code and a short UTF-8 text body. A counter is raised
 * around each copy so that getTransferState can report the saves under way.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Kayak.Http;

namespace PhotoSyncService
{
    /// <summary>
    /// Saves each file that a phone sends into the save path, named by the last segment of the
    /// request path.
    /// </summary>
    public class PhotoSyncRequestDelegate : IHttpRequestDelegate
    {
        private string savePath;
        /// <summary>
        /// Changed only with Interlocked around each copy, so overlapping requests keep the count
        /// exact.
        /// </summary>
        private int transfers = 0;

        public PhotoSyncRequestDelegate(string savePath)
        {
            this.savePath = savePath;
        }

        /// <summary>
        /// number of files being received at this moment, 0 when idle
        /// </summary>
        public int getTransferState()
        {
            return this.transfers;
        }

        public void OnRequest(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "PUT" && request.HttpMethod != "POST")
            {
                this.respond(response, 405, "Only PUT and POST are allowed.");
                return;
            }

            // Unescaping comes first, so "/clip%201.mov" gives "clip 1.mov". GetFileName then
            // drops every directory part, so "/..%2F..%2Fx.jpg" gives "x.jpg" in the save path,
            // and "/" gives an empty name.
            string fileName = Path.GetFileName(Uri.UnescapeDataString(request.Url.AbsolutePath));
            if (fileName.Length == 0)
            {
                this.respond(response, 400, "The request path names no file.");
                return;
            }

            if (this.savePath == null)
            {
                this.respond(response, 500, "No receive folder is active.");
                return;
            }

            Interlocked.Increment(ref this.transfers);
            try
            {
                // File.Create replaces an existing file of that name. A directory of that name
                // makes it throw, and the catch answers that with 500.
                using (FileStream file = File.Create(Path.Combine(this.savePath, fileName)))
                {
                    request.InputStream.CopyTo(file);
                }
                this.respond(response, 200, "OK");
            }
            catch (Exception ex)
            {
                this.respond(response, 500, ex.Message);
            }
            finally
            {
                // Kept in finally so that a failed copy still lowers the count.
                Interlocked.Decrement(ref this.transfers);
            }
        }

        private void respond(HttpListenerResponse response, int statusCode, string message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message);
            response.StatusCode = statusCode;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
