/*
 * Captures the live-detail API response in the embedded browser and publishes the replay URL found
 * in it. TaobaoReplayRequestHandler sends requests whose URL names that API to a
 * TaobaoReplayResourceRequestHandler. That handler installs a TaobaoReplayCefResponseFilter, which
 * passes the body to the browser unchanged while copying it into a memory buffer. When the load
 * completes, the buffer is decoded, unwrapped and parsed, and data.replayUrl is published as a
 * ReplayUrl message. Requests from other initiators publish an empty ReplayUrl.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Newtonsoft.Json.Linq;
using System;
using Xilium.CefGlue;

namespace Ecommerce.Live.Assistant.Business
{
    class TaobaoReplayCefResponseFilter : CefResponseFilter
    {
        private System.IO.Stream responseStream;
        public TaobaoReplayCefResponseFilter(System.IO.Stream stream)
        {
            this.responseStream = stream;
        }

        /// <summary>
        /// A null stream fails the is test, so filtering is declined when the buffer is missing or
        /// not writable.
        /// </summary>
        protected override bool InitFilter()
        {
            return responseStream is System.IO.Stream && responseStream.CanWrite;
        }

        /// <summary>
        /// Each call moves the smaller of the input and output sizes. With 100 bytes in and 64 of
        /// room out, 64 bytes go to both the browser and the buffer.
        /// </summary>
        protected override CefResponseFilterStatus Filter(
            System.IO.UnmanagedMemoryStream dataIn,
            long dataInSize,
            out long dataInRead,
            System.IO.UnmanagedMemoryStream dataOut,
            long dataOutSize,
            out long dataOutWritten)
        {
            // With no input there is nothing to copy, so zero bytes are reported and the filter
            // finishes.
            if (dataIn == null)
            {
                dataInRead = dataOutWritten = 0;
                return CefResponseFilterStatus.Done;
            }

            dataInRead = Math.Min(dataInSize, dataOutSize);
            dataOutWritten = dataInRead;

            //copy tee
            var data = new byte[dataInRead];
            dataIn.Read(data, 0, data.Length);
            dataOut.Write(data, 0, data.Length);
            responseStream.Write(data, 0, data.Length);

            // If input bytes remain unread, the filter asks for another call; otherwise it reports
            // the body as finished.
            if (dataInRead < dataIn.Length)
            {
                return CefResponseFilterStatus.NeedMoreData;
            }
            else
            {
                return CefResponseFilterStatus.Done;
            }
        }
    }


    [Inject(LifetimeType.InstancePerDependency)]
    sealed class TaobaoReplayRequestHandler : CefRequestHandler, IRequestHandler
    {
        private readonly IMessageBus messageBus;
        private readonly ILogger logger;
        private readonly TaobaoReplayResourceRequestHandler handler;

        public TaobaoReplayRequestHandler(IMessageBus messageBus, ILoggerProvider loggerProvider, TaobaoReplayResourceRequestHandler handler)
        {
            this.messageBus = messageBus;
            logger = loggerProvider.GetLogger("TaobaoReplayRequestHandler");
            this.handler = handler;
        }
        protected override CefResourceRequestHandler GetResourceRequestHandler(CefBrowser browser, CefFrame frame, CefRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // Case-insensitive match; the same injected handler instance serves every matching
            // request.
            if (request.Url.ToLower().Contains("mtop.mediaplatform.live.livedetail".ToLower()))
            {
                return this.handler;
            }
            // Other requests whose initiator lacks that host string publish an empty ReplayUrl
            // without waiting. Null is returned so the browser handles them as usual.
            if (!requestInitiator.ToLower().Contains("m.taobao.com"))
            {
                this.messageBus.Publish(new ReplayUrl(string.Empty), syncExecution: false);
            }

            return null;
        }
    }

    [Inject(LifetimeType.InstancePerDependency)]
    class TaobaoReplayResourceRequestHandler : CefResourceRequestHandler
    {
        private readonly IMessageBus messageBus;
        private readonly ILogger logger;

        /// <summary>
        /// Replaced per response by GetResourceResponseFilter, so it holds the body of this
        /// handler's latest filtered response.
        /// </summary>
        private System.IO.MemoryStream memoryStream;

        public TaobaoReplayResourceRequestHandler(IMessageBus messageBus, ILoggerProvider loggerProvider)
        {
            this.messageBus = messageBus;
            logger = loggerProvider.GetLogger("TaobaoReplayResourceRequestHandler");
        }
        protected override CefCookieAccessFilter GetCookieAccessFilter(CefBrowser browser, CefFrame frame, CefRequest request)
        {
            return null;
        }

        protected override void OnResourceLoadComplete(CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response, CefUrlRequestStatus status, long receivedContentLength)
        {
            var uri = new Uri(request.Url).ToString();
            if (uri.ToLower().Contains("mtop.mediaplatform.live.livedetail".ToLower())
                && memoryStream != null)
            {
                try
                {
                    var data = memoryStream.ToArray();
                    string jsonStr = System.Text.Encoding.UTF8.GetString(data);
                    // Strips a JSONP wrapper, e.g. cb({"data":...}) becomes {"data":...}: from the first
                    // "({" to the last "})", so the same pairs inside values stay.
                    if (jsonStr.Contains("({") && jsonStr.Contains("})"))
                    {
                        var index = jsonStr.IndexOf("({");
                        // Start skips the '(' and the length stops at the closing brace. For
                        // cb({"a":1}), index is 2 and the last "})" is at 9, giving Substring(3,
                        // 7), which is {"a":1}.
                        jsonStr = jsonStr.Substring(index + 1, jsonStr.LastIndexOf("})") - index);
                    }

                    var jObject = JObject.Parse(jsonStr);
                    var dataToken = jObject["data"];
                    if (dataToken != null)
                    {
                        // If the data object has no replayUrl, this lookup gives null and ToString
                        // throws; the catch logs it at debug level. An empty URL returns without
                        // publishing.
                        var url = dataToken["replayUrl"].ToString();
                        if (string.IsNullOrEmpty(url)) return;                        
                        this.messageBus.Publish(new ReplayUrl(url), syncExecution: false);

                    }
                }
                catch
                {
                    logger.Debug("回放地址解析失败");
                }
            }
        }

        protected override CefResponseFilter GetResourceResponseFilter(CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response)
        {
            memoryStream = new System.IO.MemoryStream();
            return new TaobaoReplayCefResponseFilter(memoryStream);
        }
    }
}
