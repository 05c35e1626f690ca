// Stand-in for the ZenFulcrum Embedded Browser asset's Browser: no page is rendered and no
// JavaScript runs, but LoadURL really fetches the page over HTTP and raises onLoad (with the HTTP
// status) or onFetchError (e.g. no server) on the thread that asked, through its
// SynchronizationContext (the frame loop).
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ZenFulcrum.EmbeddedBrowser
{
    public class Browser : MonoBehaviour
    {
        public enum NewWindowAction
        {
            Ignore,
            NewBrowser
        }

        private string url = "about:blank";
        private int loadId;
        private Action replacer;
        private float replacerPriority;

        public event Action<JSONNode> onLoad;
        public event Action<JSONNode> onFetchError;
        public event Action onNavStateChange;

        public IBrowserUI UIHandler { get; set; }

        public string Url
        {
            get { return url; }
            set { LoadURL(value, false); }
        }

        public void LoadURL(string url, bool force = false)
        {
            int id = ++loadId;
            var context = SynchronizationContext.Current;
            Task.Run(() =>
            {
                int status = 0;
                string error = null;
                try
                {
                    using (var response = WebRequest.Create(url).GetResponse())
                    {
                        status = response is HttpWebResponse http ? (int)http.StatusCode : 200;
                    }
                }
                catch (WebException e) when (e.Response is HttpWebResponse http)
                {
                    status = (int)http.StatusCode;
                    http.Close();
                }
                catch (WebException e)
                {
                    error = e.Status == WebExceptionStatus.ConnectFailure ? "ERR_CONNECTION_REFUSED"
                        : e.Status == WebExceptionStatus.NameResolutionFailure ? "ERR_NAME_NOT_RESOLVED"
                        : e.Status == WebExceptionStatus.Timeout ? "ERR_TIMED_OUT" : "ERR_FAILED";
                }
                catch (Exception)
                {
                    error = "ERR_FAILED";
                }
                Post(context, () => Finish(id, url, status, error));
            });
        }

        /// <summary>
        /// The html argument is ignored and nothing is shown; only onLoad with status 200 follows,
        /// for the given url or about:blank, whereas the Embedded Browser renders the given markup.
        /// </summary>
        public void LoadHTML(string html, string url = null)
        {
            int id = ++loadId;
            var context = SynchronizationContext.Current;
            Post(context, () => Finish(id, url ?? "about:blank", 200, null));
        }

        // Runs the highest-priority replacer queued by the handlers of the current load event.
        public void QueuePageReplacer(Action replacePage, float priority)
        {
            if (replacer == null || priority >= replacerPriority)
            {
                replacer = replacePage;
                replacerPriority = priority;
            }
        }

        // No page opens windows here (no JavaScript runs), so the handler is never asked.
        public void SetNewWindowHandler(NewWindowAction action, INewWindowHandler newWindowHandler)
        {
        }

        /// <summary>
        /// Empty here, so nothing is resized; in the Embedded Browser this sets the size the page
        /// is rendered at.
        /// </summary>
        public void Resize(int width, int height)
        {
        }

        private static void Post(SynchronizationContext context, Action action)
        {
            if (context != null)
            {
                context.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }

        // A load that a later one superseded ends as an aborted fetch, as in the browser.
        private void Finish(int id, string pageUrl, int status, string error)
        {
            var data = new Dictionary<string, object> { { "url", pageUrl } };
            if (id != loadId)
            {
                data["error"] = "ERR_ABORTED";
                Raise(onFetchError, data);
                return;
            }
            url = pageUrl;
            onNavStateChange?.Invoke();
            if (error != null)
            {
                data["error"] = error;
                Raise(onFetchError, data);
            }
            else
            {
                data["status"] = status;
                Raise(onLoad, data);
            }
        }

        private void Raise(Action<JSONNode> handlers, Dictionary<string, object> data)
        {
            replacer = null;
            handlers?.Invoke(new JSONNode(data));
            var replace = replacer;
            replacer = null;
            replace?.Invoke();
        }
    }

    public interface INewWindowHandler
    {
        Browser CreateBrowser(Browser parent);
    }

    public interface IBrowserUI
    {
    }

    // The JSON value that the browser's events carry.
    public class JSONNode
    {
        private readonly object value;

        public JSONNode(object value = null)
        {
            this.value = value;
        }

        public JSONNode this[string key]
        {
            get { return new JSONNode(value is Dictionary<string, object> map && map.TryGetValue(key, out object item) ? item : null); }
        }

        public bool IsNull => value == null;

        public static implicit operator string(JSONNode node) => node.value?.ToString();
        public static implicit operator int(JSONNode node) => Convert.ToInt32(node.value);
        public static implicit operator double(JSONNode node) => Convert.ToDouble(node.value);
        public static implicit operator bool(JSONNode node) => Convert.ToBoolean(node.value);
    }
}
