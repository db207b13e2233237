/*
 * Posts rent and sale listings to a second classifieds site whose pages are read and written as
 * GB2312. Login fills a form found by id and posts it. When the reply shows the back-office
 * frameset, each frame source is requested before success is reported. Posting downloads the rent
 * or sale form and fills it by row label. Images are then uploaded one at a time through
 * alternating calls to UploadImages and UploadImage, with each returned file name stored in the
 * next picture field. SubmitForm then posts the form, and after a success message it reads the new
 * id from the first delete link on the management list.
 */
using System;
using System.Collections.Generic;
using Openlab.Utils.Html;
using HouseCommon;
namespace HouseClient
{
    public class DongguanTaofw : HousePostBase
    {
        private const string baseUrl = "http://www.tao0769.com/";

        private const string loginBaseUrl = "http://user.tao0769.com/";

        /// <summary>
        /// The login page is on the main host; all posting and management pages below are on the
        /// user host.
        /// </summary>
        private string loginUrl = baseUrl+"user_login.asp";

        private string sellUrl = loginBaseUrl + "sale_add.asp";

        private string rentUrl = loginBaseUrl + "zf_add.asp";

        private string manageRentUrl = loginBaseUrl + "zf.asp";

        private string manageSellUrl = loginBaseUrl + "sale.asp";

        private string postOk = loginBaseUrl + "ok.asp";

        /// <summary>
        /// Public view page, with {0} replaced by the listing id read from the management list.
        /// </summary>
        string viewUrl = baseUrl + "html/house/{0}.html";

        HtmlDocument curDoc = null;

        private HousePostWebPage curPage = null;

        private string curHtml = null;

        private string Tag = "DongguanTaofw.";

        /// <summary>
        /// Image queue for the current listing; null means it has not been built yet, and
        /// PostHouseData resets it for each listing.
        /// </summary>
        private Queue<HouseImage> _images = null;

        /// <summary>
        /// Upload cap, equal to the six names in picNames.
        /// </summary>
        private int maxPicCount = 6;

        /// <summary>
        /// Index into picNames; it counts upload attempts, including ones that returned nothing.
        /// </summary>
        private int curPicCount = 0;

        /// <summary>
        /// Order in which uploaded file names fill the form: the first image goes to pic5, then
        /// pic, pic1 and on to pic4.
        /// </summary>
        private string[] picNames = { "pic5", "pic", "pic1", "pic2", "pic3", "pic4" };

        public DongguanTaofw()
            : base(System.Text.Encoding.GetEncoding("gb2312"))
        {
            
        }

        protected override void LoginProc()
        {
            // CurUrl is set first because LoginHandler uses it as the base for the action address
            // and as the referer.
            this.CurUrl = loginUrl;
            curHtml = PostHelper.DownloadString(loginUrl);
            curDoc = HtmlDocument.Create(curHtml);
            HtmlElement formEle = curDoc.GetElementById("quickLoginForm");
            curPage = new HousePostWebPage(formEle);
            // LoginHandler depends on curPage and CurUrl, which are set just above.
            this.LoginHandler();
           
        }

        public void LoginHandler()
        {
            TextField tfName = curPage.GetFieldByName("username");
            TextField tfPass = curPage.GetFieldByName("pass");
            tfName.FieldValue = CurrentSiteUser.UserName;
            tfPass.FieldValue = CurrentSiteUser.Password;
            string actionUrl = curPage.Form.GetAttributeString("action", string.Empty);
            actionUrl = GetContextUrl(CurUrl,actionUrl);
            string body = null;
            PostHelper.PostForm(actionUrl,CurUrl, curPage, null, out body);
            if (!string.IsNullOrEmpty(body))
            {
                string err = null;
                // Reads the error text that follows a literal backslash-n and "·" in a script
                // string, up to the next quote.
                CrawlHelper.TrySubString(body, "\\n·", "'", out err);
                if (!string.IsNullOrEmpty(err))
                {
                    this.LoginCallback(false, err.Trim());
                }
                else if (body.Contains("管理[后台]"))
                {
                    // Frame sources are resolved against PostHelper.Url instead of the login page.
                    CurUrl = PostHelper.Url;
                    HtmlDocument doc = HtmlDocument.Create(body);

                    // Every frame page is requested in turn; each body overwrites the previous one
                    // and none is inspected.
                    foreach (HtmlElement frame in doc.GetElementsByTagName("frame"))
                    {
                        string url = frame.GetAttributeString("src", string.Empty);
                        if (!string.IsNullOrEmpty(url))
                        {
                            url = GetContextUrl(CurUrl, url);
                            body = PostHelper.DownloadString(url, actionUrl);
                        }
                    }
                    this.LoginCallback(true, string.Empty);
                }
                else
                {
                    // An unrecognised reply is logged and handed to DoNext without calling
                    // LoginCallback.
                    LogManager.Error(Tag + "LoginHandler:" + body);
                    this.DoNext();
                }
            }
            else
            {
                this.DoNext();
            }
        }

        private void WriteFormHandler()
        {
            // Labels are matched against the raw row text, without removing spaces.
            foreach (HtmlElement tr in curPage.Form.GetElementsByTagName("tr"))
            {
                string text = tr.Text;
                if (!string.IsNullOrEmpty(text))
                {
                    if (text.Contains("所属区域："))
                    {
                        List<HtmlElement> selects = tr.GetElementsByTagName("select");
                        curPage.SetSelectByText(selects[0], CurrentHouseData.Wymc,1);
                        continue;
                    }
                    if (text.Contains("标题："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        // The title is passed through Filter1, has its spaces removed and is cut
                        // to 20 characters.
                        curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CrawlHelper.Filter1(CurrentHouseData.Title).Replace(" ",""), 20));
                        continue;
                    }
                    if (text.Contains("小区地址："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CurrentHouseData.AreaName, 20));
                        continue;
                    }
                    if (text.Contains("户型："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        // Three inputs in order: rooms, halls and toilets.
                        curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseType.RoomCount.ToString());
                        curPage.SetFieldValue(inputs[1], CurrentHouseData.HouseType.OfficeCount.ToString());
                        curPage.SetFieldValue(inputs[2], CurrentHouseData.HouseType.ToiletCount.ToString());
                        
                        continue;
                    }
                    if (text.Contains("租金：") )
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        // The price is truncated to a whole number; for example, 1500.8 is sent as
                        // "1500". The payment option goes in the second select of this row, and
                        // the first is left as it is.
                        curPage.SetFieldValue(inputs[0], ((int)CurrentHouseData.Price).ToString());
                        List<HtmlElement> selects = tr.GetElementsByTagName("select");
                        curPage.SetSelectByText(selects[1], CurrentHouseData.RentData.Payment.ToUpperString(),1);
                        continue;
                    }
                    if (text.Contains("售价："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], ((int)CurrentHouseData.Price).ToString());
                        List<HtmlElement> selects = tr.GetElementsByTagName("select");
                        // The sale price unit is chosen by option value rather than by visible
                        // text.
                        curPage.SetSelectByValue(selects[0], "万元/套",2);
                        continue;
                    }
                    if (text.Contains("楼层："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                        curPage.SetFieldValue(inputs[1], CurrentHouseData.HouseFloor.FloorNum.ToString());
                        continue;
                    }
                    if (text.Contains("面积："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");

                        // The area is truncated to a whole number. On the rent form, this row also
                        // holds the build-type, fitment and orientation selects; on the sale form,
                        // fitment and orientation sit in the build-year row below.
                        curPage.SetFieldValue(inputs[0], ((int)CurrentHouseData.BuildArea).ToString());

                        if (CurrentHouseData.DataType == HouseDataType.Rent)
                        {
                            List<HtmlElement> selects = tr.GetElementsByTagName("select");
                            curPage.SetSelectByText(selects[0], CurrentHouseData.BuildType, 2);
                            curPage.SetSelectByText(selects[1], CurrentHouseData.ShortFitmentType,1);
                            curPage.SetSelectByText(selects[2], CurrentHouseData.HouseOri,1);
                        }
                        continue;
                    }
                    if (text.Contains("建筑年代："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseAge.ToString());

                        if (CurrentHouseData.DataType == HouseDataType.SecondHandHouse)
                        {
                            List<HtmlElement> selects = tr.GetElementsByTagName("select");
                            curPage.SetSelectByText(selects[0], CurrentHouseData.ShortFitmentType,1);
                            curPage.SetSelectByText(selects[1], CurrentHouseData.HouseOri,1);
                        }
                        continue;
                    }
                    if (text.Contains("房屋配置："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        // Facility checkboxes are ticked by value rather than by label text.
                        curPage.SelectedCheckboxByValues(inputs[0], CurrentHouseData.RentData.HouseHave);
                        continue;
                    }
                    if (text.Contains("内容："))
                    {
                        List<HtmlElement> textareas = tr.GetElementsByTagName("textarea");
                        // The description is cut to 9000 characters.
                        curPage.SetFieldValue(textareas[0], CrawlHelper.SubString(CurrentHouseData.ContentText,9000));
                    }
                }
            }
            // Posting continues through the image chain, so the form is only submitted after the
            // images have been handled.
            UploadImages();
        }

        private void SubmitForm()
        {
            // Posted only once all image names have been written into curPage.
            string formActionUrl = curPage.Form.GetAttributeString("action", string.Empty);
            formActionUrl = GetContextUrl(CurUrl, formActionUrl);
            string body = null;
            PostHelper.PostForm(formActionUrl, CurUrl, curPage, null, out body);
            if (!string.IsNullOrEmpty(body))
            {
                if (body.Contains("操作成功"))
                {
                    // After "操作成功" the id is not in the reply, so the matching management list is
                    // fetched with the success page as referer.
                    string manageUrl = CurrentHouseData.DataType == HouseDataType.Rent ? manageRentUrl : manageSellUrl;
                    string viewPageUrl = string.Empty;
                    body = PostHelper.DownloadString(manageUrl,postOk);
                    string postId = null;
                    if (!string.IsNullOrEmpty(body))
                    {
                        HtmlDocument doc = HtmlDocument.Create(body);
                        foreach (HtmlElement item in doc.GetElementsByTagName("a"))
                        {
                            // Takes the id from the first link whose text is exactly "删除". If no
                            // id is found, success is still reported, with an empty view link.
                            if (item.NodeText == "删除")
                            {
                                postId = HouseHelper.Instance.GetUrlParamByName(item.GetAttributeString("href", string.Empty),"id");
                                if (!string.IsNullOrEmpty(postId))
                                {
                                    viewPageUrl = string.Format(viewUrl, postId);
                                }
                                break;
                            }
                        }
                    }
                    this.ItemPostStop(HousePostStatus.Create(true, viewPageUrl, postId));
                }
                else
                {
                    string errText = null;
                    // The error is looked for first after "·", then inside alert('...'), where
                    // literal backslash-n sequences are removed; when neither is found, DoNext is
                    // called after logging.
                    CrawlHelper.TrySubString(body, "·", "'", out errText);
                    if (string.IsNullOrEmpty(errText))
                    {
                        CrawlHelper.TrySubString(body, "alert('", "'", out errText);
                        if (!string.IsNullOrEmpty(errText))
                        {
                            errText = errText.Replace("\\n", "");
                        }
                    }
                    LogManager.Error(Tag + "SubmitForm:" + body);
                    if (!string.IsNullOrEmpty(errText))
                    {
                        this.PostNext(errText.Trim());
                    }
                    else
                        this.DoNext();
                }
            }
            else
            {
                this.DoNext();
            }
        }

        protected override void PostHouseData()
        {
            // Clearing the queue makes UploadImages rebuild it from this listing's images.
            _images = null;
            this.CurUrl = CurrentHouseData.DataType == HouseDataType.Rent ? rentUrl : sellUrl;
            string body = PostHelper.DownloadString(CurUrl, CurUrl);
            if (!string.IsNullOrEmpty(body))
            {
                // "所属区域" is the label that marks a real posting form.
                if (body.Contains("所属区域"))
                {
                    curHtml = body;
                    curPage = HousePostWebPage.Create(body);
                    this.WriteFormHandler();
                }
                else
                {
                    LogManager.Error(Tag + "PostHouseData:" + body);
                    this.DoNext();
                }
            }
            else
            {
                this.DoNext();
            }
        }

        /// <summary>
        /// Builds the queue on its first call and resets the counter. It then calls UploadImage,
        /// which calls back here, until the queue is empty or six attempts have been made. For
        /// example, with 8 images, 6 are uploaded, 2 are left in the queue and SubmitForm runs.
        /// </summary>
        private void UploadImages()
        {
            if (_images == null)
            {
                _images = HouseHelper.Instance.ListToQueue<HouseImage>(CurrentHouseData.AllImages);
                curPicCount = 0;
            }
            if (_images.Count > 0 && curPicCount < maxPicCount)
            {
                this.UploadImage(_images.Dequeue());
            }
            else
            {
                SubmitForm();
            }
        }

        private void UploadImage(HouseImage img)
        {
            Dictionary<string, string> flashParams = new Dictionary<string, string>();
            // Flash-uploader parameters; EditName stays "pic5" for every upload, whatever slot
            // picNames gives.
            flashParams["filepath"] = "uploadpic/";
            flashParams["filelx"] = "jpg";
            flashParams["EditName"] = "pic5";
            flashParams["FormName"] = "addform";
            flashParams["act"] = "uploadfile";
            flashParams["Submit"] = "uploadpic";
            string uploadUrl = loginBaseUrl + "upfile_flash.asp";
            // The image is posted as "file1" to the upload handler, with the form page as referer.
            string body = base.UploadImage(img, flashParams, null, uploadUrl, CurUrl, "file1", "image/pjpeg");
            if (!string.IsNullOrEmpty(body))
            {
                try
                {
                    string picName = null;
                    // The stored file name is read from the first value='...' in the reply.
                    CrawlHelper.TrySubString(body, "value='", "'", out picName);
                    if (!string.IsNullOrEmpty(picName))
                    {
                        TextField tf = curPage.GetFieldByName(picNames[curPicCount]);
                        tf.FieldValue = picName;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while storing the name is logged, and the chain carries
                    // on.
                    LogManager.Error(Tag + "UploadImage", ex);
                }
            }
            // The counter advances even when the upload reply was empty, so a failed upload still
            // uses up one of the six slots.
            curPicCount++;
            this.UploadImages();
        }
    }
}
