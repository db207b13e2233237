/*
 * Helpers shared by the posters: the current user, URL and script parsing, and the error log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace HouseCommon
{
    public class HouseUser
    {
        public string City { get; set; }

        public string DisplayName { get; set; }

        public string Email { get; set; }
    }

    public static class HouseGlobal
    {
        public static HouseUser CurrentUser { get; set; } = new HouseUser();
    }

    public class HouseHelper
    {
        public static readonly HouseHelper Instance = new HouseHelper();

        /// <summary>
        /// The value of a query parameter of an absolute or relative url, or null.
        /// </summary>
        public string GetUrlParamByName(string url, string name)
        {
            if (string.IsNullOrEmpty(url) || url.IndexOf('?') < 0)
            {
                return null;
            }
            return HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?') + 1))[name];
        }

        public Queue<T> ListToQueue<T>(List<T> list)
        {
            return new Queue<T>(list);
        }

        /// <summary>
        /// The quoted arguments of a script call: selectArea('bj'); gives { "bj" }.
        /// </summary>
        public string[] ParseJsParam(string code, char quote)
        {
            string[] parts = code.Split(quote);
            List<string> result = new List<string>();
            for (int i = 1; i < parts.Length; i += 2)
            {
                result.Add(parts[i]);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The value assigned to a script variable in a page, such as var localarea = {...};
        /// </summary>
        public string GetValueByParamName(string html, string name, string defaultValue)
        {
            Match m = Regex.Match(html ?? string.Empty, @"\b" + Regex.Escape(name) + @"\s*=\s*([^;\r\n]*)");
            return m.Success ? m.Groups[1].Value.Trim().Trim('\'', '"') : defaultValue;
        }
    }

    public static class LogManager
    {
        private static readonly object logLock = new object();

        private const string LogFile = "HouseClient.log";

        public static void Error(string message, Exception e = null)
        {
            lock (logLock)
            {
                File.AppendAllText(LogFile, DateTime.Now + " " + message + (e == null ? "" : " " + e) + Environment.NewLine);
            }
        }
    }
}
