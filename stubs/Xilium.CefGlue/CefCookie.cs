using System;
using System.Linq;
using System.Net;

namespace Xilium.CefGlue
{
    public sealed class CefRequestContext
    {
        private static readonly CefRequestContext Global = new CefRequestContext();

        private readonly CefCookieManager cookieManager = new CefCookieManager();

        private CefRequestContext()
        {
        }

        public static CefRequestContext GetGlobalContext()
        {
            return Global;
        }

        /// <summary>
        /// The store is ready at once, so the callback, if any, runs before this returns.
        /// </summary>
        public CefCookieManager GetCookieManager(CefCompletionCallback callback)
        {
            callback?.OnComplete();
            return cookieManager;
        }
    }

    public abstract class CefCompletionCallback
    {
        protected internal abstract void OnComplete();
    }

    public abstract class CefDeleteCookiesCallback
    {
        protected internal abstract void OnComplete(int numDeleted);
    }

    /// <summary>
    /// The browser's cookie store, with a browser's limits (180 a domain, 3000 in all).
    /// </summary>
    public sealed class CefCookieManager
    {
        private CookieContainer cookies = NewStore();

        internal CefCookieManager()
        {
        }

        /// <summary>
        /// Visits a snapshot of the store in the calling thread; returning false stops the visit.
        /// </summary>
        public bool VisitAllCookies(CefCookieVisitor visitor)
        {
            var all = cookies.GetAllCookies().ToList();
            for (var i = 0; i < all.Count; i++)
            {
                var cookie = all[i];
                var next = visitor.Visit(new CefCookie(cookie), i, all.Count, out var delete);
                if (delete)
                {
                    Remove(p => p.Name == cookie.Name && p.Domain == cookie.Domain && p.Path == cookie.Path);
                }
                if (!next)
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes the cookies of the URL's host and its parent domains with the given name (any
        /// name when empty); an empty URL deletes every cookie.
        /// </summary>
        public bool DeleteCookies(string url, string cookieName, CefDeleteCookiesCallback callback)
        {
            var host = string.IsNullOrEmpty(url) ? null : new Uri(url).Host;
            var deleted = Remove(p => (host == null || host == p.Domain.TrimStart('.') || host.EndsWith("." + p.Domain.TrimStart('.')))
                && (string.IsNullOrEmpty(cookieName) || p.Name == cookieName));
            callback?.OnComplete(deleted);
            return true;
        }

        internal string GetCookieHeader(Uri uri)
        {
            return cookies.GetCookieHeader(uri);
        }

        internal void Add(Cookie cookie)
        {
            lock (this)
            {
                cookies.Add(cookie);
            }
        }

        /// <summary>
        /// The cookies of one Set-Cookie header; a malformed header sets none, as in a browser.
        /// </summary>
        internal static CookieCollection Parse(Uri uri, string header)
        {
            var container = new CookieContainer();
            try
            {
                container.SetCookies(uri, header);
            }
            catch (CookieException)
            {
                return new CookieCollection();
            }
            return container.GetAllCookies();
        }

        private int Remove(Func<Cookie, bool> match)
        {
            lock (this)
            {
                var kept = NewStore();
                var removed = 0;
                foreach (Cookie cookie in cookies.GetAllCookies())
                {
                    if (match(cookie))
                    {
                        removed++;
                    }
                    else
                    {
                        kept.Add(cookie);
                    }
                }
                cookies = kept;
                return removed;
            }
        }

        private static CookieContainer NewStore()
        {
            return new CookieContainer(3000, 180, CookieContainer.DefaultCookieLengthLimit);
        }
    }

    public abstract class CefCookieVisitor
    {
        protected internal abstract bool Visit(CefCookie cookie, int count, int total, out bool delete);
    }

    public sealed class CefCookie
    {
        internal CefCookie(Cookie cookie)
        {
            Name = cookie.Name;
            Value = cookie.Value;
            Domain = cookie.Domain;
            Path = cookie.Path;
            Expires = cookie.Expires == DateTime.MinValue ? null : cookie.Expires;
        }

        public string Name { get; }

        public string Value { get; }

        public string Domain { get; }

        public string Path { get; }

        public DateTime? Expires { get; }
    }
}
