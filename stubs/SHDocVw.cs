// Stand-in for Internet Explorer's automation (SHDocVw): ShellWindows adopts the native iexplore
// processes started after it, and InternetExplorer loads pages into the MSHTML stand-in, raising the
// browser's events as it goes. No window, rendering, history, cookies or POST.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using MSHTML;

namespace SHDocVw
{
	public delegate void DShellWindowsEvents_WindowRegisteredEventHandler(int lCookie);
	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_DownloadBeginEventHandler();
	public delegate void DWebBrowserEvents2_DownloadCompleteEventHandler();
	public delegate void DWebBrowserEvents2_CommandStateChangeEventHandler(int Command, bool Enable);
	public delegate void DWebBrowserEvents2_ClientToHostWindowEventHandler(ref int CX, ref int CY);

	public enum OLECMDID { OLECMDID_SAVEAS = 4 }
	public enum OLECMDEXECOPT { OLECMDEXECOPT_PROMPTUSER = 1 }

	public class ShellWindows
	{
		private readonly ArrayList windows = ArrayList.Synchronized(new ArrayList());
		private readonly ArrayList known = new ArrayList();

		public event DShellWindowsEvents_WindowRegisteredEventHandler WindowRegistered;

		/// <summary>
		/// Watches for iexplore processes that start from now on, and registers a window for each.
		/// </summary>
		public ShellWindows()
		{
			// Processes already running are never listed here, unlike the real ShellWindows, which
			// also holds windows open before it was created.
			foreach (Process p in Process.GetProcessesByName("iexplore"))
				this.known.Add(p.Id);
			Thread watcher = new Thread(new ThreadStart(this.Watch));
			watcher.IsBackground = true;
			watcher.Start();
		}

		private void Watch()
		{
			for (;;)
			{
				foreach (Process p in Process.GetProcessesByName("iexplore"))
				{
					if (this.known.Contains(p.Id))
						continue;
					this.known.Add(p.Id);
					this.windows.Add(new InternetExplorer(p));
					// This stub passes the window count as the cookie.
					if (this.WindowRegistered != null)
						this.WindowRegistered(this.windows.Count);
				}
				Thread.Sleep(100);
			}
		}

		public int Count { get { return this.windows.Count; } }

		public object Item(object index)
		{
			return this.windows[(int)index];
		}
	}

	public class InternetExplorer
	{
		private const string ErrorPage = "<html><head><link rel=\"stylesheet\" href=\"NewErrorPageTemplate.css\"><title>This page can't be displayed</title></head><body><h1>This page can't be displayed</h1></body></html>";
		private readonly Process process;
		private HTMLDocumentClass document;

		public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		public event DWebBrowserEvents2_DownloadBeginEventHandler DownloadBegin;
		public event DWebBrowserEvents2_DownloadCompleteEventHandler DownloadComplete;
#pragma warning disable 67 // the stand-in has no toolbar or popups to raise these
		public event DWebBrowserEvents2_CommandStateChangeEventHandler CommandStateChange;
		public event DWebBrowserEvents2_ClientToHostWindowEventHandler ClientToHostWindow;
#pragma warning restore 67

		public InternetExplorer(Process process)
		{
			this.process = process;
			this.Load("about:blank");
		}

		public int HWND { get { return (int)this.process.MainWindowHandle; } }
		public object Document { get { return this.document; } }
		public string LocationURL { get; private set; }

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			// Flags, target frame, POST data and headers are all ignored here, unlike Internet
			// Explorer, which uses them.
			this.Load(URL);
		}

		/// <summary>
		/// Loads a file, http(s) or about: URL into a new document, or the error page when it can't.
		/// </summary>
		internal void Load(string url)
		{
			// Loads synchronously, so every event fires before Navigate returns, whereas Internet
			// Explorer navigates asynchronously.
			if (this.DownloadBegin != null)
				this.DownloadBegin();
			Uri uri = null;
			string text;
			try
			{
				uri = new Uri(url);
				text = uri.IsFile ? File.ReadAllText(uri.LocalPath) : uri.Scheme == "about" ? "" : new WebClient().DownloadString(uri);
			}
			catch (Exception)
			{
				text = ErrorPage;
			}
			this.document = new HTMLDocumentClass(this, uri, text);
			this.LocationURL = uri == null ? url : uri.AbsoluteUri;
			object location = this.LocationURL;
			if (this.NavigateComplete2 != null)
				this.NavigateComplete2(this, ref location);
			if (this.DownloadComplete != null)
				this.DownloadComplete();
			if (this.DocumentComplete != null)
				this.DocumentComplete(this, ref location);
		}

		/// <summary>
		/// Only Save As is known: a dialog asks where, and the page's HTML is written there.
		/// </summary>
		public void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut)
		{
			// Other commands silently do nothing in this stub.
			if (cmdID != OLECMDID.OLECMDID_SAVEAS)
				return;
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				if (dialog.ShowDialog() == DialogResult.OK)
					File.WriteAllText(dialog.FileName, "<HTML>" + this.document.documentElement.innerHTML + "</HTML>");
			}
		}

		public void Quit()
		{
			this.process.Kill();
		}
	}
}
