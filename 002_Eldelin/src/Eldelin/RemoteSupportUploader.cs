/*
 * Uploads a file to a support URL in three requests: Start sends action=init with the file name,
 * then Finish sends action=starting, with the size when it is known, and finally POSTs the stream
 * with action=upload. Start must complete before Finish; both use the same URL and turn on request
 * tracing when the pushtrace command-line flag is present.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using static Base.EasyHttp;
using Base.IO;
using System.Collections.Generic;
using Base;
using Zalsabex;

namespace Eldelin {
    public class RemoteSupportUploader {
        private string _filename;
        private string _uploadurl;

        public RemoteSupportUploader(string filename, string uploadurl) {
            _filename = filename;
            _uploadurl = uploadurl;
        }

        public async Task Start() {

            // The response is disposed without being read; errors from this request are not caught
            // here and reach the caller.
            using (var rsp = await Base.EasyHttp.QueryAsync(
                Base.EasyHttp.HttpMethod.GET,
                new Params() {
                    Trace = EldelinCommandLine.Get("pushtrace")!=null,
                    Url = _uploadurl,
                    UrlQueryString = new Dictionary<string, string>() {
                        { "action", "init"},
                        { "filename", _filename },
                    },
                }))
            {

            }
        }

        public async Task Finish(Stream stream) {
            // Any failure in either request is logged and swallowed, so the caller cannot tell
            // whether the upload succeeded.
            try {
                var qs = new Dictionary<string, string>() { { "action", "starting" } };
                // The size is sent only for seekable streams, such as a file opened for reading.
                if (stream.CanSeek) qs["size"] = stream.Length.ToString();

                using (var rsp = await EasyHttp.QueryAsync(EasyHttp.HttpMethod.GET, new Params() { Trace = EldelinCommandLine.Get("pushtrace") != null, Url = _uploadurl, UrlQueryString = qs }))
                {
                }

                using (var rsp = await EasyHttp.QueryAsync(
                    EasyHttp.HttpMethod.POST,
                    new Params() {
                        Trace = EldelinCommandLine.Get("pushtrace")!=null,
                        Url = _uploadurl,
                        UrlQueryString = new Dictionary<string, string>() {
                            { "action", "upload" },
                        },
                        Content = ContentFromStream(stream, "application/octet-stream")})) {
                }
            } catch (System.Exception e) {
                Log.WriteError(e.ToString());
            }
        }
    }
}
