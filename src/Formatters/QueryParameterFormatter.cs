/*
 * Formats a QueryParameter as a URL-encoded name=value pair. DateTime values become yyyy-MM-dd,
 * dropping the time; other values use Convert.ToString. Example: name "a b" with value 5 gives
 * a+b=5.
 */
using System;
using System.Diagnostics;
using System.Web;
using WeldeRia.MK.Portal.Exceptions;

namespace WeldeRia.MK.Portal.Formatters
{
    [DebuggerDisplay("{ToQuery()}")]
    public class QueryParameterFormatter : Formatter<QueryParameter>
    {
        public override string ToQuery(QueryParameter subject)
        {
            string strValue = Convert.ToString(subject.Value);
            if (subject.Value is DateTime dateValue)
            {
                strValue = dateValue.ToString("yyyy-MM-dd");
            }
            return $"{HttpUtility.UrlEncode(subject.Name)}={HttpUtility.UrlEncode(strValue)}";
        }
    }
}
