// Stand-in for Internet Explorer's DOM (MSHTML): the pages are parsed by HtmlAgilityPack and their
// scripts run by Jint. Only what WebAutomater reaches is here; no rendering, CSS, frames or POST.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Jint;

namespace MSHTML
{
	public interface IHTMLElementCollection : IEnumerable { }
	public interface IHTMLElement
	{
		string innerText { get; }
		string innerHTML { get; }
		string title { get; }
		string tagName { get; }
		string className { get; }
		object getAttribute(string strAttributeName, int lFlags);
		void click();
		void focus();
	}
	public interface IHTMLElement2 : IHTMLElement { }
	public interface DispHTMLElement : IHTMLElement { }
	public interface IHTMLInputElement : IHTMLElement
	{
		string value { get; set; }
		string name { get; }
		string type { get; }
		string src { get; }
		string alt { get; }
		bool @checked { get; set; }
	}
	public interface HTMLInputElement : IHTMLInputElement { }
	public interface DispHTMLInputElement : IHTMLInputElement { }
	public interface HTMLInputButtonElement : IHTMLInputElement { }
	public interface DispIHTMLInputButtonElement : IHTMLInputElement { }
	public interface IHTMLAnchorElement : IHTMLElement
	{
		string href { get; }
		string name { get; }
	}
	public interface HTMLAnchorElement : IHTMLAnchorElement { }
	public interface DispHTMLAnchorElement : IHTMLAnchorElement { }
	public interface HTMLButtonElement : IHTMLElement
	{
		string value { get; set; }
	}
	public interface DispHTMLButtonElement : HTMLButtonElement { }
	public interface HTMLMapElement : IHTMLElement { }
	public interface DispHTMLMapElement : HTMLMapElement { }
	public interface HTMLSpanElement : IHTMLElement { }
	public interface IHTMLTable : IHTMLElement { }
	public interface IHTMLTable4 : IHTMLElement { }
	public interface HTMLSelectElement : IHTMLElement
	{
		int selectedIndex { get; set; }
		string value { get; set; }
	}
	public interface DispHTMLSelectElement : HTMLSelectElement { }
	public interface HTMLTextAreaElement : IHTMLElement
	{
		string value { get; set; }
	}
	public interface DispHTMLTextAreaElement : HTMLTextAreaElement { }
	public interface IHTMLWindow2
	{
		object execScript(string code, string language);
	}
	public interface HTMLDocument
	{
		IHTMLElementCollection all { get; }
		IHTMLElement documentElement { get; }
		IHTMLElement getElementById(string v);
		IHTMLElementCollection getElementsByTagName(string v);
		IHTMLElementCollection getElementsByName(string v);
	}
	public interface DispHTMLDocument : HTMLDocument
	{
		string title { get; set; }
		IHTMLWindow2 parentWindow { get; }
		void focus();
	}

	public class HTMLElementCollectionClass : ArrayList, IHTMLElementCollection { }

	/// <summary>
	/// A parsed page. Elements are views on its HtmlAgilityPack nodes, so what they set is in the page.
	/// </summary>
	public class HTMLDocumentClass : DispHTMLDocument
	{
		internal readonly SHDocVw.InternetExplorer browser;
		internal readonly Uri url;
		private readonly HtmlDocument html = new HtmlDocument();
		private readonly HTMLWindowClass window;

		public HTMLDocumentClass(SHDocVw.InternetExplorer browser, Uri url, string text)
		{
			this.browser = browser;
			this.url = url;
			this.window = new HTMLWindowClass(this);
			this.html.LoadHtml(text);
			if (this.html.DocumentNode.Element("html") == null)
				this.html.LoadHtml("<html>" + text + "</html>");
		}

		private IEnumerable<HtmlNode> Elements
		{
			get { return this.html.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element); }
		}

		public IHTMLElementCollection all { get { return this.Collect(this.Elements); } }
		public IHTMLElement documentElement { get { return this.Wrap(this.html.DocumentNode.Element("html")); } }
		public IHTMLWindow2 parentWindow { get { return this.window; } }

		private HtmlNode TitleNode
		{
			get { return this.Elements.FirstOrDefault(n => n.Name == "title"); }
		}

		public string title
		{
			get
			{
				HtmlNode t = this.TitleNode;
				return t == null ? "" : HtmlEntity.DeEntitize(t.InnerText).Trim();
			}
			set
			{
				HtmlNode t = this.TitleNode;
				if (t == null)
					t = this.html.DocumentNode.Element("html").PrependChild(this.html.CreateElement("title"));
				t.RemoveAllChildren();
				t.AppendChild(this.Text(value));
			}
		}

		public IHTMLElement getElementById(string v)
		{
			HtmlNode n = this.Elements.FirstOrDefault(e => e.GetAttributeValue("id", null) == v);
			return n == null ? null : this.Wrap(n);
		}

		public IHTMLElementCollection getElementsByTagName(string v)
		{
			return this.Collect(this.Elements.Where(n => string.Equals(n.Name, v, StringComparison.OrdinalIgnoreCase)));
		}

		public IHTMLElementCollection getElementsByName(string v)
		{
			return this.Collect(this.Elements.Where(n => n.GetAttributeValue("name", null) == v));
		}

		/// <summary>
		/// Does nothing here, whereas in MSHTML focus gives the document's window the keyboard
		/// focus.
		/// </summary>
		public void focus() { }

		internal string Resolve(string href)
		{
			return new Uri(this.url, HtmlEntity.DeEntitize(href)).AbsoluteUri;
		}

		private IHTMLElementCollection Collect(IEnumerable<HtmlNode> nodes)
		{
			HTMLElementCollectionClass c = new HTMLElementCollectionClass();
			foreach (HtmlNode n in nodes)
				c.Add(this.Wrap(n));
			return c;
		}

		internal HTMLElementClass Wrap(HtmlNode n)
		{
			switch (n.Name)
			{
				case "input": return new HTMLInputElementClass(this, n);
				case "a": return new HTMLAnchorElementClass(this, n);
				case "button": return new HTMLButtonElementClass(this, n);
				case "map": return new HTMLMapElementClass(this, n);
				case "span": return new HTMLSpanElementClass(this, n);
				case "table": return new HTMLTableClass(this, n);
				case "select": return new HTMLSelectElementClass(this, n);
				case "textarea": return new HTMLTextAreaElementClass(this, n);
				default: return new HTMLElementClass(this, n);
			}
		}

		internal HtmlTextNode Text(string text)
		{
			return this.html.CreateTextNode(HtmlEntity.Entitize(text, true, true));
		}

		/// <summary>
		/// Writes a node back out as the browser does: tag names in upper case, plain attribute values unquoted.
		/// </summary>
		internal static string Serialize(HtmlNode n)
		{
			if (n.NodeType != HtmlNodeType.Element)
				return n.OuterHtml;
			StringBuilder sb = new StringBuilder("<" + n.Name.ToUpperInvariant());
			foreach (HtmlAttribute a in n.Attributes)
				sb.Append(" " + a.Name + (a.Value.Length == 0 ? "" : "=" + (Regex.IsMatch(a.Value, @"^[\w.\-]+$") ? a.Value : "\"" + a.Value + "\"")));
			sb.Append(">" + string.Concat(n.ChildNodes.Select(Serialize)));
			if (!HtmlNode.IsEmptyElement(n.Name))
				sb.Append("</" + n.Name.ToUpperInvariant() + ">");
			return sb.ToString();
		}
	}

	/// <summary>
	/// The page's window: runs scripts with Jint, with document and window bound, and navigates.
	/// </summary>
	public class HTMLWindowClass : IHTMLWindow2
	{
		private readonly HTMLDocumentClass document;
		private Engine engine;

		public HTMLWindowClass(HTMLDocumentClass document)
		{
			this.document = document;
		}

		/// <summary>
		/// The language argument is ignored and all code runs in Jint as JavaScript, whereas
		/// Internet Explorer's execScript also runs VBScript.
		/// </summary>
		public object execScript(string code, string language)
		{
			if (this.engine == null)
				this.engine = new Engine().SetValue("document", this.document).SetValue("window", this);
			this.engine.Execute(code);
			return null;
		}

		public void navigate(string url)
		{
			this.document.browser.Load(this.document.Resolve(url));
		}
	}

	public class HTMLElementClass : IHTMLElement2, DispHTMLElement
	{
		protected readonly HTMLDocumentClass document;
		protected readonly HtmlNode node;

		public HTMLElementClass(HTMLDocumentClass document, HtmlNode node)
		{
			this.document = document;
			this.node = node;
		}

		public string innerText { get { return Regex.Replace(HtmlEntity.DeEntitize(this.node.InnerText), @"\s+", " ").Trim(); } }
		public string innerHTML { get { return string.Concat(this.node.ChildNodes.Select(HTMLDocumentClass.Serialize)); } }
		public string title { get { return this.Attribute("title"); } }
		public string tagName { get { return this.node.Name.ToUpperInvariant(); } }
		public string className { get { return this.Attribute("class"); } }
		public string name { get { return this.Attribute("name"); } }
		public virtual string value { get { return this.Attribute("value"); } set { this.node.SetAttributeValue("value", HtmlEntity.Entitize(value, true, true)); } }

		/// <summary>
		/// lFlags is ignored here, whereas in MSHTML the flags choose, among other things, whether
		/// the name is matched case-sensitively.
		/// </summary>
		public object getAttribute(string strAttributeName, int lFlags)
		{
			HtmlAttribute a = this.node.Attributes[strAttributeName];
			return a == null ? null : HtmlEntity.DeEntitize(a.Value);
		}

		/// <summary>
		/// Runs the onclick attribute, if any, then the element's default action.
		/// </summary>
		public void click()
		{
			string onclick = this.node.GetAttributeValue("onclick", null);
			if (onclick != null)
				this.document.parentWindow.execScript(HtmlEntity.DeEntitize(onclick), "JavaScript");
			this.DefaultAction();
		}

		/// <summary>
		/// Does nothing here, whereas in MSHTML it gives the element the keyboard focus.
		/// </summary>
		public void focus() { }

		protected virtual void DefaultAction() { }

		protected string Attribute(string attributeName)
		{
			return HtmlEntity.DeEntitize(this.node.GetAttributeValue(attributeName, ""));
		}

		/// <summary>
		/// The attribute as an absolute URL, resolved against the page's; empty when it is missing.
		/// </summary>
		protected string Url(string attributeName)
		{
			return this.node.Attributes[attributeName] == null ? "" : this.document.Resolve(this.node.Attributes[attributeName].Value);
		}

		/// <summary>
		/// Submits the enclosing form as GET to its action, the named fields as the query string.
		/// </summary>
		protected void Submit()
		{
			HtmlNode form = this.node.Ancestors("form").FirstOrDefault();
			if (form == null)
				return;
			ArrayList fields = new ArrayList();
			// Disabled fields are sent too here, while browsers leave disabled controls out of a
			// submission.
			foreach (HtmlNode n in form.Descendants().Where(d => d.Name == "input" || d.Name == "button" || d.Name == "select" || d.Name == "textarea"))
			{
				HTMLElementClass field = this.document.Wrap(n);
				string type = n.GetAttributeValue("type", "").ToLowerInvariant();
				bool off = (type == "checkbox" || type == "radio") && n.Attributes["checked"] == null;
				// A clicked image input sends name=value here, while browsers send the click
				// coordinates as name.x and name.y.
				bool button = n.Name == "button" || type == "submit" || type == "image" || type == "button" || type == "reset";
				if (field.name.Length > 0 && !off && (!button || n == this.node))
					fields.Add(Uri.EscapeDataString(field.name) + "=" + Uri.EscapeDataString(field.value));
			}
			string action = form.GetAttributeValue("action", "");
			Uri target = new Uri(this.document.Resolve(action));
			this.document.browser.Load(target.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", fields.ToArray()));
		}
	}

	public class HTMLInputElementClass : HTMLElementClass, HTMLInputElement, DispHTMLInputElement, HTMLInputButtonElement, DispIHTMLInputButtonElement
	{
		public HTMLInputElementClass(HTMLDocumentClass document, HtmlNode node) : base(document, node) { }

		public string type { get { return this.node.GetAttributeValue("type", "text").ToLowerInvariant(); } }
		public string src { get { return this.Url("src"); } }
		public string alt { get { return this.Attribute("alt"); } }

		public bool @checked
		{
			get { return this.node.Attributes["checked"] != null; }
			set
			{
				if (value)
					this.node.SetAttributeValue("checked", "checked");
				else
					this.node.Attributes.Remove("checked");
			}
		}

		protected override void DefaultAction()
		{
			if (this.type == "checkbox")
				this.@checked = !this.@checked;
			else if (this.type == "radio")
			{
				// Radios with the same name are unchecked across the whole page here, while
				// browsers group radios per form.
				foreach (HtmlNode n in this.node.OwnerDocument.DocumentNode.Descendants("input"))
					if (n.GetAttributeValue("type", "").ToLowerInvariant() == "radio" && n.GetAttributeValue("name", "") == this.node.GetAttributeValue("name", ""))
						n.Attributes.Remove("checked");
				this.@checked = true;
			}
			else if (this.type == "submit" || this.type == "image")
				this.Submit();
		}
	}

	public class HTMLAnchorElementClass : HTMLElementClass, HTMLAnchorElement, DispHTMLAnchorElement
	{
		public HTMLAnchorElementClass(HTMLDocumentClass document, HtmlNode node) : base(document, node) { }

		public string href { get { return this.Url("href"); } }

		protected override void DefaultAction()
		{
			if (this.node.Attributes["href"] != null)
				this.document.browser.Load(this.href);
		}
	}

	public class HTMLButtonElementClass : HTMLElementClass, DispHTMLButtonElement
	{
		public HTMLButtonElementClass(HTMLDocumentClass document, HtmlNode node) : base(document, node) { }

		protected override void DefaultAction()
		{
			this.Submit();
		}
	}

	public class HTMLMapElementClass : HTMLElementClass, DispHTMLMapElement
	{
		public HTMLMapElementClass(HTMLDocumentClass document, HtmlNode node) : base(document, node) { }
	}

	public class HTMLSpanElementClass : HTMLElementClass, HTMLSpanElement
	{
		public HTMLSpanElementClass(HTMLDocumentClass document, HtmlNode node) : base(document, node) { }
	}

	public class HTMLTableClass : HTMLElementClass, IHTMLTable, IHTMLTable4
	{
		public HTMLTableClass(HTMLDocumentClass document, HtmlNode node) : base(document, node) { }
	}

	public class HTMLSelectElementClass : HTMLElementClass, DispHTMLSelectElement
	{
		public HTMLSelectElementClass(HTMLDocumentClass document, HtmlNode node) : base(document, node) { }

		private HtmlNode[] Options { get { return this.node.Descendants("option").ToArray(); } }

		private static string OptionValue(HtmlNode option)
		{
			return HtmlEntity.DeEntitize(option.GetAttributeValue("value", option.InnerText.Trim()));
		}

		public int selectedIndex
		{
			get
			{
				HtmlNode[] options = this.Options;
				int i = Array.FindIndex(options, o => o.Attributes["selected"] != null);
				return i < 0 && options.Length > 0 ? 0 : i;
			}
			set
			{
				HtmlNode[] options = this.Options;
				for (int i = 0; i < options.Length; i++)
				{
					if (i == value)
						options[i].SetAttributeValue("selected", "selected");
					else
						options[i].Attributes.Remove("selected");
				}
			}
		}

		public override string value
		{
			get { int i = this.selectedIndex; return i < 0 ? "" : OptionValue(this.Options[i]); }
			set { this.selectedIndex = Array.FindIndex(this.Options, o => OptionValue(o) == value); }
		}
	}

	public class HTMLTextAreaElementClass : HTMLElementClass, DispHTMLTextAreaElement
	{
		public HTMLTextAreaElementClass(HTMLDocumentClass document, HtmlNode node) : base(document, node) { }

		public override string value
		{
			get { return HtmlEntity.DeEntitize(this.node.InnerText); }
			set
			{
				this.node.RemoveAllChildren();
				this.node.AppendChild(this.document.Text(value));
			}
		}
	}
}
