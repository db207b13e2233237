/*
 * Stand-in for the HTML part of the outside utility library Openlab.Utils, which cannot be had:
 * HtmlDocument and HtmlElement over the NuGet package HtmlAgilityPack.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HtmlAgilityPack;

namespace Openlab.Utils.Html
{
    public class HtmlElement
    {
        public HtmlElement(HtmlNode node)
        {
            Node = node;
        }

        public HtmlNode Node { get; private set; }

        public string TagName => Node.Name;

        public string CssClass => GetAttributeString("class", string.Empty);

        /// <summary>
        /// The text of the element and all below it, entities decoded.
        /// </summary>
        public string Text => HtmlEntity.DeEntitize(Node.InnerText);

        /// <summary>
        /// The element's own text, without that of its child elements.
        /// </summary>
        public string NodeText
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (HtmlNode child in Node.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Text))
                {
                    sb.Append(HtmlEntity.DeEntitize(child.InnerText));
                }
                return sb.ToString().Trim();
            }
        }

        public string InnerHtml => Node.InnerHtml;

        public string OuterHtml => Node.OuterHtml;

        public HtmlElement Parent => Node.ParentNode == null ? null : new HtmlElement(Node.ParentNode);

        public HtmlElement NextSibling => Node.NextSibling == null ? null : new HtmlElement(Node.NextSibling);

        public string GetAttributeString(string name, string defaultValue)
        {
            HtmlAttribute attr = Node.Attributes[name];
            return attr == null ? defaultValue : HtmlEntity.DeEntitize(attr.Value);
        }

        /// <summary>
        /// Elements below this one with the tag name, or all of them for *, in document order.
        /// </summary>
        public List<HtmlElement> GetElementsByTagName(string tagName)
        {
            IEnumerable<HtmlNode> nodes = tagName == "*"
                ? Node.Descendants().Where(n => n.NodeType == HtmlNodeType.Element)
                : Node.Descendants(tagName.ToLowerInvariant());
            return nodes.Select(n => new HtmlElement(n)).ToList();
        }

        public override bool Equals(object obj)
        {
            return obj is HtmlElement other && other.Node == Node;
        }

        public override int GetHashCode()
        {
            return Node.GetHashCode();
        }
    }

    public class HtmlDocument : HtmlElement
    {
        static HtmlDocument()
        {
            // Form and option elements hold their children, as a browser reads them.
            HtmlNode.ElementsFlags.Remove("form");
            HtmlNode.ElementsFlags.Remove("option");
        }

        private HtmlDocument(HtmlNode root)
            : base(root)
        {
        }

        public static HtmlDocument Create(string html)
        {
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);
            return new HtmlDocument(doc.DocumentNode);
        }

        public HtmlElement GetElementById(string id)
        {
            HtmlNode node = Node.Descendants().FirstOrDefault(n => n.GetAttributeValue("id", null) == id);
            return node == null ? null : new HtmlElement(node);
        }
    }
}
