/*
 * One cookie session with a site: pages are read and forms are sent in the site's encoding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using HouseCommon;

namespace HouseClient
{
    /// <summary>
    /// Every request shares one CookieContainer, so the session cookies set by a login reply go
    /// with later posts and downloads.
    /// </summary>
    public class PostHelper
    {
        private readonly CookieContainer cookies = new CookieContainer();

        /// <summary>
        /// The site's encoding both decodes every reply and encodes form names and values.
        /// </summary>
        private readonly Encoding encoding;

        public PostHelper(Encoding encoding)
        {
            this.encoding = encoding;
        }

        /// <summary>
        /// Address of the last reply, after redirects.
        /// </summary>
        public string Url { get; private set; }

        public void SetCookie(Cookie cookie)
        {
            cookies.Add(cookie);
        }

        public string DownloadString(string url, string referer = null)
        {
            byte[] data = Send(url, referer, null, null, null);
            // Null here means Send could not get a reply.
            return data == null ? null : encoding.GetString(data);
        }

        /// <summary>
        /// Sends the page's fields url-encoded, by the form's method.
        /// </summary>
        public void PostForm(string url, string referer, HousePostWebPage page, Dictionary<string, string> headers, out string body)
        {
            // Only sent fields, in list order; names and values are percent-encoded in the site
            // encoding, so the query is pure ASCII, and a null value goes as empty, such as t=a+b
            // for value "a b".
            string query = string.Join("&", page.Fields.Where(f => f.IsSent)
                .Select(f => HttpUtility.UrlEncode(f.FieldName, encoding) + "=" + HttpUtility.UrlEncode(f.FieldValue ?? "", encoding)));
            // The method defaults to post when the form has no method attribute or there is no
            // form; on the get path the headers argument is not passed on.
            if (page.Form != null && page.Form.GetAttributeString("method", "post").ToLowerInvariant() == "get")
            {
                // Adds the query with & when the url already has one, else with ?.
                body = DownloadString(url + (url.Contains("?") ? "&" : "?") + query, referer);
                return;
            }
            byte[] data = Send(url, referer, headers, "application/x-www-form-urlencoded", Encoding.ASCII.GetBytes(query));
            body = data == null ? null : encoding.GetString(data);
        }

        /// <summary>
        /// Sends the page's fields as multipart/form-data, with the files of its FileTextFields.
        /// </summary>
        public void UploadImages(string url, string referer, HousePostWebPage page, Dictionary<string, string> headers, out string body)
        {
            // The boundary is the hex of the current clock ticks.
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            MemoryStream content = new MemoryStream();
            foreach (TextField field in page.Fields.Where(f => f.IsSent))
            {
                FileTextField file = field as FileTextField;
                string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.FieldName + "\"";
                head += file == null ? "\r\n\r\n"
                    : "; filename=\"" + Path.GetFileName(file.Image.LocalImage) + "\"\r\nContent-Type: " + file.ContentType + "\r\n\r\n";
                byte[] bytes = encoding.GetBytes(head);
                content.Write(bytes, 0, bytes.Length);
                // A file part carries the file's raw bytes from disk; a text part carries its
                // value in the site encoding.
                bytes = file == null ? encoding.GetBytes(field.FieldValue ?? "") : File.ReadAllBytes(file.Image.LocalImage);
                content.Write(bytes, 0, bytes.Length);
                // The line break closes each part before the next boundary line.
                content.Write(encoding.GetBytes("\r\n"), 0, 2);
            }
            // The closing boundary ends in -- to mark the last part.
            byte[] end = encoding.GetBytes("--" + boundary + "--\r\n");
            content.Write(end, 0, end.Length);
            byte[] data = Send(url, referer, headers, "multipart/form-data; boundary=" + boundary, content.ToArray());
            body = data == null ? null : encoding.GetString(data);
        }

        public Image GetImage(string url, string referer, Dictionary<string, string> headers)
        {
            byte[] data = Send(url, referer, headers, null, null);
            // The MemoryStream is left open because an Image made by Image.FromStream needs its
            // stream for as long as the image is used.
            return data == null ? null : Image.FromStream(new MemoryStream(data));
        }

        /// <summary>
        /// One request, a GET when there is no content; null when the site cannot be reached.
        /// </summary>
        private byte[] Send(string url, string referer, Dictionary<string, string> headers, string contentType, byte[] content)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.CookieContainer = cookies;
                request.Referer = referer;
                foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
                {
                    // User-Agent is a restricted header that the Headers collection rejects, so it
                    // goes through the property instead.
                    if (header.Key == "User-Agent")
                        request.UserAgent = header.Value;
                    else
                        request.Headers[header.Key] = header.Value;
                }
                if (content != null)
                {
                    // Having content is what makes the request a POST; without it the request
                    // stays a GET.
                    request.Method = "POST";
                    request.ContentType = contentType;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(content, 0, content.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (MemoryStream result = new MemoryStream())
                {
                    // ResponseUri is the address after redirects, so Url records where the site
                    // finally sent the request.
                    Url = response.ResponseUri.ToString();
                    response.GetResponseStream().CopyTo(result);
                    return result.ToArray();
                }
            }
            catch (WebException e)
            {
                // GetResponse also throws WebException on error statuses, so these end here as a
                // logged null; other exceptions go on to the caller, where HousePostBase.RunStep
                // catches them.
                LogManager.Error("PostHelper " + url, e);
                return null;
            }
        }
    }
}
