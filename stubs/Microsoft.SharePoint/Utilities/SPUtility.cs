// Stand-in for the SharePoint object model, a host that can't be had here: see ../SPSite.cs.
// The encoders hand on to System.Web's and System.Uri's.
using System;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPEncode
    {
        public static string HtmlEncode(string value) => HttpUtility.HtmlEncode(value);
        public static string UrlEncodeAsUrl(string url) => HttpUtility.UrlPathEncode(url);
        public static string UrlEncode(string value) => Uri.EscapeDataString(value);
    }

    public static class SPUrlUtility
    {
        public static string CombineUrl(string baseUrl, string relativeUrl) => baseUrl.TrimEnd('/') + "/" + relativeUrl.TrimStart('/');
    }

    public static class SPUtility
    {
        /// <summary>The absolute URL of a server-relative url on the site's server.</summary>
        public static string GetFullUrl(SPSite site, string url) => new Uri(new Uri(site.Url), url).ToString();
    }
}
