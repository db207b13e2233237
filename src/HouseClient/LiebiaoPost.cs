/*
 * Posts one property listing to a classifieds site by driving its web forms. LoginProc first finds
 * the city code, either from the city-list page or from the city subdomain the request is
 * redirected to, and then logs in with the site user's credentials. PostHouseData picks a category
 * code, loads the posting page, cuts the form into table-row fragments, uploads up to four images
 * and fills each row by matching its label text. When a captcha row is present, the user types the
 * code, it is checked by an ajax request, and only then is the form submitted; otherwise the form
 * is submitted at once. The shared fields curPage, curHtml, curDoc, CurUrl and
 * imgValidateElementID carry state from step to step, so the posting page must be loaded before
 * FillForm, SubmitForm or the captcha methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Openlab.Utils;
using Openlab.Utils.Html;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using System.Drawing;
using HouseCommon;

namespace HouseClient
{
    /// <summary>
    /// 列表发布类
    /// </summary>
    public class LiebiaoPost : HousePostBase
    {
        #region 变量

        /// <summary>
        /// Prefix for most error-log entries written by this class, so they can be told apart from
        /// other posters' entries.
        /// </summary>
        string Tag = "LiebiaoPost.";
        /// <summary>
        /// Matches a JavaScript string concatenation: a quote, optional whitespace, a plus,
        /// optional whitespace and another quote. ParseJsValue splits on it, so "'ab' + 'cd'"
        /// becomes "'ab" and "cd'", and with the quotes stripped this gives "abcd".
        /// </summary>
        private Regex regSplit = new Regex(@"'\s{0,}\+\s{0,}'");

        /// <summary>
        /// Set by AnalyseCityCode, or by LoginProc from CityId when no city code was found. It is
        /// placed in the cid slot of houseUrl.
        /// </summary>
        private string cityID;//发布的城市编码
        /// <summary>
        /// Each entry is one HTML fragment that runs from a "&lt;tr" to just before the next row.
        /// DoSellOrRentHouse builds the list and FillForm consumes it.
        /// </summary>
        List<string> trList = null;//包含表单的table
        /// <summary>
        /// Id of the captcha input. It is cleared at the start of each listing and set only by
        /// FillForm. While it is non-empty, submission waits for InputImageCodeCallback. The same
        /// id also supplies the name, clientid and parameter name in ajaxValidateUrl.
        /// </summary>
        private string imgValidateElementID=null;//验证码的ID
        private readonly string cityListUrl = @"http://www.liebiao.com/";//所有的城市列表的URL
        /// <summary>
        /// 登录URL
        /// </summary>
        private readonly string loginUrl = @"http://www.liebiao.com/my/login.php";

        /// <summary>
        /// 发布房屋类型
        /// </summary>
        private readonly string houseUrl = @"http://post.liebiao.com/?cid={0}&catid=10&subcatid={1}";//城市编码,房屋编码

        // 住宅
        private const string HouseAreaCode = "1001";

        // 商铺
        private const string ShopHouseAreaCode = "1002";

        // 写字楼
        private const string BusHouseAreaCode = "1005";

        // 厂房仓库
        private const string plantCode = "1009";

        /// <summary>
        /// Upper bound on images sent per listing. UploadImage stops at this index even when the
        /// listing has more images.
        /// </summary>
        private readonly int maxPicCount = 4;

        /// <summary>
        /// Target of each image upload. The URL it returns is cut down to its last path segment,
        /// which becomes the stored image name.
        /// </summary>
        private readonly string uploadImgUrl = @"http://post.liebiao.com/cgi-bin/upload.php";//图片服务器地址

        /// <summary>
        /// Placeholders: {0}, {1} and {3} all receive imgValidateElementID, {2} receives a random
        /// number and {4} receives the code the user typed.
        /// </summary>
        private readonly string ajaxValidateUrl = @"http://post.liebiao.com/cgi-bin/check_vcode.php?name={0}&clientid={1}&rand={2}&{3}={4}";

        /// <summary>
        /// Last parsed page. It is reassigned at each stage (city list, login error, form HTML,
        /// submit response), so it always reflects the most recent download.
        /// </summary>
        private HtmlDocument curDoc = null;
        /// <summary>
        /// The form being built. It is created from the login page in SubmitLogin and replaced from
        /// the posting form in DoSellOrRentHouse, and SubmitForm later sends it.
        /// </summary>
        private HousePostWebPage curPage = null;//用于模拟发布数的WebPage,列表网的发布需要在上次返回的页面中进行修改及提交
        /// <summary>
        /// Full HTML of the posting page while filling (FillForm reads its localarea data).
        /// SubmitForm then replaces it with the submit response, which GetHouseLink examines.
        /// </summary>
        private string curHtml = null;

        private Regex succReg = new Regex(@"http://\w{1,}\.liebiao\.com/\w{1,}/\d{1,}\.html");

        #endregion

        #region 构造函数
        /// <summary>
        /// Pages and form posts for this site are handled as UTF-8 through the base class.
        /// </summary>
        public LiebiaoPost()
            : base(Encoding.UTF8)
        {
        }

        #endregion

        #region override methods

        /// <summary>
        /// 登录网站的实现
        /// </summary>
        protected override void LoginProc()
        {
            // A false result means the city-list download came back empty and DoNext has already
            // run, so login is abandoned here.
            if (!AnalyseCityCode())
            {
                return;
            }

            // The city page gave no code, so the base class's CityId is used as a fallback.
            if (string.IsNullOrEmpty(cityID))
            {
                cityID = CityId;
            }

            if (string.IsNullOrEmpty(cityID))
            {
                // Without a city code the posting URL cannot be formed, so login is reported as
                // failed before the login page is ever requested.
                LoginCallback.Invoke(false, @"没有找到要发布的城市，请联系客服人员");
                return;
            }

            SubmitLogin();
        }

        private void SubmitLogin()
        {
            // The login form is parsed from the downloaded page, and only the account and password
            // are then set, so any other fields on that form are posted with the values the page
            // gave them.
            string html = PostHelper.DownloadString(loginUrl);
            curPage = HousePostWebPage.Create(html);
            curPage.SetValue("account", CurrentSiteUser.UserName);
            curPage.SetValue("password", CurrentSiteUser.Password);

            // A missing action posts back to loginUrl. A relative action is resolved against
            // loginUrl.
            string formUrl = curPage.Form.GetAttributeString("action", string.Empty);

            if (string.IsNullOrEmpty(formUrl))
            {
                formUrl = loginUrl;
            }
            else
            {
                formUrl = GetContextUrl(loginUrl, formUrl);
            }

            this.PostHelper.PostForm(formUrl, loginUrl, curPage, null, out html);
            if (!string.IsNullOrEmpty(html))
            {
                // Login counts as successful if the page mentions 成功, if the request ended on the
                // site home page, or if it ended anywhere other than the login or form URL, which
                // shows it was redirected.
                if (html.Contains("成功")
                    || PostHelper.Url == @"http://www.liebiao.com/"
                    || (PostHelper.Url != loginUrl && PostHelper.Url != formUrl))
                {
                    LoginCallback.Invoke(true, string.Empty);
                }
                else
                {
                    LogManager.Error(Tag + "SubmitLogin:" + html);
                    // On failure the message is the text of the first span whose class contains
                    // validatorError. If no such span exists, StringResource.FormError is used.
                    curDoc = HtmlDocument.Create(html);
                    string err = null;
                    foreach (HtmlElement ele in curDoc.GetElementsByTagName("span"))
                    {
                        if (CrawlHelper.ContainsString(ele.CssClass, "validatorError"))
                        {
                            err = ele.Text.Trim();
                            break;
                        }
                    }

                    if (string.IsNullOrEmpty(err))
                    {
                        err = StringResource.FormError;
                    }
                    LoginCallback.Invoke(false, err);
                }
            }
            else
            {
                // An empty response moves on through DoNext without calling LoginCallback.
                DoNext();
            }
        }

        /// <summary>
        /// 预发布请求
        /// </summary>
        private bool AnalyseCityCode()
        {
            // The "root" cookie is set for the whole site domain before the city list is
            // requested.
            PostHelper.SetCookie(new Cookie("root", "1", "/", ".liebiao.com"));
            string html = PostHelper.DownloadString(cityListUrl);
            // If the final URL still contains the city-list address, the list page itself was
            // served. Otherwise the site redirected to a city subdomain and the else branch
            // handles it.
            if (CrawlHelper.ContainsString(PostHelper.Url, cityListUrl))
            {
                if (!string.IsNullOrEmpty(html))
                {
                    List<HtmlElement> list;
                    curDoc = HtmlDocument.Create(html);
                    list = curDoc.GetElementsByTagName("a");
                        foreach (HtmlElement ele in list)
                        {
                            string linkText = ele.Text;
                            if (string.IsNullOrEmpty(linkText))
                            {
                                continue;
                            }

                            // Link text must equal the current user's city exactly. The city code
                            // is the first single-quoted argument of that link's onclick call.
                            if (linkText == HouseGlobal.CurrentUser.City)
                            {

                                //onclick="selectArea('');"
                                string clickFunCode = ele.GetAttributeString("onclick", string.Empty);
                                string[] funStr = HouseHelper.Instance.ParseJsParam(clickFunCode, '\'');
                                cityID = funStr[0];
                                break;
                            }
                        }
                }
                else
                {
                    // An empty city page ends the attempt. DoNext runs and false tells LoginProc
                    // not to log in.
                    DoNext();
                    return false;
                }
            }
            else//北京的发布URL可能自动跳转到http://beijing.liebiao.com/ 找到城市码
            {
                CrawlHelper.TrySubString(PostHelper.Url, "http://", ".liebiao", out cityID);

                HtmlDocument doc = HtmlDocument.Create(html);
                foreach (HtmlElement ele in doc.GetElementsByTagName("a"))
                {
                    if (CrawlHelper.ContainsString(ele.Text, "免费发布信息"))
                    {
                        this.cityID = HouseHelper.Instance.GetUrlParamByName(ele.GetAttributeString("href", string.Empty), "cid");
                        break;
                    }
                }
            }
            // Returns true even when no link matched. cityID may then still be empty, and
            // LoginProc checks for that.
            return true;
        }

        /// <summary>
        /// 发布房源
        /// </summary>
        protected override void PostHouseData()
        {
            // Cleared so that a captcha id left over from a previous listing cannot stop FillForm
            // from submitting directly.
            imgValidateElementID = null;
            string houseCode = null;
            // 必须先访问一次列表
            PostHelper.DownloadString(@"http://post.liebiao.com/?cid=0");

            //匹配楼盘网的地区码
            if (CurrentHouseData.SubType == HouseDataSubType.Office)
            {
                // Category selection: Office gives 1005 and CF gives 1009. Any other sub-type
                // gives 1001 for rentals and 1002 for everything else, so a second-hand sale that
                // is neither office nor CF uses 1002.
                houseCode = BusHouseAreaCode;//写字楼
            }
            else if (CurrentHouseData.SubType == HouseDataSubType.CF)
            {
                houseCode = plantCode;//厂房仓库
            }
            else
            {
                houseCode =
                    CurrentHouseData.DataType == HouseDataType.Rent
                    ? HouseAreaCode
                    : ShopHouseAreaCode;
            }

            // CurUrl is the posting page. Later it is the referer for image uploads, captcha
            // requests and submission, and the base for resolving relative URLs.
            CurUrl = string.Format(houseUrl, cityID, houseCode);
            DoSellOrRentHouse();
        }

        /// <summary>
        /// 提供二手房或是仓库时的发布
        /// </summary>
        private void DoSellOrRentHouse()
        {
            // The referer is whatever URL the helper last ended on, which is the category list
            // visited in PostHouseData.
            string html = PostHelper.DownloadString(CurUrl, PostHelper.Url) ;
            
            curDoc = HtmlDocument.Create(html);
            if (!string.IsNullOrEmpty(html))
            {
                // The monthly free-post quota message skips this listing through PostNext with a
                // fixed explanation.
                if (html.Contains("额度已用完"))
                {
                    PostNext("您本月在当前分类的免费发帖额度已用完(每月 2 条)");
                }
                else
                {
                    // Only a page containing 填写详情 is treated as the posting form. Any other page
                    // is logged and skipped with DoNext.
                    if (html.Contains("填写详情"))
                    {
                        curHtml = html;

                        // The form at index 1, as GetFormHtmlByIndex counts them, holds the
                        // listing fields. The submit button is looked for in the whole page: first
                        // by id "submit", then as the first input of type submit.
                        string htmlValue = HousePostWebPage.GetFormHtmlByIndex(html, 1);
                        curDoc = HtmlDocument.Create(htmlValue);
                        HtmlDocument tempDoc = HtmlDocument.Create(html);
                        HtmlElement submitEle = tempDoc.GetElementById("submit");
                        if (submitEle == null)
                        {
                            foreach (HtmlElement ele in tempDoc.GetElementsByTagName("input"))
                            {
                                if (CrawlHelper.EqualsString(ele.GetAttributeString("type", string.Empty), "submit"))
                                {
                                    submitEle = ele;
                                    break;
                                }
                            }
                        }

                        // No submit button means the page is a notice and not a form. The text of
                        // the first div with class post-notice is passed to PostNext, and that
                        // text may be null.
                        if (submitEle == null)
                        {
                            string error = null;
                            foreach (HtmlElement ele in tempDoc.GetElementsByTagName("div"))
                            {
                                if (CrawlHelper.ContainsString(ele.CssClass, "post-notice"))
                                {
                                    error = ele.Text.Trim();
                                    break;
                                }
                            }
                            PostNext(error);
                            return;
                        }

                        HtmlElement formEle = curDoc.GetElementById("postform");

                        curPage = new HousePostWebPage(formEle);

                        List<string> imgFileNameList = new List<string>(maxPicCount);//图片名
                        trList = new List<string>();
                        int trStartIndex = 0;
                        // The submit button's onclick gives a function name; for example
                        // "doPost(x)" gives "doPost(". The first script containing that name is
                        // searched for its last ".name=" and ".value=" assignments. These describe
                        // a field the script would add on click, and it is recreated here. For
                        // example, the script text "f.name='a'+'b';f.value='1';" adds field ab
                        // with value 1.
                        string clickFun = submitEle.GetAttributeString("onclick", string.Empty);

                        //添加提交时点击提交按钮时调用js添加的表单域
                        if (!string.IsNullOrEmpty(clickFun))
                        {
                            // A "(" at position 0 leaves no function name to search for, so the
                            // handler is only logged.
                            int index = clickFun.IndexOf("(");
                            if (index > 0)
                            {
                                string funName = clickFun.Substring(0, index + 1);

                                foreach (HtmlElement ele in tempDoc.GetElementsByTagName("script"))
                                {
                                    string clickEvent = ele.Text;
                                    if (!string.IsNullOrEmpty(clickEvent) && clickEvent.Contains(funName))
                                    {
                                        string fieldName, value;
                                        GetLastString(clickEvent, @".name=", @";", out fieldName);
                                        GetLastString(clickEvent, @".value=", @";", out value);

                                        if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(value))
                                        {
                                            fieldName = ParseJsValue(fieldName);
                                            value = ParseJsValue(value);
                                            curPage.AddField(new TextField(fieldName, value));
                                        }

                                        // Only the first script that mentions the function is
                                        // examined, whether or not it yielded a field.
                                        break;
                                    }
                                }

                            }
                            else
                            {
                                LogManager.Error(Tag + "ClickFun:" + clickFun);
                            }

                        }

                        // Cuts the form HTML into rows. Each chunk starts at a "<tr" and ends at
                        // the next "<tr", or else at "</tr", or else at "</table", or else at the
                        // end of the text. The search skips 3 characters past the start so that it
                        // finds the following row. For example, "<tr>A</tr><tr>B</tr>" yields
                        // "<tr>A</tr>" and then "<tr>B". The loop stops when no later "<tr"
                        // exists.
                        while (true)
                        {
                            //查找要填充的表单
                            int trIndex = htmlValue.IndexOf(@"<tr", trStartIndex, StringComparison.InvariantCultureIgnoreCase);
                            if (trIndex >= trStartIndex)
                            {
                                trIndex += 3;
                                int trEndIndex = htmlValue.IndexOf(@"<tr", trIndex, StringComparison.InvariantCultureIgnoreCase);
                                if (trEndIndex == -1)
                                {
                                    trEndIndex = htmlValue.IndexOf(@"</tr", trIndex, StringComparison.InvariantCultureIgnoreCase);

                                    if (trEndIndex == -1)
                                    {
                                        trEndIndex = htmlValue.IndexOf(@"</table", trIndex, StringComparison.InvariantCultureIgnoreCase);
                                    }
                                }

                                if (trEndIndex == -1)
                                {
                                    trEndIndex = htmlValue.Length;
                                }

                                trIndex -= 3;
                                trList.Add(htmlValue.Substring(trIndex, trEndIndex - trIndex));
                                trStartIndex = trEndIndex;
                            }
                            else
                            {
                                break;
                            }
                        }

                        //上传图片
                        UploadImage(0, imgFileNameList);

                        //填充表单
                        FillForm(imgFileNameList);
                    }
                    else
                    {
                        LogManager.Error(Tag + "DoSellOrRentHouse:" + html);
                        DoNext();
                    }
                }
            }
            else
            {
                DoNext();
            }
        }

        /// <summary>
        /// Returns the trimmed text between the last occurrence of bS and the next eS after it. It
        /// returns empty if s is empty, if bS is absent or if no eS follows. For example,
        /// "a.name='x';b.name='y';" with ".name=" and ";" gives "'y'". The eS search starts one
        /// character past bS, so an eS placed directly after bS is passed over.
        /// </summary>
        private void GetLastString(string s, string bS, string eS, out string subResult)
        {
            subResult = string.Empty;
            if (!string.IsNullOrEmpty(s))
            {
                if (s.LastIndexOf(bS, StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    int bsIndex = string.IsNullOrEmpty(bS) ? 0 : (s.LastIndexOf(bS) + bS.Length);
                    int esIndex = string.IsNullOrEmpty(eS) ? s.Length : s.IndexOf(eS, bsIndex + 1, StringComparison.InvariantCultureIgnoreCase);
                    if (esIndex - bsIndex > 0)
                    {
                        subResult = s.Substring(bsIndex, esIndex - bsIndex).Trim();
                    }
                }
            }
        }

        /// <summary>
        /// Joins the quoted pieces of a concatenation and then drops every single quote, so "'a' +
        /// 'b'" gives "ab". Null or empty input returns an empty string.
        /// </summary>
        private string ParseJsValue(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                string[] textArray = regSplit.Split(text);
                string result = string.Empty;
                foreach (string s in textArray)
                {
                    result += s.Replace("'", "");
                }

                return result;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// 填充表单
        /// </summary>
        private void FillForm(List<string> fileNameList)
        {
            // Each uploaded image name is added as a repeated bimage[] field, in upload order.
            // This is why UploadImage must run before FillForm.
            foreach (string fileName in fileNameList)
            {
                curPage.AddField(new TextField("bimage[]", fileName));
            }

            // Each row is parsed on its own, and its label text selects the branch. The element
            // found in the row only supplies a field name; the value is then set on the matching
            // field of curPage so that it is posted. Rows whose tr class contains "hc" are
            // skipped. The else-if order decides which branch a label reaches first.
            foreach (string trText in trList)
            {
                HtmlDocument doc = HtmlDocument.Create(trText);
                string rowText = doc.Text;
                List<HtmlElement> list = doc.GetElementsByTagName("tr");
                if (list.Count > 0 && CrawlHelper.ContainsString(list[0].CssClass, "hc"))
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(rowText))
                {
                    if (rowText.Contains(@"租赁方式："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[0]);
                        TextField rentTypeField = curPage.GetFieldByName(field.FieldName);

                        // Rent type radio: value "1" for whole rent, and "2" otherwise.
                        curPage.SelectedRadioByValue(rentTypeField.Ele, CurrentHouseData.RentData.RentType == RentType.WholeRent ? @"1" : @"2");
                        continue;
                    }
                    else if (rowText.Contains(@"供求："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[0]);
                        TextField supplyField = curPage.GetFieldByName(field.FieldName);

                        // Supply/demand radio is set to value "1". The information-source row
                        // below does the same.
                        curPage.SelectedRadioByValue(supplyField.Ele, "1");
                    }
                    else if (rowText.Contains(@"信息类别：") || rowText.Contains(@"租售："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[0]);
                        TextField typeField = curPage.GetFieldByName(field.FieldName);

                        // Picks the radio whose following text is 出售 for second-hand data, and 出租
                        // for any other data type.
                        curPage.SelectRadioByNextText(typeField.Ele, CurrentHouseData.DataType == HouseDataType.SecondHandHouse ? @"出售" : "出租", 0);
                    }
                    else if (rowText.Contains(@"信息来源："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[0]);
                        TextField resField = curPage.GetFieldByName(field.FieldName);

                        curPage.SelectedRadioByValue(resField.Ele, "1");
                    }
                    else if (rowText.Contains(@"房型："))
                    {
                        // This row is expected to hold five selects in this order: building type,
                        // rooms, halls, toilets and fitment. The counts are chosen by option
                        // value, so a RoomCount of 2 selects the option whose value is "2".
                        list = doc.GetElementsByTagName("select");
                        TextField field;

                        field = TextField.Create(list[0]);
                        TextField buildTypeField = curPage.GetFieldByName(field.FieldName);

                        field = TextField.Create(list[1]);
                        TextField roomField = curPage.GetFieldByName(field.FieldName);
                        field = TextField.Create(list[2]);
                        TextField officeField = curPage.GetFieldByName(field.FieldName);
                        field = TextField.Create(list[3]);
                        TextField toiletField = curPage.GetFieldByName(field.FieldName);
                        field = TextField.Create(list[4]);
                        TextField fitmentField = curPage.GetFieldByName(field.FieldName);

                        curPage.SetSelectByText(buildTypeField.Ele, CurrentHouseData.BuildType, 0);
                        curPage.SetSelectByValue(roomField.Ele, CurrentHouseData.HouseType.RoomCount.ToString(), 0);
                        curPage.SetSelectByValue(officeField.Ele, CurrentHouseData.HouseType.OfficeCount.ToString(), 0);
                        curPage.SetSelectByValue(toiletField.Ele, CurrentHouseData.HouseType.ToiletCount.ToString(), 0);
                        curPage.SetSelectByText(fitmentField.Ele, CurrentHouseData.ShortFitmentType, 3);
                        continue;
                    }
                    else if (rowText.Contains(@"厅室："))
                    {
                        // Same layout as the 房型 row without the building-type select, so fitment
                        // is the fourth select.
                        list = doc.GetElementsByTagName("select");
                        TextField field;

                        field = TextField.Create(list[0]);
                        TextField roomField = curPage.GetFieldByName(field.FieldName);

                        field = TextField.Create(list[1]);
                        TextField officeField = curPage.GetFieldByName(field.FieldName);
                        field = TextField.Create(list[2]);
                        TextField toiletField = curPage.GetFieldByName(field.FieldName);
                        field = TextField.Create(list[3]);
                        TextField fitmentField = curPage.GetFieldByName(field.FieldName);

                        curPage.SetSelectByValue(roomField.Ele, CurrentHouseData.HouseType.RoomCount.ToString(), 0);
                        curPage.SetSelectByValue(officeField.Ele, CurrentHouseData.HouseType.OfficeCount.ToString(), 0);
                        curPage.SetSelectByValue(toiletField.Ele, CurrentHouseData.HouseType.ToiletCount.ToString(), 0);
                        curPage.SetSelectByText(fitmentField.Ele, CurrentHouseData.ShortFitmentType, 1);
                        continue;
                    }
                    else if (rowText.Contains(@"小区："))
                    {
                        // The first input of the community row is cleared and the last input
                        // receives AreaName.
                        list = doc.GetElementsByTagName("input");
                        TextField field;

                        field = TextField.Create(list[0]);
                        TextField typeTextField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(typeTextField.Ele, "");

                        HtmlElement tempValueEle = list[list.Count - 1];
                        field = TextField.Create(tempValueEle);
                        TextField tempValueField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(tempValueField.Ele, CurrentHouseData.AreaName);
                    }
                    else if (rowText.Contains(@"面积："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[0]);
                        TextField areaField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(areaField.Ele, CurrentHouseData.BuildArea.ToString());
                    }
                    else if (rowText.Contains(@"楼层："))
                    {
                        // The first input gets ProFloor and the second gets FloorNum.
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[0]);
                        TextField floorField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(floorField.Ele, CurrentHouseData.HouseFloor.ProFloor.ToString());
                        field = TextField.Create(list[1]);
                        floorField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(floorField.Ele, CurrentHouseData.HouseFloor.FloorNum.ToString());
                    }
                    else if (rowText.Contains(@"租金：") || rowText.Contains(@"售价：")
                        || rowText.Contains(@"价格：") || rowText.Contains(@"转让费："))
                    {
                        // The first input gets the price. Office listings also set the unit select
                        // to 元/月. Other rentals choose the payment select by
                        // Payment.ToUpperString(), and only when the row has a select.
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[0]);
                        TextField priceField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(priceField.Ele, CurrentHouseData.Price.ToString());
                        if (CurrentHouseData.SubType == HouseDataSubType.Office)
                        {
                            list = doc.GetElementsByTagName("select");
                            field = TextField.Create(list[0]);//Select的第一个文本域
                            TextField priceTypeSelect = curPage.GetFieldByName(field.FieldName);
                            curPage.SetSelectByText(priceTypeSelect.Ele, @"元/月", 2);
                        }
                        else if (CurrentHouseData.DataType == HouseDataType.Rent)
                        {
                            list = doc.GetElementsByTagName("select");
                            if (list.Count > 0)
                            {
                                field = TextField.Create(list[0]);
                                TextField priceTypeSelect = curPage.GetFieldByName(field.FieldName);
                                curPage.SetSelectByText(priceTypeSelect.Ele, CurrentHouseData.RentData.Payment.ToUpperString(), 1);
                            }
                        }

                        continue;
                    }
                    else if (rowText.Contains(@"押金方式："))
                    {
                        list = doc.GetElementsByTagName("select");
                        TextField field = TextField.Create(list[0]);
                        TextField seasonSelect = curPage.GetFieldByName(field.FieldName);
                        // The deposit select is chosen by the text of Payment.To58String().
                        curPage.SetSelectByText(seasonSelect.Ele, CurrentHouseData.RentData.Payment.To58String(), 6);
                    }
                    else if (rowText.Contains(@"出租间介绍："))
                    {
                        list = doc.GetElementsByTagName("select");
                        TextField field;

                        field = TextField.Create(list[0]);
                        TextField roomField = curPage.GetFieldByName(field.FieldName);
                        field = TextField.Create(list[1]);
                        TextField orientationField = curPage.GetFieldByName(field.FieldName);
                        field = TextField.Create(list[2]);
                        TextField restrictField = curPage.GetFieldByName(field.FieldName);

                        curPage.SetSelectByText(roomField.Ele, CurrentHouseData.RentData.Room, 0);
                        curPage.SetSelectByText(orientationField.Ele, CurrentHouseData.RentData.Orientation, 1);
                        curPage.SetSelectByText(restrictField.Ele, CurrentHouseData.RentData.Restrict, 0);
                    }
                    else if (rowText.Contains(@"房屋配置："))
                    {
                        // The input at index 1 stands for the checkbox group. Boxes are ticked by
                        // matching their parent text against HouseHave.
                        list = doc.GetElementsByTagName("input");

                        TextField field = TextField.Create(list[1]);
                        TextField houseHaveField = curPage.GetFieldByName(field.FieldName);
                        curPage.SelectedCheckboxByParentText(houseHaveField.Ele, CurrentHouseData.RentData.HouseHave);
                    }
                    else if (rowText.Contains(@"标题："))
                    {
                        // The title is padded with "__" pairs until it has at least 7 characters,
                        // then cut to 28. For example, a 3-character title gets two pairs and
                        // reaches 7, and a 4-character title also gets two pairs and reaches 8.
                        string titleHtml = CurrentHouseData.Title;
                        for (int i = 7 - titleHtml.Length; i > 0; i -= 2)
                        {
                            titleHtml += "__";
                        }

                        if (titleHtml.Length > 28) titleHtml = titleHtml.Substring(0, 28);
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[list.Count - 1]);
                        TextField titleField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(titleField.Ele, titleHtml);
                    }
                    else if (rowText.Contains(@"地址："))
                    {
                        // The first select chooses the district by Wymc. The page's localarea
                        // script value is then parsed so that the second select can receive a
                        // community id.
                        list = doc.GetElementsByTagName("select");

                        TextField field = TextField.Create(list[0]);
                        TextField areaField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetSelectByText(areaField.Ele, CurrentHouseData.Wymc, 1);
                        string strLocalArea = HouseHelper.Instance.GetValueByParamName(curHtml, @"localarea", string.Empty);

                        if (!string.IsNullOrEmpty(strLocalArea))
                        {
                            strLocalArea = CrawlHelper.ConvertUnionToGB2312(strLocalArea);//解决unicode网页编码问题
                        }

                        Dictionary<string, string> dicAreahash = new Dictionary<string, string>();
                        List<string> areaNameList = new List<string>();
                        // Finds the selected district's block, written "{value:{" or ",value:{",
                        // which runs up to "}},". From "regpy:{" onward the block is split on
                        // "},". Each entry gives rl_rid, read up to the next comma, and rl_name,
                        // read from the last "rl_name:" to the end. So "rl_rid:12,rl_name:abc"
                        // maps abc to 12.
                        string findFlag = @"{" + areaField.FieldValue + ":{";

                        const string endFindFlag = @"}},";
                        int findIndex = strLocalArea.IndexOf(findFlag);
                        if (findIndex == -1)
                        {
                            findFlag = "," + areaField.FieldValue + ":{";
                            findIndex = strLocalArea.IndexOf(findFlag);
                        }
                        if (findIndex > -1)
                        {
                            int endIndex = strLocalArea.IndexOf(endFindFlag, findIndex);
                            if (endIndex > findIndex)
                            {

                                string localAreaStr = strLocalArea.Substring(findIndex, endIndex - findIndex);

                                findIndex = localAreaStr.IndexOf(@"regpy:{");
                                if (findIndex > -1)
                                {
                                    localAreaStr = localAreaStr.Substring(findIndex);
                                }


                                string areaSplitFlag = @"},";
                                findIndex = 0;
                                while (true)
                                {
                                    endIndex = localAreaStr.IndexOf(areaSplitFlag, findIndex);
                                    if (endIndex > findIndex)
                                    {
                                        string subStr = localAreaStr.Substring(findIndex, endIndex - findIndex);

                                        string rlID = null, name = null;

                                        CrawlHelper.TrySubString(subStr, @"rl_rid:", @",", out rlID);
                                        string andName = @"rl_name:";
                                        int andIndex = subStr.LastIndexOf(andName);
                                        if (andIndex > -1)
                                        {
                                            andIndex += andName.Length;
                                            name = subStr.Substring(andIndex);
                                        }

                                        if (!string.IsNullOrEmpty(rlID) && !string.IsNullOrEmpty(name))
                                        {
                                            dicAreahash[name] = rlID;
                                            areaNameList.Add(name);
                                        }

                                        findIndex = endIndex + areaSplitFlag.Length;
                                    }
                                    else
                                    {
                                        // The last entry has no trailing "},", so its name is read
                                        // only up to "}".
                                        string subStr = localAreaStr.Substring(findIndex);
                                        string rlID = null, name = null;
                                        CrawlHelper.TrySubString(subStr, @"rl_rid:", @",", out rlID);
                                        CrawlHelper.TrySubString(subStr, @"rl_name:", @"}", out name);

                                        if (!string.IsNullOrEmpty(rlID) && !string.IsNullOrEmpty(name))
                                        {
                                            dicAreahash[name] = rlID;
                                            areaNameList.Add(name);
                                        }
                                        break;
                                    }
                                }

                                field = TextField.Create(list[1]);
                                TextField villField = curPage.GetFieldByName(field.FieldName);

                                string villName = null;
                                // The chosen name is the first one that contains CommName, or else
                                // the last name parsed. Its id is written straight into the second
                                // select's value.
                                foreach (string key in areaNameList)
                                {
                                    if (CrawlHelper.ContainsString(key, CurrentHouseData.CommName))
                                    {
                                        villName = key;
                                        break;
                                    }
                                }
                                if (string.IsNullOrEmpty(villName) && areaNameList.Count > 0)
                                {
                                    villName = areaNameList[areaNameList.Count - 1];
                                }
                                if (!string.IsNullOrEmpty(villName))
                                {
                                    villField.FieldValue = dicAreahash[villName];
                                }
                            }
                        }
                        //地址
                        string address = CurrentHouseData.Address;
                        // Addresses of 30 characters or more are cut to their first 28 characters.
                        // The address goes into the row's first input.
                        if (address.Length >= 30) address = address.Substring(0, 28);
                        List<HtmlElement> inputList = doc.GetElementsByTagName("input");
                        field = TextField.Create(inputList[0]);
                        TextField addressField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(addressField.Ele, address);

                    }
                    else if (rowText.Contains(@"内容："))
                    {
                        // The content is padded with "__" pairs until it has at least 11
                        // characters. For example, 8 characters becomes 10 and then 12.
                        string content = CurrentHouseData.ContentText;
                        for (int i = 11 - content.Length; i > 0; i -= 2)
                        {
                            content += "__";
                        }
                        list = doc.GetElementsByTagName("textarea");
                        TextField field = TextField.Create(list[list.Count - 1]);
                        TextField textareaField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(textareaField.Ele, content);
                    }
                    else if (rowText.Contains(@"联系电话："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[list.Count - 1]);
                        TextField telField = curPage.GetFieldByName(field.FieldName);
                        // The phone number comes from the base class's MobileNo, and the contact
                        // name below from the current user's DisplayName.
                        curPage.SetFieldValue(telField.Ele, this.MobileNo);
                    }
                    else if (rowText.Contains(@"年代："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[list.Count - 1]);
                        TextField yearField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(yearField.Ele, CurrentHouseData.HouseAge.ToString());
                    }
                    else if (rowText.Contains(@"联系人："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[list.Count - 1]);
                        TextField nameField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(nameField.Ele, HouseGlobal.CurrentUser.DisplayName);
                    }
                    else if (rowText.Contains(@"所在小区："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[list.Count - 1]);
                        TextField areaField = curPage.GetFieldByName(field.FieldName);
                        curPage.SetFieldValue(areaField.Ele, CurrentHouseData.AreaName);
                    }
                    else if (rowText.Contains(@"Email："))
                    {
                        list = doc.GetElementsByTagName("input");
                        TextField field = TextField.Create(list[0]);
                        TextField emailField = curPage.GetFieldByName(field.FieldName);
                        // The e-mail is filled only when the form did not already supply a value.
                        if (string.IsNullOrEmpty(emailField.FieldValue))
                        {
                            curPage.SetFieldValue(emailField.Ele, HouseGlobal.CurrentUser.Email);
                        }
                    }
                    else if (rowText.Contains(@"验证码"))
                    {
                        list = doc.GetElementsByTagName("input");
                        // The captcha row records the id of its first input and asks the user for
                        // the code with a freshly fetched image. Submission is left to
                        // InputImageCodeCallback.
                        imgValidateElementID = list[0].GetAttributeString("id", string.Empty);
                        InputImageCodeArgs arg = new InputImageCodeArgs(this, ReGetImageCode(), @"请输入发布验证码");
                        UserInputImageCode.Invoke(arg);
                    }
                }
            }

            // With no captcha row, the form is submitted at once with no code.
            if (string.IsNullOrEmpty(imgValidateElementID))
            {
                SubmitForm(string.Empty);
            }
        }

        /// <summary>
        /// 提交表单,得到信息的链接地址
        /// </summary>
        private void GetHouseLink()
        {
            // At this point curHtml holds the submit response and PostHelper.Url holds the page
            // the submission ended on.
            string url = CurUrl;
            string msg = "发布失败。";
            string okValue = curHtml;
            // On 成功, the method waits two minutes, then reads postid from the final URL. The first
            // anchor whose href matches succReg or contains that id is reported as the successful
            // link.
            if (okValue.Contains("成功"))
            {
                Thread.Sleep(120000);
                string postId = HouseHelper.Instance.GetUrlParamByName(PostHelper.Url, "postid");
                curDoc = HtmlDocument.Create(okValue);
                foreach (HtmlElement ele in curDoc.GetElementsByTagName("a"))
                {
                    string href = ele.GetAttributeString("href", string.Empty);
                    if (succReg.IsMatch(href) || CrawlHelper.ContainsString(href, postId))
                    {
                        ItemPostStop(HousePostStatus.Create(true, ele.GetAttributeString("href", string.Empty), postId));
                        return;
                    }
                }

                // Fallback: in a row containing 链接为, the first non-empty href is taken as the
                // link.
                List<HtmlElement> list = curDoc.GetElementsByTagName("tr");
                foreach (HtmlElement ele in list)
                {
                    if (ele.Text.Contains(@"链接为"))
                    {
                        List<HtmlElement> aList = ele.GetElementsByTagName("a");
                        foreach (HtmlElement aEle in aList)
                        {
                            string urlAddress = aEle.GetAttributeString("href", string.Empty);
                            if (!string.IsNullOrEmpty(urlAddress))
                            {
                                ItemPostStop(HousePostStatus.Create(true, urlAddress, postId));
                                return;
                            }
                        }
                    }
                }

                // A pending manual review is reported as not posted, with an explanatory message
                // and no link.
                if (okValue.Contains(@"人工审核"))
                {
                    ItemPostStop(HousePostStatus.Create(false, "该信息发布成功, 需人工审核后才能显示", ""));
                    return;
                }

            }

            // Failure path: the message is the frequent-posting text, or else the text of the ul
            // with class success-ul, or else the default 发布失败. Errors during this lookup are
            // logged, and PostNext still runs.
            LogManager.Error(Tag + "GetHouseLink:" + okValue);
            try
            {
                if (okValue.Contains(@"您发布信息过于频繁"))
                {
                    msg = @"您发布信息过于频繁，请休息一下，稍后再继续发布吧。";
                }
                else
                {
                    foreach (HtmlElement ele in curDoc.GetElementsByTagName("ul"))
                    {
                        if (ele.CssClass == @"success-ul")
                        {
                            msg = ele.Text.Trim();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("LiebiaoPost 获取发布状态失败 url  = " + url, ex);
            }

            PostNext(msg);
        }

        private void SubmitForm(string imageCode)
        {
            // The code is put into the field found by id. If there is no such field, SetValue is
            // called with the id as the name.
            if (!string.IsNullOrEmpty(imageCode))
            {
                LogManager.Error(Tag + "SubmitForm:" + curHtml);
                TextField f = curPage.GetFieldById(imgValidateElementID);
                if (f != null)
                {
                    f.FieldValue = imageCode;
                }
                else if (!string.IsNullOrEmpty(imgValidateElementID))
                {
                    curPage.SetValue(imgValidateElementID, imageCode);
                }
            }

            // Action resolution works as in SubmitLogin, using CurUrl as both the fallback and the
            // base.
            string formUrl = curPage.Form.GetAttributeString("action", string.Empty);

            if (string.IsNullOrEmpty(formUrl))
            {
                formUrl = CurUrl;
            }
            else
            {
                formUrl = GetContextUrl(CurUrl, formUrl);
            }

            string html = null;
            // The method waits ten seconds before sending the form through UploadImages, with
            // CurUrl as referer.
            Thread.Sleep(10000);
            this.PostHelper.UploadImages(formUrl, CurUrl, curPage, null, out html);
            if (!string.IsNullOrEmpty(html))
            {
                // A posting-limit page waits two minutes and then skips the listing with an
                // explanation.
                if (html.Contains("发布信息的限制"))
                {
                    Thread.Sleep(120000);
                    this.PostNext("同一个IP发布信息过于频繁，列表网不允许48小时内发布相同的信息");
                }
                else
                {
                    // The response URL and HTML are stored for GetHouseLink, which reads them
                    // instead of taking parameters.
                    CurUrl = PostHelper.Url;
                    curHtml = html;
                    curDoc = HtmlDocument.Create(html);
                    GetHouseLink();
                }
            }
            else
            {
                DoNext();
            }
        }

        #endregion

        #region 图片处理

        /// <summary>
        /// 上传图片,列表网一次只能上传4张
        /// </summary>
        public void UploadImage(int picIndex, List<string> imgFileNameList)
        {
            // Uploads one image per call and recurses with the next index. It stops at the smaller
            // of the image count and maxPicCount. A failed upload adds no name, and the next image
            // is still tried.
            if (picIndex < CurrentHouseData.AllImages.Count
                && picIndex < maxPicCount)
            {
                HouseImage item = CurrentHouseData.AllImages[picIndex];
                Dictionary<string, string> partField = new Dictionary<string, string>();
                // Each upload sends the Upload and Filename parts, an extra User-Agent header, and
                // the file under the part name lbImgData.
                partField["Upload"] = "Submit Query";
                partField["Filename"] = Path.GetFileName(item.LocalImage);

                Dictionary<string, string> addHeader = new Dictionary<string, string>();

                addHeader["User-Agent"] = "Shockwave Flash";

                //上传图片
                string imageUrl = UploadImage(item, partField, addHeader, uploadImgUrl, CurUrl, "lbImgData", "application/octet-stream");

                //从图片链接中获取图片的文件名
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    // Only the text after the last '/' is stored, so ".../a/b/c.jpg" yields
                    // "c.jpg". A slash at position 0 stores nothing.
                    int index = imageUrl.LastIndexOf('/');
                    if (index > 0)
                    {
                        string imgName = imageUrl.Substring(index + 1, imageUrl.Length - 1 - index);//图片名，形式如2010/269/20100926-143000-7079.jpg
                        imgFileNameList.Add(imgName);
                    }
                }
                //图片索引+1，并且递归调用
                UploadImage(picIndex + 1, imgFileNameList);
            }
        }

        #endregion

        #region 输入验证码后的操作，以及更新验证码功能的实现

        public override void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
            // Codes that are not 4 characters after trimming are rejected before any request, so
            // the user can try again.
            if (imageCode.Trim().Length != 4)
            {
                callback.Invoke(false, @"验证码的长度不正确");
                return;
            }

            // The site checks the code first. Only a response exactly equal to "success" (ordinal,
            // case-sensitive) leads to submission. Any other non-empty reply asks for the code
            // again, and an empty reply skips the listing.
            string ajaxValidURL = string.Format(ajaxValidateUrl, imgValidateElementID, imgValidateElementID,
                _ran.Next(), imgValidateElementID, imageCode);

            string html = PostHelper.DownloadString(ajaxValidURL, CurUrl);

            if (string.IsNullOrEmpty(html))
            {
                PostNext(@"提交验证码失败，请联系客服人员");
                return;
            }

            if (string.Compare(html, @"success") == 0)
            {
                callback.Invoke(true, string.Empty);
                SubmitForm(imageCode);
            }
            else
            {
                callback.Invoke(false, @"验证码错误,请重新输入.");
            }
        }

        private static readonly string NeedCheckAfterPostUrlRegex = @"http://post\.liebiao\.com/manage/\d+";

        public override void ReGetImageCode(System.Action<System.Drawing.Image> callback)
        {
            // The callback runs synchronously with a newly downloaded image.
            callback.Invoke(ReGetImageCode());
        }

        public override System.Drawing.Image ReGetImageCode()
        {

            //生成请求地址
            string imgUrl = GetContextUrl(CurUrl, @"/cgi-bin/captcha.php?sid=" + _ran.Next().ToString());
            return PostHelper.GetImage(imgUrl, CurUrl, null);
        }

        #endregion
    }
}
