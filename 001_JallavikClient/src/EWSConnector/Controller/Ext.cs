/*
 * Builds a URL query string from a NameValueCollection: a leading ?, then key=value pairs joined
 * by &, each part percent-escaped.
 */
using System.Collections.Specialized;
using System.Text;

namespace Jallavik.Client.EWSConnector.Controller
{
    public static class Ext
	{
        public static string ToQueryString(this NameValueCollection nvc)
		{
            StringBuilder sb = new StringBuilder("?");

            bool first = true;

            foreach (string key in nvc.AllKeys)
			{
                foreach (string value in nvc.GetValues(key))
				{
                    if (!first)
					{
                        sb.Append("&");
					}

                    // Repeated keys give one pair per value (a=1&a=2); no keys yields just ?.
                    sb.AppendFormat("{0}={1}", System.Uri.EscapeDataString(key), System.Uri.EscapeDataString(value));
                    first = false;
				}
			}

            return sb.ToString();
		}
	}
}
