/*
 * Starts iexplore on about:blank, waits for the shell's window list to report a registration, and
 * then subscribes this WebAutomater's handlers to the browser's download, document, navigation and
 * window events.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SHDocVw;
namespace Syvetix
{
	public partial class WebAutomater
	{
		/// <summary>
		/// Starts the browser and adopts its window. When the window is not registered within
		/// TimeoutSeconds, HasValidIE stays false.
		/// </summary>
		public WebAutomater() : this(true)
		{
			// Created unsignalled, so the WaitOne below blocks until the event is set or the
			// timeout passes.
			this.waitForRegister = new ManualResetEvent(false);
			this.windows = new ShellWindows();
			// Subscribed before the process starts, so a window that registers at once is not
			// missed.
			this.windows.WindowRegistered += new DShellWindowsEvents_WindowRegisteredEventHandler(this.windows_WindowRegistered);
			this.process = Process.Start("iexplore", "about:blank");
			// The timeout is in milliseconds, so a TimeoutSeconds of 30 waits up to 30000 ms. The
			// bool result is ignored and HasValidIE decides instead.
			this.waitForRegister.WaitOne(this.TimeoutSeconds * 1000, false);
			if (!this.HasValidIE)
				return;
			this.IE.DownloadBegin += new DWebBrowserEvents2_DownloadBeginEventHandler(this.IE_DownloadBegin);
			this.IE.DownloadComplete += new DWebBrowserEvents2_DownloadCompleteEventHandler(this.IE_DownloadComplete);
			this.IE.DocumentComplete += new DWebBrowserEvents2_DocumentCompleteEventHandler(this.IE_DocumentComplete);
			this.IE.NavigateComplete2 += new DWebBrowserEvents2_NavigateComplete2EventHandler(this.IE_NavigateComplete2);
			this.IE.CommandStateChange += new DWebBrowserEvents2_CommandStateChangeEventHandler(this.IE_CommandStateChange);
			this.IE.ClientToHostWindow += new DWebBrowserEvents2_ClientToHostWindowEventHandler(this.IE_ClientToHostWindow);
		}
	}
}
