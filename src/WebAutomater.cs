using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;
using SHDocVw;
using MSHTML;
namespace Syvetix
{
	public partial class WebAutomater : IDisposable
	{
		/// <summary>
		/// Default wait limit, read by WaitForComplete as a count of one-second sleeps.
		/// </summary>
		private int timeoutSeconds = 30;
		/// <summary>
		/// Period in milliseconds of the page-load timer. Completion needs one tick with events and
		/// then one without, so a page is judged complete about 4 to 8 seconds after its last
		/// event.
		/// </summary>
		private const int eventTimerGap=4000;
        /// <summary>
        /// Win32 imports from user32 for finding windows, sending messages and blocking user input.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName,string lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
		static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("User32.dll")]
		static extern bool BlockInput(bool fBlockIt);

		/// <summary>
		/// Count of downloads begun minus downloads finished, taken from the browser events; the
		/// actions reset it to 0 together with the completion flag.
		/// </summary>
		private int downloads;
		/// <summary>
		/// Browser events seen since the last timer tick; each handler increments it under
		/// webAutoLock, and TimerDocumentComplete reads and zeroes it.
		/// </summary>
		private int eventsFired;
		/// <summary>
		/// Set by a timer tick that saw events and cleared by the next quiet tick, which is when
		/// isDocumentComplete turns true.
		/// </summary>
		private bool firingEvents;
		/// <summary>
		/// Runs TimerDocumentComplete every eventTimerGap milliseconds from construction until
		/// Close or Dispose disposes it.
		/// </summary>
		private System.Threading.Timer pageLoadTimer;
		/// <summary>
		/// Guards eventsFired, downloads, firingEvents and isDocumentComplete, which the event
		/// handlers, the timer thread and the calling thread all touch.
		/// </summary>
		private object webAutoLock;
		/// <summary>
		/// Signalled by windows_WindowRegistered once the browser window belonging to process is
		/// found.
		/// </summary>
		private ManualResetEvent waitForRegister;
		
		/// <summary>
		/// Browser process whose main window handle decides which shell window becomes IE; Close
		/// clears it.
		/// </summary>
		private Process process;
		/// <summary>
		/// Shell window collection scanned by windows_WindowRegistered.
		/// </summary>
		private ShellWindows windows;
		/// <summary>
		/// Lazily built map from XML element name to the public method it runs; static, so all
		/// instances share it.
		/// </summary>
		private static Hashtable xmlCommands;

		/// <summary>
		/// Script variable found in an XML file. Identity, ordering and hashing all use Variable
		/// alone, so two entries with the same name but different descriptions compare equal.
		/// </summary>
		public class Parameter : IComparable
		{
			public Parameter() {}
			public Parameter(string variable, string desc, string testValue)
			{
				this.Variable = variable;
				this.Description = desc;
				this.TestValue = testValue;
			}
			public string Variable;
			public string Description;
			public string TestValue;
			public override bool Equals(object obj)
			{
				return (this.CompareTo(obj) == 0);
			}
			public override string ToString()
			{
				// Example: Variable "@user" with Description "login name" prints "@user (login
				// name)"; an empty Description prints only "@user".
				return this.Variable+(this.Description.Length == 0 ? "" : " ("+Description+")");
			}
			public int CompareTo(object obj)
			{
				// A string is compared against Variable directly, so a Parameter equals its own
				// name string; any other type yields -1 and is never equal.
				if (obj is string)
					return this.Variable.CompareTo(obj);
				else if (obj is Parameter)
					return this.Variable.CompareTo(((Parameter)obj).Variable);
				else
					return -1;
			}
			public override int GetHashCode()
			{
				return this.Variable.GetHashCode();
			}
		}

		/// <summary>
		/// COM browser object that every element lookup and action goes through; set by
		/// windows_WindowRegistered and cleared by Close.
		/// </summary>
		private InternetExplorer IE = null;
		
		/// <summary>
		/// Only creates the lock and starts the page-load timer, which fires at once and then every
		/// eventTimerGap milliseconds; the bool argument is not read.
		/// </summary>
		private WebAutomater(bool bogus) 
		{
			this.webAutoLock = new object();
			TimerCallback timerDelegate = new TimerCallback(TimerDocumentComplete);
			pageLoadTimer=new System.Threading.Timer(timerDelegate,null,0, eventTimerGap);			
		}

		private void IE_CommandStateChange(int Command, bool Enable)
		{
			Command.ToString();
		}

		private void IE_ClientToHostWindow(ref int CX, ref int CY)
		{
			CX.ToString();
		}

		/// <summary>
		/// DownloadBegin and DownloadComplete both count as activity for the timer, while downloads
		/// tracks how many downloads are still open.
		/// </summary>
		private void IE_DownloadBegin()
		{
			lock (webAutoLock)
			{
				this.downloads++;
				this.eventsFired++;
			}
		}

		private void IE_DownloadComplete()
		{
			lock (webAutoLock)
			{
				this.downloads--;
				this.eventsFired++;
			}
		}

		private bool isDocumentComplete;

		/// <summary>
		/// Built on the first read; after that the same table is returned.
		/// </summary>
		public static Hashtable XmlCommands
		{
			get
			{
				if (WebAutomater.xmlCommands == null)
				{
					WebAutomater.xmlCommands = new Hashtable();
					FillXmlCommands();
				}
				return WebAutomater.xmlCommands;
			}
		}

		/// <summary>
		/// Gets the type from a throwaway instance and looks up each command's public method by its
		/// exact name; GetMethod returns null for a name that has no public method.
		/// </summary>
		private static void FillXmlCommands()
		{
			WebAutomater wa = new WebAutomater(true);
			Type t = wa.GetType();
			WebAutomater.xmlCommands.Clear();
            xmlCommands.Add("SetParameter", t.GetMethod("SetParameter"));
            xmlCommands.Add("Navigate", t.GetMethod("Navigate"));
			xmlCommands.Add("ExecuteScript", t.GetMethod("ExecuteScript"));
			xmlCommands.Add("ShowMessageBox", t.GetMethod("ShowMessageBox"));
			xmlCommands.Add("ClickButton", t.GetMethod("ClickButton"));
			xmlCommands.Add("ClickAnchorWithParent", t.GetMethod("ClickAnchorWithParent"));
			xmlCommands.Add("ClickAnchorWithValue", t.GetMethod("ClickAnchorWithValue"));
			xmlCommands.Add("ClickAnchorWithHREF", t.GetMethod("ClickAnchorWithHREF"));
			xmlCommands.Add("ClickCheckbox", t.GetMethod("ClickCheckbox"));
			xmlCommands.Add("ClickRadio", t.GetMethod("ClickRadio"));
			xmlCommands.Add("ClickRadioWithValue", t.GetMethod("ClickRadioWithValue"));
			xmlCommands.Add("ClickRadioWithValueAndName", t.GetMethod("ClickRadioWithValueAndName"));
			xmlCommands.Add("ClickButtonByIndex", t.GetMethod("ClickButtonByIndex"));
			xmlCommands.Add("ClickButtonWithValue", t.GetMethod("ClickButtonWithValue"));
			xmlCommands.Add("ClickSubmitButtonWithValue", t.GetMethod("ClickSubmitButtonWithValue"));
			xmlCommands.Add("ClickImageInputWithAlt", t.GetMethod("ClickImageInputWithAlt"));
			xmlCommands.Add("ClickImageInputWithSource", t.GetMethod("ClickImageInputWithSource"));
			xmlCommands.Add("ClickElement", t.GetMethod("ClickElement"));
			xmlCommands.Add("ClickFirstButton", t.GetMethod("ClickFirstButton"));
			xmlCommands.Add("ClickMap", t.GetMethod("ClickMap"));
			xmlCommands.Add("SelectValueByIndex", t.GetMethod("SelectValueByIndex"));
			xmlCommands.Add("SelectValueByValue", t.GetMethod("SelectValueByValue"));
			xmlCommands.Add("SetInputStringValue", t.GetMethod("SetInputStringValue"));
			// SetInputStringValueByName has a two-argument and a three-argument overload, so
			// GetMethod by name alone would throw AmbiguousMatchException; the type list picks the
			// two-string form.
			xmlCommands.Add("SetInputStringValueByName", t.GetMethod("SetInputStringValueByName",new Type[]{typeof(String),typeof(String)}));
			xmlCommands.Add("SetInputFileStringValue", t.GetMethod("SetInputFileStringValue"));
			xmlCommands.Add("SetInputIntValue", t.GetMethod("SetInputIntValue"));
			xmlCommands.Add("SetTextAreaValue", t.GetMethod("SetTextAreaValue"));
			xmlCommands.Add("SetCheckboxValue", t.GetMethod("SetCheckboxValue"));
			xmlCommands.Add("WaitSeconds", t.GetMethod("WaitSeconds"));
		}

        /// <summary>
        /// Runs as a command with no effect; SetParameter nodes matter to GetParameters, which
        /// reads their attributes before a run.
        /// </summary>
        public void SetParameter(string variable, string desc, string testValue)
        {

        }

		/// <summary>
		/// Blocks the calling thread; seconds is converted to milliseconds, so 5 sleeps for 5000
		/// ms.
		/// </summary>
		public void WaitSeconds(int seconds)
		{
			Thread.Sleep(seconds*1000);
		}

		/// <summary>
		/// Lists the variables an XML script needs without running it. SetParameter nodes supply
		/// all three attributes. Any other node that is not a comment contributes each attribute
		/// value starting with "@" as a bare Parameter, unless one of that name is already listed.
		/// A SetParameter that comes after an implicit use of the same name is still added, so the
		/// array can hold that name twice.
		/// </summary>
		public static Parameter[] GetParameters(string xmlfile)
		{
			XmlDocument xmlDoc = new XmlDocument();
			ArrayList parms = new ArrayList();
			FileStream fs = new FileStream(xmlfile, FileMode.Open, FileAccess.Read, FileShare.Read);
			XmlTextReader r = new XmlTextReader(fs);
			// A null resolver keeps the reader from fetching external DTDs or entities while
			// loading.
			r.XmlResolver = null;
			try
			{
				xmlDoc.Load(r);
			}
			finally
			{
				// The reader and stream are closed even when Load throws on malformed XML.
				r.Close();
				fs.Close();
			}
			XmlElement docElem = xmlDoc.DocumentElement;
			if (docElem.Name != "WebAutomater")
				throw new Exception("You are attempting to use the WebAutomater with an invalid Xml File. (Incorrect Parent Node)");
			foreach (XmlNode node in docElem.ChildNodes)
			{
				if (node.Name == "SetParameter")
				{
					// Each of variable, desc and testValue must be present; a missing one makes
					// its Attributes entry null, and this line throws.
					Parameter parm = new Parameter(node.Attributes["variable"].Value, 
						node.Attributes["desc"].Value, 
						node.Attributes["testValue"].Value);
					parms.Add(parm);
				}
				else if (!(node is XmlComment))
				{
					for (int i=0;i<node.Attributes.Count;i++)
					{
						string val = node.Attributes[i].Value;
						// Example: the attribute value "@user" is listed as a variable; "user" and
						// "x@y" are not.
						if (val.StartsWith("@"))
						{
							// make sure this parameter has not yet been created (i.e. it has not been specified via SetParameter)
							bool specifiedAlready = false;
							foreach (Parameter p in parms)
							{
								// Exact, case-sensitive match on the whole value, including the
								// leading "@".
								if (p.Variable == val)
								{
									specifiedAlready = true;
									break;
								}
							}
							if (!specifiedAlready)
							{
								Parameter newParm = new Parameter(val,"","");
								parms.Add(newParm);
							}
						}
					}
				}
			}
			return (Parameter[])parms.ToArray(typeof(Parameter));
		}


		/// <summary>
		/// Runs every child of the WebAutomater root node but comments, in document order. The
		/// first failing command stops the run by throwing. A null vars is treated as an empty
		/// table.
		/// </summary>
		public void RunXml(string xmlfile, Hashtable vars)
		{
			if (vars == null)
				vars = new Hashtable();
			XmlDocument xmlDoc = new XmlDocument();
			FileStream fs = new FileStream(xmlfile, FileMode.Open, FileAccess.Read, FileShare.Read);
			XmlTextReader r = new XmlTextReader(fs);
			r.XmlResolver = null;
			try
			{
				xmlDoc.Load(r);
			}
			finally
			{
				r.Close();
				fs.Close();
			}
			XmlElement docElem = xmlDoc.DocumentElement;
			if (docElem.Name != "WebAutomater")
				throw new Exception("You are attempting to use the WebAutomater with an invalid Xml File. (Incorrect Parent Node)");
			foreach (XmlNode node in docElem.ChildNodes)
			{
				// Each node runs to the end, including any page-load wait its command does, before
				// the next one starts.
				if (!(node is XmlComment))
					this.ExecuteNode(node,vars);
			}
		}

		private void ExecuteNode(XmlNode node, Hashtable vars)
		{
			// An unknown element name stops the run here, before anything is invoked.
			if (!WebAutomater.XmlCommands.Contains(node.Name))
				throw new Exception("You attempted to call an Xml Command in the WebAutomater that does not exist ("+node.Name+").");
			MethodInfo mi = (MethodInfo)WebAutomater.XmlCommands[node.Name];
			ParameterInfo[] parms = mi.GetParameters();
			object[] objs = new object[parms.Length];
			for (int i=0;i<parms.Length;i++)
			{
				// A method parameter with no matching attribute makes the Attributes lookup null,
				// and this line throws outside the conversion's try, so no wrapped message is
				// built.
				string paramValue = node.Attributes[parms[i].Name].Value;
				// An "@" value with no entry in vars is passed on literally, so "@delay" would
				// reach Int32.Parse and fail with the wrapped message below.
				if (paramValue.StartsWith("@") && vars.ContainsKey(paramValue)) // parameter
				{
					paramValue = vars[paramValue].ToString();
				}
				try
				{
					// Switches on the type's full name; only string, int and bool are converted,
					// and Boolean.Parse accepts "true" or "false" in any letter case.
					switch (parms[i].ParameterType.ToString())
					{
						case "System.String":
							objs[i] = paramValue;
							break;
						case "System.Int32":
							objs[i] = Int32.Parse(paramValue);
							break;
						case "System.Boolean":
							objs[i] = Boolean.Parse(paramValue);
							break;						
						default:
							objs[i] = paramValue; // just assume a string!
							break;
					}
				}
				catch (Exception ex)
				{
					throw new Exception(string.Format("While attempting to fill the parameter '{0}' of type '{1}' with the value '{2}' the following error occured: {3}",parms[i].Name,parms[i].ParameterType.ToString(),(paramValue==null ? "null" : paramValue),ex.Message),ex);
				}
			}
			try
			{
				// Invoke wraps an exception thrown by the command in TargetInvocationException, so
				// the command's own message is in InnerException.
				mi.Invoke(this,objs);
			}
			catch (Exception ex)
			{
				// Lists the converted arguments as quoted strings, such as 'a', '3', for the error
				// text.
				string objsStr = "";
				for(int i=0;i<objs.Length;i++)
				{
					if (i>0)
						objsStr+=", ";
					objsStr+= (objs[i] == null ? "'null'" : "'"+objs[i].ToString()+"'");
				}
				throw new Exception(string.Format("Error invoking the method '{0}' with {1} parameters ({2}).  Error: {3}.  Inner Exception: {4}",mi.Name,objs.Length,objsStr,ex.Message, ex.InnerException.Message),ex);
			}
		}

		/// <summary>
		/// True only when both the browser object and its process are set; Close clears both.
		/// </summary>
		public bool HasValidIE
		{
			get
			{
				return this.IE != null && this.process != null;
			}
		}

		/// <summary>
		/// Number of seconds to wait for the page to either load, or for the documentcomplete event to be fired after any kind
		/// of action. Default = 30 seconds.  
		/// </summary>
		public int TimeoutSeconds
		{
			get
			{
				return this.timeoutSeconds;
			}
			// WaitForComplete stops when its seconds counter equals this value. So 0 fails at once
			// unless the page is already complete, and a negative value never matches.
			set
			{
				this.timeoutSeconds = value;
			}
		}

		/// <summary>
		/// Opens the browser's own Save As dialog, prompting the user; the empty string object
		/// fills both the in and the out argument.
		/// </summary>
		public void SaveAs()
		{
			object o = "";
			this.IE.ExecWB(OLECMDID.OLECMDID_SAVEAS, OLECMDEXECOPT.OLECMDEXECOPT_PROMPTUSER, ref o, ref o);
		}
		
		/// <summary>
		/// Casts the current document; callers need a page loaded in IE.
		/// </summary>
		private HTMLDocument Document
		{
			get
			{
				return (HTMLDocument)this.IE.Document;
			}
		}
		/// <summary>
		/// Returns null when IE has no document yet.
		/// </summary>
		public string GetTitle()
		{
			if (this.IE.Document == null)
				return null;
			return ((DispHTMLDocument)this.Document).title;
		}

		public string GetDocumentHTML()
		{
			if (this.IE == null || this.IE.Document == null)
			{
				return null;
			}
			// Wraps documentElement.innerHTML in a root tag; the page-load timer reads this on its
			// own thread to spot an error page.
			return "<HTML>"+this.Document.documentElement.innerHTML+"</HTML>";
		}

		/// <summary>
		/// The index counts from 0 over every IHTMLElement in document.all, in the order that
		/// collection gives; only an index that is too large gets its own message.
		/// </summary>
		public MSHTML.IHTMLElement GetElementByIndex(int index)
		{
			IHTMLElementCollection elements = this.Document.all;
			ArrayList o = new ArrayList();
			foreach (object obj in elements)
			{
				if (obj is IHTMLElement)
				{
					IHTMLElement h = (IHTMLElement)obj;
					o.Add(h);
				}
			}
			IHTMLElement[] eles = (IHTMLElement[])o.ToArray(typeof(IHTMLElement));
			if (eles.Length <= index)
				throw new Exception(string.Format("You attempted to access an element with index {0} but there were only {1} elements total. (Index out of bounds)",index,eles.Length));
			return eles[index];
		}
		
		/// <summary>
		/// Polls up to 10 more times at 500 ms, so a missing id costs about 5 seconds before null
		/// is returned. Callers that cast and click turn that null into an exception at the click.
		/// </summary>
		public MSHTML.IHTMLElement GetElementById(string elementId)
		{
            HTMLDocument doc = (HTMLDocument)this.IE.Document;
            MSHTML.IHTMLElement h = doc.getElementById(elementId);
			for(int i=0;h==null && i<10;i++)
			{
                Thread.Sleep(500);
                h = doc.getElementById(elementId);
            }
			return h;
		}

		public string GetInputValue(string inputId)
		{
            MSHTML.IHTMLInputElement o = this.GetInputElement(inputId);
			if (o == null)
				return null;
			else
				return o.value;
		}

		/// <summary>
		/// Uses the same polling as GetElementById, with an exact innerText match within one tag
		/// name; returns the first match in document order, or null.
		/// </summary>
		public MSHTML.IHTMLElement GetElementByValue(string tagName, string elementValue)
		{
			int i=0;
			MSHTML.IHTMLElement ele = this.GetElementByValueOnce(tagName,elementValue);
			for (;ele==null && i <10; ele = this.GetElementByValueOnce(tagName,elementValue),i++)
			{
				Thread.Sleep(500);
			}
			return ele;
		}
		/// <summary>
		/// Same polling, matching the title attribute exactly.
		/// </summary>
		public MSHTML.IHTMLElement GetElementByTitle(string tagName, string elementTitle)
		{
			int i=0;
			MSHTML.IHTMLElement ele = this.GetElementByTitleOnce(tagName,elementTitle);
			for (;ele==null && i <10; ele = this.GetElementByTitleOnce(tagName,elementTitle),i++)
			{
				Thread.Sleep(500);
			}
			return ele;
		}

		private MSHTML.HTMLMapElement GetMapElement(string inputId)
		{
			return (MSHTML.HTMLMapElement)this.GetElementById(inputId);
		}
		
		private MSHTML.HTMLAnchorElement GetAnchorElement(string inputId)
		{
			return (MSHTML.HTMLAnchorElement)this.GetElementById(inputId);
		}

		private MSHTML.HTMLInputElement GetCheckboxElement(string inputId)
		{
			return (MSHTML.HTMLInputElement)this.GetElementById(inputId);
		}

		/// <summary>
		/// A single pass over the tag's elements that compares innerText exactly, so surrounding
		/// whitespace or a different letter case does not match.
		/// </summary>
		private MSHTML.IHTMLElement GetElementByValueOnce(string tagName, string elementValue)
		{
			IHTMLElementCollection elements = ((HTMLDocument)this.IE.Document).getElementsByTagName(tagName);
			foreach(IHTMLElement ele in elements)
			{
				if (ele.innerText == elementValue)
				{
					return ele;
				}
			}
			return null;
		}
		private MSHTML.IHTMLElement GetElementByTitleOnce(string tagName, string elementTitle)
		{
			IHTMLElementCollection elements = ((HTMLDocument)this.IE.Document).getElementsByTagName(tagName);
			foreach(IHTMLElement ele in elements)
			{
				if (ele.title == elementTitle)
					return ele;
			}
			return null;
		}
		
		/// <summary>
		/// Relies on GetElementById's polling; returns null when the id is absent.
		/// </summary>
		private MSHTML.IHTMLInputElement GetInputElement(string inputId)
		{
			return (MSHTML.IHTMLInputElement)this.GetElementById(inputId);
		}

        public MSHTML.IHTMLInputElement GetInputElementByName(string inputName)
        {
            return this.GetInputElementByName(inputName, false);
        }
        /// <summary>
        /// Input elements last gathered by GetInputElementByName; reused on request so that a burst
        /// of by-name writes does not walk document.all each time.
        /// </summary>
        IHTMLInputElement[] lastInputElements = null;
        /// <summary>
        /// Looks first among input elements by their name property, then falls back to
        /// getElementsByName and takes the first input found there. With reUseLastFields true, the
        /// cached array must already have been filled by a call with false, or the loop throws on
        /// the null array.
        /// </summary>
        private MSHTML.IHTMLInputElement GetInputElementByName(string inputName, bool reUseLastFields)
        {
            if (!reUseLastFields)
                this.lastInputElements = this.GetAllInputElements();
            foreach (MSHTML.IHTMLInputElement input in this.lastInputElements)
            {
                if (input.name == inputName)
                {
                    return input;
                }
            }
            IHTMLElementCollection ecl = ((HTMLDocument)this.IE.Document).getElementsByName(inputName);
            foreach (MSHTML.IHTMLElement ele in ecl)
            {
                if (ele is MSHTML.IHTMLInputElement)
                {
                    return (MSHTML.IHTMLInputElement)ele;
                }
            }
            return null;
            
		}
		
		private MSHTML.IHTMLInputElement GetInputElementByIndex(int index)
		{
			return (MSHTML.IHTMLInputElement)this.GetElementByIndex(index);
		}
		
		private MSHTML.HTMLSelectElement GetSelectElement(string inputId)
		{
			return (MSHTML.HTMLSelectElement)this.GetElementById(inputId);
		}

		private MSHTML.HTMLTextAreaElement GetTextAreaElement(string inputId)
		{
			return (MSHTML.HTMLTextAreaElement)this.GetElementById(inputId);
		}
		
		/// <summary>
		/// Collects span elements from document.all in document order; GetAllButtonButtons works
		/// the same way for button elements.
		/// </summary>
		public MSHTML.HTMLSpanElement[] GetAllSpans()
		{
			IHTMLElementCollection elements = ((HTMLDocument)this.IE.Document).all;
			ArrayList o = new ArrayList();
			foreach (object obj in elements)
			{
				if (obj is MSHTML.HTMLSpanElement)
				{
					HTMLSpanElement h = (HTMLSpanElement)obj;
					o.Add(h);
				}
			}
			return (MSHTML.HTMLSpanElement[])o.ToArray(typeof(MSHTML.HTMLSpanElement));
		}

		public MSHTML.IHTMLAnchorElement[] GetAllAnchors()
		{
			IHTMLElementCollection elements = ((HTMLDocument)this.IE.Document).all;
			ArrayList o = new ArrayList();
			foreach (MSHTML.IHTMLElement obj in elements)
			{
				// Keeps elements that implement the anchor interface and either have the tag name
				// A or a class name containing "nav"; the tagName test checks uppercase only.
				if ((obj.tagName == "A" || (obj.className != null && obj.className.Contains("nav"))) && obj is MSHTML.IHTMLAnchorElement)
				{
					MSHTML.IHTMLAnchorElement h = (MSHTML.IHTMLAnchorElement)obj;
					o.Add(h);
				}
			}
			return (MSHTML.IHTMLAnchorElement[])o.ToArray(typeof(MSHTML.IHTMLAnchorElement));
		}

		public MSHTML.HTMLInputButtonElement[] GetAllButtons()
		{
			IHTMLElementCollection elements = ((HTMLDocument)this.IE.Document).all;
			ArrayList o = new ArrayList();
			foreach (MSHTML.IHTMLElement obj in elements)
			{
				// Both IsInputElement and the HTMLInputButtonElement type test must pass.
				if (this.IsInputElement(obj) && obj is MSHTML.HTMLInputButtonElement)
				{
					MSHTML.HTMLInputButtonElement h = (MSHTML.HTMLInputButtonElement)obj;
					o.Add(h);
				}
			}
			return (MSHTML.HTMLInputButtonElement[])o.ToArray(typeof(MSHTML.HTMLInputButtonElement));
		}

		public MSHTML.HTMLButtonElement[] GetAllButtonButtons()
		{
			IHTMLElementCollection elements = ((HTMLDocument)this.IE.Document).all;
			ArrayList o = new ArrayList();
			foreach (object obj in elements)
			{
				if (obj is MSHTML.HTMLButtonElement)
				{
					HTMLButtonElement h = (HTMLButtonElement)obj;
					o.Add(h);
				}
			}
			return (MSHTML.HTMLButtonElement[])o.ToArray(typeof(MSHTML.HTMLButtonElement));
		}

		/// <summary>
		/// Filters GetAllInputElements by type, ignoring case; the submit and radio lists below do
		/// the same with their own type.
		/// </summary>
		public MSHTML.IHTMLInputElement[] GetAllFileInputs()
		{
            MSHTML.IHTMLInputElement[] inputs = this.GetAllInputElements();
			ArrayList o = new ArrayList();
			foreach (MSHTML.IHTMLInputElement obj in inputs)
			{
				if (obj.type.ToLower() == "file")
				{
					o.Add(obj);
				}
			}
			return (MSHTML.IHTMLInputElement[])o.ToArray(typeof(MSHTML.IHTMLInputElement));
		}
		public MSHTML.IHTMLInputElement[] GetAllSubmitButtonElements()
		{
			MSHTML.IHTMLInputElement[] inputs = this.GetAllInputElements();
			ArrayList o = new ArrayList();
			foreach (MSHTML.IHTMLInputElement obj in inputs)
			{
				if (obj.type.ToLower() == "submit")
				{
					o.Add(obj);
				}
			}
			return (MSHTML.IHTMLInputElement[])o.ToArray(typeof(MSHTML.IHTMLInputElement));
		}

		public MSHTML.IHTMLInputElement[] GetAllInputRadioElements()
		{
			MSHTML.IHTMLInputElement[] inputs = this.GetAllInputElements();
			ArrayList o = new ArrayList();
			foreach (MSHTML.IHTMLInputElement obj in inputs)
			{
				if (obj.type.ToLower() == "radio")
				{
					o.Add(obj);
				}
			}
			return (MSHTML.IHTMLInputElement[])o.ToArray(typeof(MSHTML.IHTMLInputElement));
		}

		public MSHTML.IHTMLTable[] GetAllTables()
		{
			IHTMLElementCollection elements = ((HTMLDocument)this.IE.Document).all;
			ArrayList o = new ArrayList();
			foreach (MSHTML.IHTMLElement obj in elements)
			{
				if (obj is MSHTML.IHTMLTable4 || obj.tagName == "TABLE" || obj.tagName == "table")
				{
					MSHTML.IHTMLTable4 h = (IHTMLTable4)obj;
					o.Add(h);
				}
			}
			return (MSHTML.IHTMLTable[])o.ToArray(typeof(MSHTML.IHTMLTable));
		}

		/// <summary>
		/// True for any input element, for an element whose tag name is INPUT in upper or lower
		/// case, or for one whose class name is exactly select, input or button in upper or lower
		/// case; a spelling such as "Button" does not count.
		/// </summary>
		public bool IsInputElement(IHTMLElement ele)
		{
			return ele is IHTMLInputElement || ele.className == "SELECT" || ele.className == "select" || ele.className=="input" || ele.className == "INPUT" || ele.className == "button" || ele.className=="BUTTON" || ele.tagName == "INPUT" || ele.tagName == "input";
		}

		/// <summary>
		/// Every element in document.all that exposes the input interface, in document order; the
		/// by-name, file, submit, radio and image lookups all filter this list.
		/// </summary>
		public MSHTML.IHTMLInputElement[] GetAllInputElements()
		{
			IHTMLElementCollection elements = ((HTMLDocument)this.IE.Document).all;
			ArrayList o = new ArrayList();
			foreach (MSHTML.IHTMLElement obj in elements)
			{
				if (obj is MSHTML.IHTMLInputElement)
				{
					MSHTML.IHTMLInputElement h = (MSHTML.IHTMLInputElement)obj;
					o.Add(h);
				}
			}
			return (MSHTML.IHTMLInputElement[])o.ToArray(typeof(MSHTML.IHTMLInputElement));
		}

		/// <summary>
		/// Returns null when the element is still missing after GetElementById's polling.
		/// </summary>
		public object GetElementAttribute(string elementId, string attributeName)
		{
			MSHTML.IHTMLElement ele = this.GetElementById(elementId);
			if (ele == null)
				return null;
			return ele.getAttribute(attributeName,0);
		}

		/// <summary>
		/// Takes about 5 seconds to answer false, since it polls like GetElementById.
		/// </summary>
		public bool DoesElementExist(string elementId)
		{
			return this.GetElementById(elementId) != null;
		}
		
		/// <summary>
		/// Pattern shared by the click methods: clear isDocumentComplete and downloads under the
		/// lock before clicking, so a completion flag left from the previous page cannot end the
		/// wait, then click and block in WaitForComplete.
		/// </summary>
		public void ClickElement(string elementID)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			((MSHTML.DispHTMLElement)this.GetElementById(elementID)).click();
			this.WaitForComplete();

		}
		public void ClickMap(string mapId)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			((MSHTML.DispHTMLMapElement)this.GetMapElement(mapId)).click();
			this.WaitForComplete();

		}

		public void ClickAnchor(string anchorId)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			((MSHTML.DispHTMLAnchorElement)this.GetAnchorElement(anchorId)).click();
			this.WaitForComplete();

		}

		public void ClickAnchor(MSHTML.HTMLAnchorElement anchor)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			((MSHTML.DispHTMLAnchorElement)anchor).click();
			this.WaitForComplete();

		}
		/// <summary>
		/// The element id is the two strings joined with nothing between them; for example,
		/// "form1_" and "next" look up "form1_next".
		/// </summary>
		public void ClickAnchorWithParent(string parentControlId, string anchorId)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			anchorId = parentControlId+anchorId;
			((MSHTML.DispHTMLAnchorElement)this.GetAnchorElement(anchorId)).click();
			this.WaitForComplete();

		}

		public void ClickAnchorWithValue(string anchorValue)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			((MSHTML.DispHTMLAnchorElement)this.GetElementByValue("A",anchorValue)).click();
			this.WaitForComplete();
		}

		/// <summary>
		/// Clicks only when an anchor with that exact text turns up within the polling window;
		/// otherwise it returns quietly after about 5 seconds. Passing false skips the page-load
		/// wait, and Close relies on that.
		/// </summary>
		public void ClickAnchorWithValueIfExists(string anchorValue, bool waitForComplete = true)
		{
			lock (webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			var anchor = (MSHTML.HTMLAnchorElement)this.GetElementByValue("A",anchorValue);
			if (anchor != null)
			{
				((DispHTMLAnchorElement)anchor).click();
				if (waitForComplete)
					WaitForComplete();
			}
		}
		
		/// <summary>
		/// Matches INPUT elements by innerText through GetElementByValue, not by their value
		/// attribute.
		/// </summary>
		public void ClickInputWithValue(string inputValue)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			((MSHTML.DispHTMLInputElement)this.GetElementByValue("INPUT",inputValue)).click();
			this.WaitForComplete();
		}
		
		public void ClickInputWithTitle(string inputTitle)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			((MSHTML.DispHTMLInputElement)this.GetElementByTitle("INPUT",inputTitle)).click();
			this.WaitForComplete();
		}

		/// <summary>
		/// Compares the href property exactly and clicks the first anchor that matches; if none
		/// matches, it throws after a single pass.
		/// </summary>
		public void ClickAnchorWithHREF(string href)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			MSHTML.IHTMLAnchorElement[] anchors = this.GetAllAnchors();
			foreach (MSHTML.IHTMLAnchorElement anchor in anchors)
			{
				if (anchor.href == href)
				{
					((MSHTML.DispHTMLAnchorElement)anchor).click();
					this.WaitForComplete();
					return;
				}
			}	
			throw new Exception("I was supposed to click an anchor with href "+href+", but i could not find it.");
		}
		public void ClickAnchorWithName(string name)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			MSHTML.IHTMLAnchorElement[] anchors = this.GetAllAnchors();
			foreach (MSHTML.IHTMLAnchorElement anchor in anchors)
			{
				if (anchor.name == name)
				{
					((MSHTML.DispHTMLAnchorElement)anchor).click();
					this.WaitForComplete();
					return;
				}
			}	
			throw new Exception("I was supposed to click an achor with name "+name+", but i could not find it.");
		}

		/// <summary>
		/// A single pass with no retry; returns false instead of throwing when no anchor has the
		/// title.
		/// </summary>
		public bool ClickAnchorWithTitleIfExists(string title)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			MSHTML.IHTMLAnchorElement[] anchors = this.GetAllAnchors();
			foreach (MSHTML.IHTMLAnchorElement anchor in anchors)
			{
				if (((MSHTML.DispHTMLAnchorElement)anchor).title == title)
				{
					((MSHTML.DispHTMLAnchorElement)anchor).click();
					this.WaitForComplete();
					return true;
				}
			}
			return false;
		}
		
		public void ClickAnchorWithTitle(string title)
		{
			if (title != null && title.Contains("erification"))
				title.ToString();

				
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			// Up to 4 passes one second apart, about 4 seconds in all; it throws only after the
			// last pass finds nothing.
			for (int j = 0; j < 4; j++)
			{
				MSHTML.IHTMLAnchorElement[] anchors = this.GetAllAnchors();
				foreach (MSHTML.IHTMLAnchorElement anchor in anchors)
				{
					if (((MSHTML.DispHTMLAnchorElement)anchor).title == title)
					{
						((MSHTML.DispHTMLAnchorElement)anchor).click();
						this.WaitForComplete();
						return;
					}
				}
                GSUtils.Logger.WriteToLog("Didn't see anchor with title " + title + "; going to wait a second and look again.");
                Thread.Sleep(1000);
			}
				throw new Exception("I was supposed to click an achor with title "+title+", but i could not find it.");
		}
		
		/// <summary>
		/// The id must name an input element; the click then waits for the page.
		/// </summary>
		public void ClickButton(string buttonId)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			((MSHTML.DispHTMLInputElement)this.GetInputElement(buttonId)).click();
			this.WaitForComplete();

		}

		/// <summary>
		/// Hands the chosen file input to ThreadClick, which runs on another thread.
		/// </summary>
		object file;
		/// <summary>
		/// Clicks the named file input on a separate thread and waits up to 5 seconds for that
		/// thread. It then types the path and Enter with SendKeys into whatever window has focus.
		/// The click can block while its file dialog is open, which is why it runs elsewhere and
		/// the Join has a limit. If no input has the name, it returns without doing anything.
		/// </summary>
		public void ClickBrowseAndFillFileInputWithName(string fileName, string filePath)
		{
			MSHTML.IHTMLInputElement[] fileInputs = this.GetAllFileInputs();
			foreach (MSHTML.IHTMLInputElement fileInput in fileInputs)
			{
				if (fileInput.name == fileName)
				{
					Thread thrd = new Thread(new ThreadStart(ThreadClick));
					file =fileInput;
					thrd.Start();
					thrd.Join(5000);
					SendKeys.SendWait(filePath);
					SendKeys.SendWait("{ENTER}");
					return;
				}
			}	
			return;
		}

		/// <summary>
		/// Errors from the click are swallowed, so a failed click leaves the keystrokes to land on
		/// the current focus.
		/// </summary>
		private void ThreadClick ()
		{
			try
			{
				((DispHTMLInputElement)this.file).click();
			}
			catch {}

		}

		/// <summary>
		/// Matches input buttons on their value property. It clears the completion flag only once a
		/// match is found, and returns without error when none matches.
		/// </summary>
		public void ClickButtonWithValue(string buttonValue)
		{
			MSHTML.HTMLInputButtonElement[] buttons = this.GetAllButtons();
			foreach (MSHTML.HTMLInputButtonElement button in buttons)
			{
				if (((MSHTML.DispIHTMLInputButtonElement)button).value == buttonValue)
				{
					lock (this.webAutoLock)
					{
						this.isDocumentComplete = false;
						this.downloads = 0;
					}
					((MSHTML.DispIHTMLInputButtonElement)button).click();
					this.WaitForComplete();
					return;
				}
			}
			return;
		}
		/// <summary>
		/// Tries submit inputs first, then button elements, both by exact value; unlike the button
		/// and image variants, it throws when neither has a match.
		/// </summary>
		public void ClickSubmitButtonWithValue(string buttonValue)
		{
			MSHTML.IHTMLInputElement[] inputs = this.GetAllSubmitButtonElements();

            foreach (MSHTML.IHTMLInputElement input in inputs)
			{
				if (input.value == buttonValue)
				{
					lock (this.webAutoLock)
					{
						this.isDocumentComplete = false;
						this.downloads = 0;
					}
					((MSHTML.DispHTMLInputElement)input).click();
					this.WaitForComplete();
					return;
				}
			}

			MSHTML.HTMLButtonElement[] buttons = this.GetAllButtonButtons();

			foreach (MSHTML.HTMLButtonElement button in buttons)
			{
				if (((MSHTML.DispHTMLButtonElement)button).value == buttonValue)
				{
					lock (this.webAutoLock)
					{
						this.isDocumentComplete = false;
						this.downloads = 0;
					}
					((MSHTML.DispHTMLButtonElement)button).click();
					this.WaitForComplete();
					return;

				}
			}

			throw new Exception("Was told to click "+buttonValue+" but i couldn't find it.");
		}

		/// <summary>
		/// Needs the type image in any letter case and an exact src; no match returns quietly.
		/// ClickImageInputWithAlt below does the same on alt.
		/// </summary>
		public void ClickImageInputWithSource(string imgSource)
		{
			MSHTML.IHTMLInputElement[] inputs = this.GetAllInputElements();
			foreach (MSHTML.IHTMLInputElement input in inputs)
			{
				if (input.type.ToLower() == "image" && input.src == imgSource)
				{
					lock (this.webAutoLock)
					{
						this.isDocumentComplete = false;
						this.downloads = 0;
					}
					((MSHTML.DispHTMLInputElement)input).click();
					this.WaitForComplete();
					return;
				}
			}
			return; 
		}
		public void ClickImageInputWithAlt(string imgAlt)
		{
			MSHTML.IHTMLInputElement[] inputs = this.GetAllInputElements();
			foreach (MSHTML.IHTMLInputElement input in inputs)
			{
				if (input.type.ToLower() == "image" && input.alt == imgAlt)
				{
					lock (this.webAutoLock)
					{
						this.isDocumentComplete = false;
						this.downloads = 0;
					}
					((MSHTML.DispHTMLInputElement)input).click();
					this.WaitForComplete();
					return;

				}
			}
			return;
		}

		/// <summary>
		/// The index counts from 0 over GetAllButtons, not over every element; an index that is too
		/// large throws before any click.
		/// </summary>
		public void ClickButtonByIndex(int index)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			MSHTML.HTMLInputButtonElement[] buttons = this.GetAllButtons();
			if (buttons.Length <= index)
				throw new Exception(string.Format("You attempted to access a button with index {0} but there were only {1} buttons total. (Index out of bounds)",index,buttons.Length));
			((MSHTML.DispIHTMLInputButtonElement)buttons[index]).click();	
			this.WaitForComplete();
		}
		/// <summary>
		/// Clicks the first input in document.all whose class name is exactly INPUT or button; does
		/// nothing when no input has one.
		/// </summary>
		public void ClickFirstButton()
		{
			foreach (IHTMLElement ele in ((HTMLDocument)this.IE.Document).all)
			{
				if (ele is IHTMLInputElement)
				{
					if (ele.className == "INPUT" || ele.className == "button")
					{
						lock (this.webAutoLock)
						{
							this.isDocumentComplete = false;
							this.downloads = 0;
						}
						((DispHTMLInputElement)ele).click();	
						this.WaitForComplete();
						return;
					}
				}
			}
		}
		/// <summary>
		/// Clicks the element with this id and returns at once. The checkbox and radio clicks do
		/// not wait for a page load, though they still clear the completion flag.
		/// </summary>
		public void ClickCheckbox(string radioId)
		{
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			((MSHTML.DispHTMLInputElement)this.GetCheckboxElement(radioId)).click();	
		}
		
		/// <summary>
		/// Matches the radio's name, not its id, and clicks the first one in document order. The
		/// value-based variants below match value, or value and name; all three return quietly when
		/// nothing matches.
		/// </summary>
		public void ClickRadio(string radioId)
		{
			MSHTML.IHTMLInputElement[] radios = this.GetAllInputRadioElements();
			foreach (MSHTML.IHTMLInputElement radio in radios)
			{
				if (radio.name == radioId)
				{
					lock (this.webAutoLock)
					{
						this.isDocumentComplete = false;
						this.downloads = 0;
					}
					((MSHTML.DispHTMLInputElement)radio).click();	
					return;
				}
			}
			return;

		}
		public void ClickRadioWithValue(string elementValue)
		{
			MSHTML.IHTMLInputElement[] radios = this.GetAllInputRadioElements();
			foreach (MSHTML.IHTMLInputElement radio in radios)
			{
				if (radio.value == elementValue)
				{
					lock (this.webAutoLock)
					{
						this.isDocumentComplete = false;
						this.downloads = 0;
					}
					((MSHTML.DispHTMLInputElement)radio).click();	
					return;
				}
			}
			return;

		}

		public void ClickRadioWithValueAndName(string elementValue, string name)
		{
			MSHTML.IHTMLInputElement[] radios = this.GetAllInputRadioElements();
			foreach (MSHTML.IHTMLInputElement radio in radios)
			{
				if (radio.value == elementValue && radio.name == name)
				{
					lock (this.webAutoLock)
					{
						this.isDocumentComplete = false;
						this.downloads = 0;
					}
					((MSHTML.DispHTMLInputElement)radio).click();	
					return;
				}
			}
			return;
		}

		public string LocationURL
		{
			get
			{
				return this.IE.LocationURL;
			}
		}

		/// <summary>
		/// Last URL passed to Navigate.
		/// </summary>
		string lastUrl;
		/// <summary>
		/// Static, so all instances and their timers share one error-page reload guard.
		/// </summary>
		static bool NoMoreReloadYouJustDidThat = false;
		/// <summary>
		/// Logs, resets the completion state, then starts navigation with the optional arguments
		/// given as an empty string object. It blocks until the timer reports the page complete, or
		/// throws TimeoutException. The page-load timer also calls this on its own thread to reload
		/// an error page.
		/// </summary>
		public void Navigate(string url)
		{
			Syvetix.GSUtils.Logger.WriteToLog("Navigating to "+url);
            this.lastUrl = url;
			lock (this.webAutoLock)
			{
				this.isDocumentComplete = false;
				this.downloads = 0;
			}
			object o = "";
            IE.Navigate(url, ref o, ref o, ref o, ref o);
			this.WaitForComplete();
		}

		/// <summary>
		/// Runs the script in the page's window with the language set to Javascript; it does not
		/// wait for any load the script starts.
		/// </summary>
		public void ExecuteScript(string script)
		{
			((MSHTML.DispHTMLDocument)this.Document).parentWindow.execScript(script,"Javascript");
		}

		/// <summary>
		/// A modal OK box; the script run stays blocked until the user closes it.
		/// </summary>
		public void ShowMessageBox(string message, string caption)
		{
			MessageBox.Show(message, caption,MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
		}

		/// <summary>
		/// Polls the completion flag once a second up to TimeoutSeconds, pumping Windows messages
		/// between polls so this thread's message loop keeps running while it waits. Example: with
		/// the default of 30, a page that never goes quiet throws TimeoutException after about 30
		/// seconds.
		/// </summary>
		private void WaitForComplete()
		{
			int seconds=0;
			bool docIsComplete;
			lock (this.webAutoLock)
			{
				docIsComplete = this.isDocumentComplete;
			}
			while(!docIsComplete && seconds != this.TimeoutSeconds)
			{
				Thread.Sleep(1000);
				Application.DoEvents();
				seconds++;
				lock (this.webAutoLock)
				{
					docIsComplete = this.isDocumentComplete;
				}
			}
			if (!docIsComplete)
				throw new TimeoutException();
		}

		
		/// <summary>
		/// With failIfNotExist false, a missing checkbox is skipped; either way the lookup polls
		/// for about 5 seconds when the id is absent.
		/// </summary>
		public void SetCheckboxValue(string checkboxId, bool isChecked, bool failIfNotExist)
		{
			MSHTML.IHTMLInputElement inputEle = this.GetInputElement(checkboxId);
			if (inputEle == null && failIfNotExist)
				throw new ApplicationException("CheckBox ID: "+checkboxId + " was not found.");
			if (inputEle != null)
				inputEle.@checked = isChecked;
		}

		/// <summary>
		/// Set the value of a WebControl by ID
		/// </summary>
		/// <param name="inputId">The Web Element ID</param>
		/// <param name="elementValue">The new value, as a String</param>
		public void SetInputStringValue(string inputId, string elementValue)
		{
			// Writes the value property directly; a missing id gives null here, and the assignment
			// throws.
			MSHTML.IHTMLInputElement inputEle = this.GetInputElement(inputId);
			inputEle.value = elementValue;

		}
		/// <summary>
		/// Set the value of a WebControl by Name
		/// </summary>
		/// <param name="inputName">The Web Element Name</param>
		/// <param name="elementValue">The new value, as a String</param>
		public void SetInputStringValueByName(string inputName, string elementValue)
		{
			this.SetInputStringValueByName(inputName,elementValue,false);
		}

		/// <summary>
		/// Set the value of a WebControl by Name
		/// </summary>
		/// <param name="inputName">The Web Element Name</param>
		/// <param name="elementValue">The new value, as a String</param>
		/// <param name="reuseElements">Whether or not to reuse same elementcollection over and over. Used to speed up things when pasting loads of shit.</param>
		public void SetInputStringValueByName(string inputName, string elementValue, bool reuseElements)
		{
			// A miss is followed by a 5-second pause, and the second lookup below runs in every
			// case, whether the first found the field or not.
			MSHTML.IHTMLInputElement inputEle = this.GetInputElementByName(inputName,reuseElements);
			if (inputEle == null)
			{
				Thread.Sleep(5000);
			}

			inputEle = this.GetInputElementByName(inputName, reuseElements); //since we have to wait 5 seconds, did someone call waitforcomplete? then we'll return the value this time, since
			//it'll be there. damn race conditions.
			if (inputEle == null)
			{
				// Logged as well as thrown, so the failure reaches the log even if a caller
				// swallows it.
				string err = "Was told to set '"+inputName+"', but i could not find the input field on this page.";
				Syvetix.GSUtils.Logger.WriteToLog(err);
				throw new Exception(err);
			}

			inputEle.value = elementValue;
		}

		/// <summary>
		/// Set the value of a WebControl by ID
		/// </summary>
		/// <param name="inputID">The Web Element ID</param>
		/// <param name="elementValue">The new value, as a String</param>
		public void SetInputFileStringValue(string inputID, string elementValue)
		{
			// Focuses the document, then the input, then types the value with SendKeys into the
			// focused control, with pauses of 200 ms and 1 s between the steps. Any error is
			// swallowed, so the method never reports failure.
			MSHTML.IHTMLInputElement inputEle = this.GetInputElement(inputID);
			try
			{
				((MSHTML.DispHTMLDocument)this.Document).focus();
				Thread.Sleep(200);
				((IHTMLElement2)inputEle).focus();
				Thread.Sleep(1000);
				SendKeys.SendWait(elementValue);
			}
			catch{}
		}
		
		/// <summary>
		/// Set the value of a WebControl by ID
		/// </summary>
		/// <param name="inputId">The Web Element ID</param>
		/// <param name="elementValue">The new value, as an Int</param>
		public void SetInputIntValue(string inputId, int elementValue)
		{
			// Stores the integer as its decimal string; for example, 42 becomes "42".
			MSHTML.IHTMLInputElement inputEle = this.GetInputElement(inputId);
			inputEle.value = elementValue.ToString();

		}

		/// <summary>
		/// Sets the text area's value by id; the element must exist.
		/// </summary>
		public void SetTextAreaValue(string inputId, string val)
		{
			((MSHTML.DispHTMLTextAreaElement)this.GetTextAreaElement(inputId)).value = val;
		}

		/// <summary>
		/// The index counts from 0 over the select's options.
		/// </summary>
		public void SelectValueByIndex(string inputId, int index)
		{
			((MSHTML.DispHTMLSelectElement)GetSelectElement(inputId)).selectedIndex = index;
		}
		
		/// <summary>
		/// Assigns the select's value, which selects the option that has that value.
		/// </summary>
		public void SelectValueByValue(string inputId, string val)
		{
			((MSHTML.DispHTMLSelectElement)GetSelectElement(inputId)).value = val ;
		}
		
		public void SelectValueByOption(string inputId, string option)
		{
			HTMLSelectElement ele = GetSelectElement(inputId);
			string options = ((DispHTMLSelectElement)ele).innerHTML;
			// Matches only options with numeric values whose text follows the value attribute
			// directly. The option text is matched literally.
			Regex getValue = new Regex("<OPTION value=(?<val>\\d+)>"+Regex.Escape(option)+"<",RegexOptions.IgnoreCase | RegexOptions.Singleline);
			// Example: innerHTML containing <OPTION value=7>Red</OPTION> with option "Red" sets
			// the value "7"; with no match, the selection is left as it was.
			Match m = getValue.Match(options);
			if (m.Success)
			{
				((DispHTMLSelectElement)ele).value = m.Groups["val"].Value;
			}
		}


		/// <summary>
		/// Counts as activity only after a 500 ms pause, which runs on the event's thread.
		/// </summary>
		private void IE_DocumentComplete(object pDisp, ref object URL)
		{
			Thread.Sleep(500);
			lock(this.webAutoLock)
			{
				this.eventsFired++;
			}
		}

		/// <summary>
		/// Counts as one more event for the timer.
		/// </summary>
		private void IE_NavigateComplete2(object pDisp, ref object URL)
		{
			lock(this.webAutoLock)
			{
				this.eventsFired++;
			}
		}

		/// <summary>
		/// Runs on each timer tick. It first checks for an error page and may reload it. It then
		/// decides completion from the events counted since the previous tick: a tick with events
		/// arms firingEvents and zeroes the count, and the next tick with none sets
		/// isDocumentComplete. Example: events at 1 s and 3 s after a click, with ticks falling at
		/// 4 s and 8 s, arm the flag at 4 s and complete the page at 8 s. Any error in the page
		/// check is swallowed, so the counting always runs.
		/// </summary>
		private void TimerDocumentComplete(object o)
		{
            try
            {
                string documentHTML = this.GetDocumentHTML();
                // A page containing this stylesheet name is treated as an error page; a null page
                // neither reloads nor clears the guard.
                if (documentHTML != null && documentHTML.Contains("NewErrorPageTemplate.css"))
                {
                    if (!NoMoreReloadYouJustDidThat)
                    {
                        Console.WriteLine("Recovering from 404 In DocumentComplete!");
                        Syvetix.GSUtils.Logger.WriteToLog("Recovering from 404 in Document Complete @ " + LocationURL);
                        // Set before the reload, which blocks this tick while it waits, so the ticks
                        // that still see the error page do not reload again and can mark it complete.
                        // Only a tick that reads a page without the marker clears it, so each error
                        // page gets at most one reload in a row.
                        NoMoreReloadYouJustDidThat = true; //oops, we still caught it twice. don't do that again. (1004 was caught more than once when it really was a 404 page, so avoid endless loops here)
                        this.Navigate(LocationURL);
                        return;
                    }
                }
                else if (documentHTML != null)
                    NoMoreReloadYouJustDidThat = false;
            }
            catch { }
			// When the reload branch returned, this tick leaves the counters for the next one.
			lock(this.webAutoLock)
			{
				if (this.eventsFired > 0)
				{
					if (!this.firingEvents)
					{
						this.firingEvents = true;
					}
					this.eventsFired=0;
				}
				else
				{
					// A quiet tick with nothing armed changes nothing, so an action that fires no
					// events never completes, and its wait ends in TimeoutException.
					if (this.firingEvents)
					{
						this.isDocumentComplete = true;
						this.firingEvents = false;
					}

				}
			}
		}

		
		/// <summary>
		/// Called as shell windows register. It picks the window whose HWND equals process's main
		/// window handle, stores it in IE and signals waitForRegister. A window whose HWND cannot
		/// be read keeps -1 and is passed over; with no process, it returns at once.
		/// </summary>
		private void windows_WindowRegistered(int ICookie)
		{
			if (this.process == null)
				return;
			for (int i=0;i<this.windows.Count;i++)
			{
				InternetExplorer window = this.windows.Item(i) as InternetExplorer;
				IntPtr pHWND = (IntPtr)(-1);
				try
				{
					pHWND = (IntPtr)window.HWND;
				}
				catch { }
				if (window != null && pHWND ==this.process.MainWindowHandle)
				{
					this.IE = window;
					waitForRegister.Set();
					return;
				}
			}
		}

		/// <summary>
		/// Shuts down in a fixed order: stop the timer, try a Logout link, quit IE, then compare
		/// iexplore process counts taken before the quit and 8 seconds after it. If the count did
		/// not drop and the process is still running, it quits again, waits 1.2 s and checks again.
		/// If that also fails, it logs the failure, and kills the process only when more than 12
		/// iexplore processes remain. Example: counts of 5 before and 5 after log the failure but
		/// kill nothing, while 13 after would kill. IE and process are cleared at the end.
		/// </summary>
		public void Close()
		{
			GSUtils.Logger.WriteToLog("Closing out WebAutomater object and IE.");
            Console.WriteLine("Closing out WebAutomater object and IE.");


			if (this.pageLoadTimer != null)
				try
				{
					this.pageLoadTimer.Dispose();
				}
				catch (Exception e)
				{
					Syvetix.GSUtils.Logger.WriteToLog("WebAutomater pageLoadTimer.Dispose() threw exception.",e);
                    
				}
			else
				Syvetix.GSUtils.Logger.WriteToLog("WebAutomater pageLoadTimer was null when Close was called.");
			// Passing false skips the page-load wait: the timer is already disposed and nothing
			// would set the completion flag, so a wait could only end at the timeout. A fixed 3 s
			// sleep follows instead.
			try
			{
				// let's try to click the logout button, if it exists, to make sure ie really closes properly
				this.ClickAnchorWithValueIfExists("Logout", false);
				Thread.Sleep(3000);
			}
			catch (Exception unimportantException)
			{
				GSUtils.Logger.WriteToLog("Unimportant error trying to click logout while shutting down."+unimportantException.ToString()+"\r\n");
				Console.WriteLine("Unimportant error trying to click logout while shutting down."+unimportantException.ToString()+"\r\n");
			}
			// Counted before Quit so that a drop afterwards shows the browser went away; other IE
			// instances on the machine are counted too.
			int preIEs = Process.GetProcessesByName("iexplore").Length;
			if (this.IE != null)
				try
				{
					this.IE.Quit();
				}
				catch (Exception e)
				{
					Syvetix.GSUtils.Logger.WriteToLog("WebAutomater IE.Quit() threw exception.",e);
                    Console.WriteLine("WebAutomater IE.Quit() threw exception." + e.ToString()+"\r\n");
				}
			else
				Syvetix.GSUtils.Logger.WriteToLog("WebAutomater IE object was null when Close was called.");
			Thread.Sleep(8000);
			int postIEs = Process.GetProcessesByName("iexplore").Length;
			if (postIEs >= preIEs && this.process != null && !process.HasExited) // the number of iexplore didn't drop, so it didn't close!!!!
			{
				// try again
				try
				{
					// The second Quit swallows any error, including the one from a null IE.
					this.IE.Quit();
				}
				catch {}
				Thread.Sleep(1200);
			}
			postIEs = Process.GetProcessesByName("iexplore").Length;
			if (postIEs >= preIEs && this.process != null && !process.HasExited)
			{
				string err = string.Format("Unsuccessful quitting IE.  Pre = {0}, Post= {1}, hasexited ={2}, Pid={3}", preIEs,postIEs, this.process.HasExited,this.process.Id); 
				Syvetix.GSUtils.Logger.WriteToLog(err);
                Console.WriteLine(err);
                if (postIEs > 12 && this.process != null) // what happens when we close IE and there are over 12 open? it gets all moody and doesn't ever exit. so in that case, lets be nasty and kill the ie process
                {
                    string err2 = postIEs.ToString()+" IEs open; since more than 12 i'm going to kill process.";
                    Syvetix.GSUtils.Logger.WriteToLog(err2);
                    Console.WriteLine(err2);
                    try
                    {
                        this.process.Kill();
                    }
                    catch (Exception e)
                    {
                        Syvetix.GSUtils.Logger.WriteToLog("WebAutomater process.Kill() threw exception.", e);
                    }
                }
			}
			else
			{
                // Reached when the count dropped, or when the process is unset or has exited.
                Console.WriteLine("Was asked to close but WebAutomator was already null.");
				Syvetix.GSUtils.Logger.WriteToLog("Was asked to close but WebAutomator was already null.");
			}
			this.process = null;
			this.IE=null;
		}

		/// <summary>
		/// Once IE is null it only stops the page-load timer, so Close, which clears IE, runs at
		/// most once through Dispose.
		/// </summary>
		public void Dispose()
		{
			// The timer is disposed directly only when Close will not run.
			if (this.IE != null)
				this.Close();
			else if (this.pageLoadTimer != null)
				this.pageLoadTimer.Dispose();
		}
	}







}
