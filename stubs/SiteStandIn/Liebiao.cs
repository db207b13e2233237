/*
 * Stand-in for www.liebiao.com and post.liebiao.com (UTF-8): the city list, login, the post form
 * of a city and category with its drawn captcha, image uploads, the manage page of a new listing
 * and its view page on the city host.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SiteStandIn
{
    public partial class SiteServer
    {
        private static readonly string[][] liebiaoCities =
        {
            new[] { "beijing", "北京" }, new[] { "dongguan", "东莞" }, new[] { "wulumuqi", "乌鲁木齐" }
        };

        private const string CaptchaChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// Districts and, inside each, the estates the post form's script offers, as region id,
        /// name, then estate id and name pairs.
        /// </summary>
        private static readonly string[][] liebiaoAreas =
        {
            new[] { "1", "朝阳", "11", "望京", "12", "国贸" }, new[] { "2", "海淀", "21", "中关村" }
        };

        private void Liebiao(Call call)
        {
            Session session = SessionOf(call, ".liebiao.com");
            Match view = Regex.Match(call.Path, @"^/\w+/(\d+)\.html$");
            if (view.Success)
            {
                View(call, "liebiao", view.Groups[1].Value);
            }
            else if (call.Host == "www.liebiao.com" && call.Path == "/my/login.php")
            {
                LiebiaoLogin(call, session);
            }
            else if (call.Host == "www.liebiao.com" && call.Path == "/")
            {
                // Without the root cookie the site sends a visitor to a city of its own.
                if (call.Cookie("root") != "1")
                    call.Redirect("http://beijing.liebiao.com/");
                else
                    call.Reply("<html><body>" + string.Concat(liebiaoCities.Select(c =>
                        "<a href=\"http://" + c[0] + ".liebiao.com/\" onclick=\"selectArea('" + c[0] + "');\">" + c[1] + "</a> ")) + "</body></html>");
            }
            else if (call.Host != "post.liebiao.com" && call.Path == "/")
            {
                string city = call.Host.Substring(0, call.Host.IndexOf('.'));
                call.Reply("<html><body><a href=\"http://post.liebiao.com/?cid=" + city + "\">免费发布信息</a></body></html>");
            }
            else if (call.Path == "/")
            {
                LiebiaoPostForm(call, session);
            }
            else if (call.Path == "/cgi-bin/upload.php")
            {
                call.Reply("http://img.liebiao.com/" + DateTime.Now.ToString("yyyy/ddd") + "/" + StoreImage(call.Files["lbImgData"]));
            }
            else if (call.Path == "/cgi-bin/captcha.php")
            {
                session.Captcha = new string(Enumerable.Range(0, 4).Select(i => CaptchaChars[random.Next(CaptchaChars.Length)]).ToArray());
                call.Reply("image/png", DrawCaptcha(session.Captcha));
            }
            else if (call.Path == "/cgi-bin/check_vcode.php")
            {
                call.Reply(IsCaptcha(session, call.Query[call.Query["name"]]) ? "success" : "fail");
            }
            else if (call.Path == "/cgi-bin/post.php" && call.IsPost)
            {
                LiebiaoSubmit(call, session);
            }
            else if (call.Path.StartsWith("/manage/"))
            {
                Listing listing = Listings.FirstOrDefault(l => l.Site == "liebiao" && "/manage/" + l.Id == call.Path);
                if (listing == null)
                {
                    NotFound(call);
                    return;
                }
                string link = "http://" + listing.Kind.Split('/')[0] + ".liebiao.com/fang/" + listing.Id + ".html";
                call.Reply("<html><body><table><tr><td>发布成功！信息的链接为 <a href=\"" + link + "\">" + link + "</a></td></tr></table></body></html>");
            }
            else
            {
                NotFound(call);
            }
        }

        private void LiebiaoLogin(Call call, Session session)
        {
            string error = string.Empty;
            if (call.IsPost)
            {
                session.User = FindAccount(call.Form["account"], call.Form["password"]);
                if (session.User != null)
                {
                    call.Redirect("http://www.liebiao.com/");
                    return;
                }
                error = "<span class=\"validatorError\">用户名或密码错误</span>";
            }
            call.Reply("<html><body>" + error + "<form action=\"login.php?act=login\" method=\"post\"><input name=\"account\">"
                + "<input type=\"password\" name=\"password\"><input type=\"submit\" value=\"登录\"></form></body></html>");
        }

        /// <summary>
        /// The category list, or with a subcatid the post form; both only for a logged-in user.
        /// </summary>
        private void LiebiaoPostForm(Call call, Session session)
        {
            string cid = call.Query["cid"], subcatid = call.Query["subcatid"];
            if (session.User == null)
            {
                call.Reply("<html><body>请先<a href=\"http://www.liebiao.com/my/login.php\">登录</a></body></html>");
                return;
            }
            if (subcatid == null)
            {
                call.Reply("<html><body>" + string.Concat(new[] { "1001", "1002", "1005", "1009" }.Select(s =>
                    "<a href=\"?cid=" + cid + "&catid=10&subcatid=" + s + "\">" + s + "</a> ")) + "</body></html>");
                return;
            }
            session.Token = random.Next(100000, 999999).ToString() + random.Next(100000, 999999);
            string localarea = "{" + string.Join(",", liebiaoAreas.Select(a => a[0] + ":{regpy:{"
                + string.Join(",", Enumerable.Range(0, (a.Length - 2) / 2).Select(i => "r" + i + ":{rl_rid:" + a[2 + 2 * i] + ",rl_name:" + Escape(a[3 + 2 * i]) + "}"))
                + "}}")) + ",0:{}}";
            call.Reply("<html><head><title>填写详情</title><script>var localarea = " + localarea + ";</script>"
                + "<script>function checkPost(f){var e=document.createElement('input');e.name='post'+'_token';e.value='"
                + session.Token.Substring(0, 6) + "'+'" + session.Token.Substring(6) + "';f.appendChild(e);}</script></head><body><h2>填写详情</h2>"
                + "<form action=\"/search.php\" method=\"get\"><input name=\"q\"></form>"
                + "<form id=\"postform\" action=\"/cgi-bin/post.php?cid=" + cid + "&subcatid=" + subcatid + "\" method=\"post\" enctype=\"multipart/form-data\"><table>"
                + "<tr class=\"hc\"><td>类别：</td><td><input type=\"hidden\" name=\"catid\" value=\"10\"></td></tr>"
                + "<tr><td>租赁方式：</td><td><input type=\"radio\" name=\"rent_type\" value=\"1\" checked>整租 <input type=\"radio\" name=\"rent_type\" value=\"2\">合租</td></tr>"
                + "<tr><td>租售：</td><td><input type=\"radio\" name=\"deal\" value=\"1\">出租 <input type=\"radio\" name=\"deal\" value=\"2\">出售</td></tr>"
                + "<tr><td>信息来源：</td><td><input type=\"radio\" name=\"source\" value=\"1\">个人 <input type=\"radio\" name=\"source\" value=\"2\">经纪人</td></tr>"
                + "<tr><td>房型：</td><td>" + Select("build_type", "普通住宅", "公寓", "别墅", "平房") + Select("room", "1", "2", "3", "4", "5")
                + Select("hall", "0", "1", "2", "3") + Select("toilet", "0", "1", "2", "3") + Select("fitment", "毛坯", "简装", "中等装修", "精装修", "豪华装修") + "</td></tr>"
                + "<tr><td>小区：</td><td><input type=\"text\" name=\"comm_input\" value=\"输入小区名\"><input type=\"hidden\" name=\"comm_name\"></td></tr>"
                + "<tr><td>面积：</td><td><input name=\"area_size\">平米</td></tr>"
                + "<tr><td>楼层：</td><td>第<input name=\"floor\">层 共<input name=\"floor_total\">层</td></tr>"
                + "<tr><td>价格：</td><td><input name=\"price\">" + Select("pay_type", "面议", "押一付一", "押一付三", "押二付一", "押二付三", "元/月") + "</td></tr>"
                + "<tr><td>押金方式：</td><td>" + Select("deposit", "押1付1", "押1付3", "押2付1", "押2付3", "面议") + "</td></tr>"
                + "<tr><td>出租间介绍：</td><td>" + Select("room_kind", "主卧", "次卧", "单间") + Select("orientation", "南", "北", "东", "西")
                + Select("restrict", "男女不限", "限女生", "限男生") + "</td></tr>"
                + "<tr><td>房屋配置：</td><td>" + string.Concat(new[] { "床", "空调", "热水器", "宽带" }.Select((t, i) =>
                    "<label><input type=\"checkbox\" name=\"peizhi[]\" value=\"" + (i + 1) + "\">" + t + "</label> ")) + "</td></tr>"
                + "<tr><td>标题：</td><td><input name=\"title\"></td></tr>"
                + "<tr><td>地址：</td><td><select name=\"region\">" + string.Concat(liebiaoAreas.Select(a => "<option value=\"" + a[0] + "\">" + a[1] + "</option>"))
                + "</select><select name=\"village\"></select><input name=\"address\"></td></tr>"
                + "<tr><td>内容：</td><td><textarea name=\"content\"></textarea></td></tr>"
                + "<tr><td>联系电话：</td><td><input name=\"phone\"></td></tr>"
                + "<tr><td>年代：</td><td><input name=\"build_year\"></td></tr>"
                + "<tr><td>联系人：</td><td><input name=\"contact\"></td></tr>"
                + "<tr><td>Email：</td><td><input name=\"email\"></td></tr>"
                + "<tr><td>验证码：</td><td><input id=\"vcode\" name=\"vcode\"><img src=\"/cgi-bin/captcha.php\"></td></tr>"
                + "<tr><td></td><td><input type=\"submit\" id=\"submit\" value=\"发布\" onclick=\"checkPost(this.form)\"></td></tr>"
                + "</table></form></body></html>");
        }

        private void LiebiaoSubmit(Call call, Session session)
        {
            string error = null;
            if (session.User == null || session.Token == null || call.Form["post_token"] != session.Token)
                error = "页面已过期，请重新发布";
            else if (!IsCaptcha(session, call.Form["vcode"]))
                error = "验证码错误";
            else if (string.IsNullOrEmpty(call.Form["title"]))
                error = "请填写标题";
            session.Captcha = null;
            session.Token = null;
            if (error != null)
            {
                call.Reply("<html><body><ul class=\"success-ul\"><li>" + error + "</li></ul></body></html>");
                return;
            }
            Listing listing = Store("liebiao", call.Query["cid"] + "/" + call.Query["subcatid"], session.User, call.Form);
            listing.Images.AddRange(call.Form.GetValues("bimage[]") ?? new string[0]);
            call.Redirect("http://post.liebiao.com/manage/" + listing.Id + "?postid=" + listing.Id);
        }

        private static bool IsCaptcha(Session session, string code)
        {
            return session.Captcha != null && string.Equals(session.Captcha, code, StringComparison.OrdinalIgnoreCase);
        }

        private byte[] DrawCaptcha(string code)
        {
            using (Bitmap bitmap = new Bitmap(80, 30))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 14))
            using (MemoryStream png = new MemoryStream())
            {
                g.Clear(Color.White);
                for (int i = 0; i < 4; i++)
                {
                    g.DrawLine(Pens.Gray, random.Next(80), random.Next(30), random.Next(80), random.Next(30));
                }
                g.DrawString(code, font, Brushes.Black, 4, 4);
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>
        /// Text with every non-ASCII character written as a \uXXXX escape, as the site's script
        /// data holds it.
        /// </summary>
        private static string Escape(string text)
        {
            return string.Concat(text.Select(c => c < 128 ? c.ToString() : "\\u" + ((int)c).ToString("x4")));
        }
    }
}
