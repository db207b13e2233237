/*
 * A form read from HTML: its input, select and textarea fields in document order, set by a poster
 * and then sent by PostHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HouseCommon;
using Openlab.Utils.Html;

namespace HouseClient
{
    /// <summary>
    /// One form field as a name and value; fields read from HTML keep their element in Ele, while
    /// fields added by code have Ele null, so GetFieldById and the radio and checkbox helpers never
    /// see them.
    /// </summary>
    public class TextField
    {
        public TextField(string name, string value)
        {
            FieldName = name;
            FieldValue = value;
        }

        public string FieldName { get; set; }

        public string FieldValue { get; set; }

        public HtmlElement Ele { get; set; }

        /// <summary>
        /// The input's type, or select or textarea.
        /// </summary>
        public string Type { get; set; }

        public bool Checked { get; set; }

        /// <summary>
        /// Radios and checkboxes go out only when checked.
        /// </summary>
        public bool IsSent => (Type != "radio" && Type != "checkbox") || Checked;

        public static TextField Create(HtmlElement ele)
        {
            // An input's type attribute is lower-cased and defaults to "text", so <input
            // type="CHECKBOX"> gives "checkbox" and a bare <input> gives "text"; select and
            // textarea take their tag name.
            string type = ele.TagName == "input" ? ele.GetAttributeString("type", "text").ToLowerInvariant() : ele.TagName;
            string value = ele.GetAttributeString("value", string.Empty);
            if (type == "textarea")
            {
                // A textarea carries its value as its text, so the value attribute read above is
                // replaced.
                value = ele.Text;
            }
            else if (type == "select")
            {
                List<HtmlElement> options = ele.GetElementsByTagName("option");
                // The first option with a selected attribute wins, else the first option; a select
                // with no options gives an empty value.
                HtmlElement selected = options.FirstOrDefault(o => o.GetAttributeString("selected", null) != null) ?? options.FirstOrDefault();
                value = selected == null ? string.Empty : OptionValue(selected);
            }
            // Checked only asks whether the checked attribute is present, whatever its value; a
            // missing name gives an empty FieldName, which the page constructor drops.
            return new TextField(ele.GetAttributeString("name", string.Empty), value)
            {
                Ele = ele,
                Type = type,
                Checked = ele.GetAttributeString("checked", null) != null
            };
        }

        /// <summary>
        /// A missing value attribute falls back to the option's trimmed text, so &lt;option&gt; 整租
        /// &lt;/option&gt; gives "整租".
        /// </summary>
        internal static string OptionValue(HtmlElement option)
        {
            return option.GetAttributeString("value", option.Text.Trim());
        }
    }

    public class FileTextField : TextField
    {
        /// <summary>
        /// FieldValue holds the local file path; PostHelper.UploadImages reads the bytes from
        /// Image.LocalImage and sends only the file name.
        /// </summary>
        public FileTextField(HtmlElement ele, HouseImage image, string name, string contentType)
            : base(name, image.LocalImage)
        {
            Ele = ele;
            Image = image;
            ContentType = contentType;
            Type = "file";
        }

        public HouseImage Image { get; private set; }

        public string ContentType { get; private set; }
    }

    public class HousePostWebPage
    {
        private static readonly string[] fieldTags = { "input", "select", "textarea" };

        /// <summary>
        /// A null form gives an empty page, which UploadImage fills through AddField.
        /// </summary>
        public HousePostWebPage(HtmlElement form)
        {
            Form = form;
            if (form != null)
            {
                // All descendant elements are walked in document order, so Fields keeps the form's
                // order, which is the order PostForm and UploadImages send them in.
                foreach (HtmlElement ele in form.GetElementsByTagName("*").Where(e => fieldTags.Contains(e.TagName)))
                {
                    TextField field = TextField.Create(ele);
                    // Unnamed fields and file inputs are left out; files come in only as
                    // FileTextFields added by code.
                    if (!string.IsNullOrEmpty(field.FieldName) && field.Type != "file")
                    {
                        Fields.Add(field);
                    }
                }
            }
        }

        public HtmlElement Form { get; private set; }

        public List<TextField> Fields { get; } = new List<TextField>();

        /// <summary>
        /// The page of the first form in the html.
        /// </summary>
        public static HousePostWebPage Create(string html)
        {
            // Html with no form gives a page whose Form is null, which PostForm treats as a post.
            return new HousePostWebPage(HtmlDocument.Create(html).GetElementsByTagName("form").FirstOrDefault());
        }

        /// <summary>
        /// The html of the form at the index, counted from 0.
        /// </summary>
        public static string GetFormHtmlByIndex(string html, int index)
        {
            // An index past the last form throws ArgumentOutOfRangeException.
            return HtmlDocument.Create(html).GetElementsByTagName("form")[index].OuterHtml;
        }

        public TextField GetFieldByName(string name)
        {
            // Radios and checkboxes share a name, so this returns only the first of a group.
            return Fields.FirstOrDefault(f => f.FieldName == name);
        }

        public TextField GetFieldById(string id)
        {
            return Fields.FirstOrDefault(f => f.Ele != null && f.Ele.GetAttributeString("id", null) == id);
        }

        public void AddField(TextField field)
        {
            Fields.Add(field);
        }

        /// <summary>
        /// Sets the field of that name, adding it when the form has none.
        /// </summary>
        public void SetValue(string name, string value)
        {
            TextField field = GetFieldByName(name);
            if (field == null)
            {
                // The new field goes at the end, so it is sent last; its Type is null, so IsSent
                // is true.
                AddField(new TextField(name, value));
            }
            else
            {
                field.FieldValue = value;
            }
        }

        public void SetFieldValue(HtmlElement ele, string value)
        {
            // FieldOf throws InvalidOperationException when the element is not among Fields, such
            // as an unnamed element.
            FieldOf(ele).FieldValue = value;
        }

        /// <summary>
        /// Selects the first option whose text holds the text, else the option at defaultIndex;
        /// a defaultIndex out of range leaves the select as it is.
        /// </summary>
        public void SetSelectByText(HtmlElement ele, string text, int defaultIndex)
        {
            // ContainsString is case-insensitive and false for empty text, so an empty text always
            // falls to defaultIndex.
            SelectOption(ele, o => CrawlHelper.ContainsString(o.Text, text), defaultIndex);
        }

        public void SetSelectByValue(HtmlElement ele, string value, int defaultIndex)
        {
            SelectOption(ele, o => TextField.OptionValue(o) == value, defaultIndex);
        }

        public void SelectedRadioByValue(HtmlElement ele, string value)
        {
            Check(ele, f => f.FieldValue == value);
        }

        public void SelectRadioByNextText(HtmlElement ele, string text, int defaultIndex)
        {
            List<TextField> group = Group(ele);
            // When nothing matches and defaultIndex is out of range, chosen is null and the call
            // below unchecks every radio of the group.
            TextField chosen = group.FirstOrDefault(f => CrawlHelper.ContainsString(NextText(f.Ele), text))
                ?? (defaultIndex >= 0 && defaultIndex < group.Count ? group[defaultIndex] : null);
            Check(ele, f => f == chosen);
        }

        public void SelectedCheckboxByValues(HtmlElement ele, List<string> houseHave)
        {
            // Every box of the group is set to true or false, so boxes the form had checked are
            // cleared unless listed.
            Check(ele, f => houseHave.Contains(f.FieldValue));
        }

        public void SelectedCheckboxByParentText(HtmlElement ele, List<string> houseHave)
        {
            // Fits boxes wrapped in a label, such as <label><input type="checkbox"> 床</label>,
            // whose parent text is "床".
            Check(ele, f => houseHave.Contains(f.Ele.Parent.Text.Trim()));
        }

        public void SelectedCheckboxByNextText(HtmlElement ele, List<string> houseHave)
        {
            Check(ele, f => houseHave.Contains(NextText(f.Ele)));
        }

        private TextField FieldOf(HtmlElement ele)
        {
            // Equals compares the underlying HtmlNode, so a new wrapper of the same node still
            // matches.
            return Fields.First(f => ele.Equals(f.Ele));
        }

        /// <summary>
        /// The radios or checkboxes that share the element's name.
        /// </summary>
        private List<TextField> Group(HtmlElement ele)
        {
            string name = ele.GetAttributeString("name", string.Empty);
            // Fields added by code have no element and are kept out of a group even when their
            // name matches.
            return Fields.Where(f => f.FieldName == name && f.Ele != null).ToList();
        }

        private void Check(HtmlElement ele, Func<TextField, bool> isChecked)
        {
            foreach (TextField field in Group(ele))
            {
                field.Checked = isChecked(field);
            }
        }

        private void SelectOption(HtmlElement ele, Func<HtmlElement, bool> match, int defaultIndex)
        {
            List<HtmlElement> options = ele.GetElementsByTagName("option");
            HtmlElement option = options.FirstOrDefault(match)
                ?? (defaultIndex >= 0 && defaultIndex < options.Count ? options[defaultIndex] : null);
            if (option != null)
            {
                // Only the field's value changes; the option elements' selected attributes stay as
                // parsed.
                FieldOf(ele).FieldValue = TextField.OptionValue(option);
            }
        }

        private static string NextText(HtmlElement ele)
        {
            // The next sibling is often the text node after the input, such as "整租" in <input
            // type="radio">整租.
            return ele.NextSibling == null ? string.Empty : ele.NextSibling.Text.Trim();
        }
    }
}
