/*
 * Base of the three posters. Login and Post run one step synchronously through the poster's
 * LoginProc or PostHouseData; every step ends in its callback, with StringResource.FormError when
 * the poster did not understand the site's reply or an exception stopped it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using HouseCommon;
using Openlab.Utils;

namespace HouseClient
{
    public class SiteUser
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }

    public class HousePostStatus
    {
        public bool Success { get; private set; }

        /// <summary>
        /// The link of the posted listing, or the message telling why it failed.
        /// </summary>
        public string UrlOrMessage { get; private set; }

        public string Id { get; private set; }

        public static HousePostStatus Create(bool success, string urlOrMessage, string id)
        {
            return new HousePostStatus { Success = success, UrlOrMessage = urlOrMessage, Id = id };
        }
    }

    public class InputImageCodeArgs
    {
        public InputImageCodeArgs(HousePostBase poster, Image image, string message)
        {
            Poster = poster;
            Image = image;
            Message = message;
        }

        public HousePostBase Poster { get; private set; }

        public Image Image { get; private set; }

        public string Message { get; private set; }
    }

    public abstract class HousePostBase
    {
        protected Random _ran = new Random();

        private Action<HousePostStatus> postCallback;

        protected HousePostBase(Encoding encoding)
        {
            PostHelper = new PostHelper(encoding);
        }

        public SiteUser CurrentSiteUser { get; set; }

        public string CityId { get; set; }

        public string MobileNo { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Called when the site asks for a captcha; the code goes back through InputImageCodeCallback.
        /// </summary>
        public Action<InputImageCodeArgs> UserInputImageCode { get; set; }

        protected PostHelper PostHelper { get; private set; }

        protected string CurUrl { get; set; }

        protected HouseData CurrentHouseData { get; private set; }

        protected Action<bool, string> LoginCallback { get; private set; }

        protected abstract void LoginProc();

        protected abstract void PostHouseData();

        public void Login(Action<bool, string> callback)
        {
            postCallback = null;
            LoginCallback = callback;
            RunStep(LoginProc);
        }

        public void Post(HouseData data, Action<HousePostStatus> callback)
        {
            postCallback = callback;
            CurrentHouseData = data;
            RunStep(PostHouseData);
        }

        private void RunStep(Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                LogManager.Error(GetType().Name + "." + step.Method.Name, e);
                DoNext();
            }
        }

        /// <summary>
        /// True while the site still knows the session; a poster without a probe page assumes so.
        /// </summary>
        public virtual bool CheckLogin()
        {
            return true;
        }

        public bool CheckLogin(string url, string marker)
        {
            string body = PostHelper.DownloadString(url, url);
            return body != null && body.Contains(marker);
        }

        protected void ItemPostStop(HousePostStatus status)
        {
            postCallback(status);
        }

        protected void PostNext(string msg)
        {
            ItemPostStop(HousePostStatus.Create(false, msg, ""));
        }

        /// <summary>
        /// Ends the step on a reply the poster did not understand.
        /// </summary>
        protected void DoNext()
        {
            if (postCallback == null)
            {
                LoginCallback(false, StringResource.FormError);
            }
            else
            {
                PostNext(StringResource.FormError);
            }
        }

        protected string GetContextUrl(string baseUrl, string url)
        {
            return new Uri(new Uri(baseUrl), url).ToString();
        }

        /// <summary>
        /// Uploads one image file with the extra form fields and headers and returns the reply.
        /// </summary>
        protected string UploadImage(HouseImage img, Dictionary<string, string> fields, Dictionary<string, string> headers,
            string url, string referer, string fieldName, string contentType)
        {
            HousePostWebPage page = new HousePostWebPage(null);
            foreach (KeyValuePair<string, string> field in fields)
            {
                page.AddField(new TextField(field.Key, field.Value));
            }
            page.AddField(new FileTextField(null, img, fieldName, contentType));
            string body;
            PostHelper.UploadImages(url, referer, page, headers, out body);
            return body;
        }

        public virtual void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
        }

        public virtual Image ReGetImageCode()
        {
            return null;
        }

        public virtual void ReGetImageCode(Action<Image> callback)
        {
        }
    }
}
