/*
 * Posts a property listing to one classifieds site through its member back end, using the login,
 * posting and error-reporting hooks of HousePostBase. LoginProc downloads the login page, fills in
 * the account fields and posts the form. It then checks a second page for an unverified-account
 * marker before reporting through LoginCallback. PostHouseData picks one of six form addresses
 * from the listing's subtype, data type and rent type, fills the form row by row by matching each
 * row's label text, attaches the first image and uploads the whole form. A success reply ends with
 * ItemPostStop; any other reply goes through GetErrorMsg and then PostNext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Openlab.Utils.Html;
using System.Web.UI;
using Openlab.Utils;
using HouseCommon;

namespace HouseClient
{
    public class WlmqPost : HousePostBase
    {
        string loginUrl = "http://vip.wlmq.com/?action=login";
        /// <summary>
        /// Parsed form of the page most recently downloaded; LoginProc and PostHouseData each
        /// replace it before filling and posting, so no form state carries over between a login and
        /// a listing.
        /// </summary>
        HousePostWebPage curPage = null;
        private string Tag = "WlmqPost.";

        /// <summary>
        /// Sale form page; CheckLogin also uses it as its probe page.
        /// </summary>
        string sellUrl = "http://vip.wlmq.com/?action=house";
        //租整
        string rentUrl = "http://vip.wlmq.com/index.php?action=info&do=pstB&classA=3&classB=19";
        //租合
        string rentSplit = "http://vip.wlmq.com/index.php?action=info&do=pstB&classA=3&classB=65";

        /// <summary>
        /// The three commercial forms share one classA and differ only in classB, for shop, office
        /// and any later subtype.
        /// </summary>
        string shopUrl = "http://vip.wlmq.com/index.php?action=info&do=pstB&classA=69&classB=70";
        string officeUrl = "http://vip.wlmq.com/index.php?action=info&do=pstB&classA=69&classB=71";
        string otherUrl = "http://vip.wlmq.com/index.php?action=info&do=pstB&classA=69&classB=72";

        /// <summary>
        /// UTF-8 is passed to the base class for this site's requests and replies.
        /// </summary>
        public WlmqPost()
            : base(System.Text.Encoding.UTF8)
        {

        }

        protected override void LoginProc()
        {
            // The login page is its own referer; an empty or null reply is reported as a network
            // problem in the last branch.
            string body = PostHelper.DownloadString(loginUrl, loginUrl);
            if (!string.IsNullOrEmpty(body))
            {
                curPage = HousePostWebPage.Create(body);
                curPage.SetValue("passport", CurrentSiteUser.UserName);
                curPage.SetValue("password", CurrentSiteUser.Password);

                // The form's action attribute may be relative, so it is combined with the login
                // address before posting.
                string formActionUrl = curPage.Form.GetAttributeString("action", string.Empty);
                formActionUrl = GetContextUrl(loginUrl, formActionUrl);
                PostHelper.PostForm(formActionUrl, loginUrl, curPage, null, out body);
                // The logout-link text "退出帐户" in the reply is taken as proof that the session is
                // logged in.
                if (body.Contains("退出帐户"))
                {
                    // A logged-in account is still reported as a failed login when this page shows
                    // "未认证", with a message asking the user to verify the account.
                    body = PostHelper.DownloadString("http://vip.wlmq.com/?action=captcha", loginUrl);
                    if (body.Contains("未认证"))
                    {
                        LoginCallback(false, "您的用户未通过乌鲁木齐网验证，验证后获得更高的发帖量");
                    }
                    else
                    {
                        LoginCallback(true, string.Empty);
                    }
                }
                else
                {
                    // Any other reply is a rejected login; its visible message is extracted and
                    // the body is logged under the LoginProc tag.
                    string error = this.GetErrorMsg(body, "LoginProc:");
                    LoginCallback(false, error);
                }
            }
            else
            {
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        public override bool CheckLogin()
        {
            // Checks the session by passing the sale form and its estate-name label to the base
            // CheckLogin overload.
            return CheckLogin(sellUrl, "小区名称：");
        }

        /// <summary>
        /// Looks for an error message in this order: the text of the first div whose class contains
        /// "infobox", then text quoted inside alert('...'), then inside alert("...").
        /// StringResource.FormError is used when none of these is found. The whole body is logged
        /// with the caller's tag in every case, so both call sites leave a trace of the failing
        /// page.
        /// </summary>
        private string GetErrorMsg(string body, string tag)
        {
            string result = null;
            HtmlDocument doc = HtmlDocument.Create(body);

            foreach (HtmlElement div in doc.GetElementsByTagName("div"))
            {
                if (CrawlHelper.ContainsString(div.CssClass, "infobox"))
                {
                    result = div.Text.Trim();
                    break;
                }
            }
            if (string.IsNullOrEmpty(result))
            {
                CrawlHelper.TrySubString(body, "alert('", "'", out result);
            }
            if (string.IsNullOrEmpty(result))
            {
                CrawlHelper.TrySubString(body, "alert(\"", "\"",out result);
            }
            LogManager.Error(Tag + tag + body);

            if (string.IsNullOrEmpty(result))
            {
                result = StringResource.FormError;
            }
            return result;
        }

        protected override void PostHouseData()
        {
            // Subtype is tested before data type, so shop, office and higher subtypes go to a
            // commercial form whether the listing is for rent or for sale.
            if (CurrentHouseData.SubType == HouseDataSubType.Shop)
            {
                //商铺
                CurUrl = shopUrl;
            }
            else if (CurrentHouseData.SubType == HouseDataSubType.Office)
            {
                //写字楼
                CurUrl = officeUrl;
            }
            else if (CurrentHouseData.SubType > HouseDataSubType.Office)
            {
                // Every subtype whose enum value is greater than Office lands here, so this branch
                // depends on the order of HouseDataSubType.
                CurUrl = otherUrl;
            }
            else if (CurrentHouseData.DataType == HouseDataType.SecondHandHouse)
            {
                //二手房
                CurUrl = sellUrl;
            }
            else if (CurrentHouseData.RentData.RentType == RentType.WholeRent)
            {
                //整租租房
                CurUrl = rentUrl;
            }
            else
            {
                //合租租房
                CurUrl = rentSplit;
            }
            // The form page is its own referer, matching the pattern used at login.
            string body = PostHelper.DownloadString(CurUrl, CurUrl);
            // The page counts as a posting form only if it shows a title label or an estate-name
            // label; otherwise it is treated as an error page.
            if (body.Contains("标题：") || body.Contains("小区名称："))
            {
                this.curPage = HousePostWebPage.Create(body);

                // Rows are identified by the text of their first cell, or by the whole row text
                // when the row has no cells.
                foreach (HtmlElement tr in this.curPage.Form.GetElementsByTagName("tr"))
                {
                    string text = null;
                    List<HtmlElement> tds = tr.GetElementsByTagName("td");
                    if (tds.Count > 0)
                    {
                        text = tds[0].Text;
                    }
                    else
                    {
                        text = tr.Text;
                    }
                    text = text.Replace(" ", "").Replace("\u00A0", "").Replace("\u3000", "");
                    // Each matched branch fills its fields and moves on with continue, so a row is
                    // filled by at most one branch.
                    if (text.Contains("内容：") || text.Contains("备注："))
                    {
                        List<HtmlElement> textareas = tr.GetElementsByTagName("textarea");
                        this.curPage.SetFieldValue(textareas[0], CrawlHelper.SubString(CurrentHouseData.ContentText, 2000));
                        continue;
                    }
                    if (text.Contains("标题："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CurrentHouseData.Title, 30));
                        continue;
                    }
                    // In this row the first input takes the estate name and the second takes the
                    // address, each cut to 30 characters.
                    if (text.Contains("小区名称："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CurrentHouseData.AreaName, 30));
                        this.curPage.SetFieldValue(inputs[1], CrawlHelper.SubString(CurrentHouseData.Address, 30));
                        continue;
                    }
                    // Three inputs in order: HouseAge, HouseFloor.ProFloor and
                    // HouseFloor.FloorNum.
                    if (text.Contains("建筑年代："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseAge.ToString());
                        this.curPage.SetFieldValue(inputs[1], CurrentHouseData.HouseFloor.ProFloor.ToString());
                        this.curPage.SetFieldValue(inputs[2], CurrentHouseData.HouseFloor.FloorNum.ToString());
                        continue;
                    }
                    // Area goes in the first input and price in the second, both written with the
                    // default number formatting.
                    if (text.Contains("面积："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");

                        this.curPage.SetFieldValue(inputs[0], CurrentHouseData.BuildArea.ToString());
                        this.curPage.SetFieldValue(inputs[1], CurrentHouseData.Price.ToString());
                        continue;
                    }
                    if (text.Contains("朝向："))
                    {
                        List<HtmlElement> selects = tr.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0], CurrentHouseData.HouseOri, 1);
                        // The second select is the layout, chosen from the label GetHouseType
                        // builds.
                        this.curPage.SetSelectByText(selects[1], GetHouseType(), -1);
                        continue;
                    }
                    if (text.Contains("区域："))
                    {
                        List<HtmlElement> selects = tr.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0], CurrentHouseData.Wymc, 1);
                        // Maps the short fitment word onto this site's option text: 毛 becomes 未, 中
                        // becomes 简 and 豪 becomes 精. Any other value passes through unchanged, so
                        // "精" stays "精".
                        string fitment = CurrentHouseData.ShortGanjiFitmentType;
                        switch (fitment)
                        {
                            case "毛":
                                fitment = "未";
                                break;
                            case "中":
                                fitment = "简";
                                break;
                            case "豪":
                                fitment = "精";
                                break;
                        }
                        this.curPage.SetSelectByText(selects[1], fitment, -1);
                        continue;
                    }
                    if (text.Contains("设施："))
                    {
                        List<HtmlElement> inputs = tr.GetElementsByTagName("input");
                        // Facility checkboxes are ticked by matching the text that follows each
                        // box against HouseHave.
                        curPage.SelectedCheckboxByNextText(inputs[0], CurrentHouseData.RentData.HouseHave);
                        continue;
                    }
                    if (text.Contains("房屋结构："))
                    {
                        List<HtmlElement> selects = tr.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0], CurrentHouseData.Jzjg, 1);
                        string structure = null;
                        // Height band from ProFloor: below 8 gives 多层, 8 to 12 gives 小高层, and 13
                        // or more gives 高层. For example, 10 gives 小高层. A villa replaces the band
                        // with its subtype name.
                        int floorCount = CurrentHouseData.HouseFloor.ProFloor;
                        if (floorCount < 8)
                        {
                            structure = "多层";
                        }
                        else if (floorCount < 13)
                        {
                            structure = "小高层";
                        }
                        else
                        {
                            structure = "高层";
                        }
                        if (CurrentHouseData.SubType == HouseDataSubType.Villa)
                        {
                            structure = CurrentHouseData.SubTypeName;
                        }
                        this.curPage.SetSelectByText(selects[1], structure, 1);
                        continue;
                    }
                    if (text.Contains("联系方式："))
                    {
                        List<HtmlElement> textareas = tr.GetElementsByTagName("textarea");
                        // The contact box gets two CRLF-separated lines, one with the display name
                        // and one with the mobile number.
                        this.curPage.SetFieldValue(textareas[0], "联系人：" + DisplayName + "\r\n电话：" + MobileNo);
                    }
                }
                if (CurrentHouseData.AllImages.Count > 0)
                {
                    // Only the first image is sent, as the file field "productimg".
                    curPage.AddField(new FileTextField(null, CurrentHouseData.AllImages[0], "productimg", "image/pjpeg"));
                }
                string formActionUrl = curPage.Form.GetAttributeString("action", string.Empty);
                formActionUrl = GetContextUrl(CurUrl, formActionUrl);
                // Sent through UploadImages rather than PostForm so that the file field goes out
                // together with the form fields.
                PostHelper.UploadImages(formActionUrl, CurUrl, curPage, null, out body);
                // Success is either the word "成功" or a reply that shows both edit and delete
                // links.
                if (body.Contains("成功") || (body.Contains("编辑") && body.Contains("删除")))
                {
                    string id = null;
                    string itemUrl = null;
                    //http://www.wlmq.com/1261.htm
                    if (!CrawlHelper.TrySubString(body, "信息编号:", "<",out id))
                    {
                        // Falls back to the id parameter of an edit link when the page has no
                        // info-number label.
                        CrawlHelper.TrySubString(body, "do=edit&id=", "'", out id);
                    }
                    // The public item link is built from whichever id was found above.
                    itemUrl = "http://www.wlmq.com/"+id+".htm";
                    this.ItemPostStop(HousePostStatus.Create(true, itemUrl, id));
                }
                else
                {
                    // A distinct tag separates a rejected submission from a form page that never
                    // loaded.
                    string errorMsg = GetErrorMsg(body, "PostHouseData 1:");
                    this.PostNext(errorMsg);
                }
                
            }
            else
            {
                string errorMsg = GetErrorMsg(body,"PostHouseData:");
                this.PostNext(errorMsg);
            }
        }

        /// <summary>
        /// For subtype Other, builds the layout label from room and hall counts; every other
        /// subtype keeps SubTypeName. One room gives 单间 with no hall and 一室一厅 otherwise. Two rooms
        /// give 两室一厅 below two halls and 两室两厅 from two halls up. Three or more rooms collapse to
        /// three-room labels: for example, 4 rooms and 2 halls gives 三室两厅, and 3 halls or more
        /// gives 三室三厅. A room count of 0 or less keeps SubTypeName.
        /// </summary>
        private string GetHouseType()
        {
            string result = CurrentHouseData.SubTypeName;
            HouseType houseType = CurrentHouseData.HouseType;

            if (CurrentHouseData.SubType == HouseDataSubType.Other)
            {
                if (houseType.RoomCount == 1)
                {
                    if (houseType.OfficeCount == 0)
                    {
                        result = "单间";
                    }
                    else
                    {
                        result = "一室一厅";
                    }
                }
                else if (houseType.RoomCount == 2)
                {
                    if (houseType.OfficeCount < 2)
                    {
                        result = "两室一厅";
                    }
                    else
                    {
                        result = "两室两厅";
                    }
                }
                else if (houseType.RoomCount >= 3)
                {
                    if (houseType.OfficeCount < 2)
                    {
                        result = "三室一厅";
                    }
                    else if (houseType.OfficeCount == 2)
                    {
                        result = "三室两厅";
                    }
                    else
                    {
                        result = "三室三厅";
                    }
                }
            }
            return result;
        }
    }
}
