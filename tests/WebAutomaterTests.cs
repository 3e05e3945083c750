/*
 * xUnit tests that drive one shared browser through HTML pages and XML scripts written into a
 * fresh temp folder. They check parameter listing, script errors, navigation with retry, clicks,
 * form filling, and the resulting URLs and log lines. Parallel runs are turned off because the
 * tests share that browser, its TimeoutSeconds and the log file, and one of them counts iexplore
 * processes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvetix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Browser : IDisposable
{
	/// <summary>
	/// xUnit builds this fixture once for the class, so every test uses this one browser and
	/// folder. Dispose closes the browser but leaves the folder in place.
	/// </summary>
	public readonly WebAutomater WebAutomater = new WebAutomater();
	public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

	public void Dispose()
	{
		this.WebAutomater.Dispose();
	}
}

public class WebAutomaterTests : IClassFixture<Browser>
{
	private const string Form = "<html><head><title>Form</title></head><body><form action='done.html'>"
		+ "<input id='name' name='name' value='Bob' data-kind='person'><input id='city' name='city'>"
		+ "<textarea id='note' name='note'></textarea><select id='size' name='size'><option value='1'>Small</option><option value='2'>Large</option></select>"
		+ "<input type='checkbox' id='news' name='news' value='yes'>"
		+ "<input type='radio' name='drink' value='tea' checked><input type='radio' name='drink' value='milk'><input type='radio' name='food' value='milk'>"
		+ "<input type='submit' value='Save'><button name='via' value='Send'>Send</button></form>"
		+ "<a href='done.html'>Next</a><span id='label'>Label</span><div class='nav'><b class='button'>Menu</b></div></body></html>";
	private readonly Browser browser;
	private readonly WebAutomater wa;
	private readonly string form;
	private readonly string done;

	public WebAutomaterTests(Browser browser)
	{
		this.browser = browser;
		this.wa = browser.WebAutomater;
		// The constructor runs before each test, so both pages are rewritten every time.
		this.done = this.Write("done.html", "<html><head><title>Done</title></head><body>Done</body></html>");
		this.form = this.Write("form.html", Form);
	}

	private string Write(string name, string text)
	{
		string path = Path.Combine(this.browser.Folder, name);
		File.WriteAllText(path, text);
		// Returns a file URI, which Navigate and the scripts take as a page address.
		return new Uri(path).AbsoluteUri;
	}

	private string Script(string commands)
	{
		string path = Path.Combine(this.browser.Folder, "script.xml");
		// Every call overwrites the same script.xml, so each script has to be run before the next
		// one is written.
		File.WriteAllText(path, "<WebAutomater>" + commands + "</WebAutomater>");
		return path;
	}

	private void OpenForm()
	{
		this.wa.Navigate(this.form);
	}

	[Fact]
	public void GetParameters_lists_SetParameter_entries_then_each_unlisted_variable_once()
	{
		string script = this.Script("<SetParameter variable='@b' desc='second' testValue='2' /><Navigate url='@a' />"
			+ "<SetInputStringValue inputId='x' elementValue='@b' /><SetInputStringValue inputId='@a' elementValue='plain' />");
		// SetParameter entries come first, with their desc in parentheses. @a is listed once even
		// though it appears twice. The values x and plain carry no '@' and are not listed.
		Assert.Equal(new[] { "@b (second)", "@a" }, WebAutomater.GetParameters(script).Select(p => p.ToString()));
		File.WriteAllText(script, "<Other />");
		// A script whose root is Other instead of WebAutomater is expected to throw.
		Assert.Throws<Exception>(() => WebAutomater.GetParameters(script));
	}

	[Fact]
	public void Parameters_are_equal_and_ordered_by_variable_alone()
	{
		WebAutomater.Parameter a = new WebAutomater.Parameter("@a", "one", "1");
		Assert.Equal(a, new WebAutomater.Parameter("@a", "two", "2"));
		Assert.True(a.CompareTo(new WebAutomater.Parameter("@b", "one", "1")) < 0);
		Assert.Equal(0, a.CompareTo("@a"));
		// Equality and order use the variable alone. A string is compared with the variable, and
		// any other type gives -1.
		Assert.Equal(-1, a.CompareTo(42));
	}

	[Fact]
	public void RunXml_fills_a_form_from_variables_and_submits_it()
	{
		string script = this.Script("<Navigate url='@page' /><SetInputStringValue inputId='name' elementValue='@name' />"
			+ "<SetInputStringValue inputId='city' elementValue='@city' /><WaitSeconds seconds='1' /><ClickSubmitButtonWithValue buttonValue='Save' />");
		this.wa.RunXml(script, new Hashtable { { "@page", this.form }, { "@name", "Ada" } });
		// @city is missing from the table, so its literal text is sent, escaped as %40city. The
		// remaining fields after the trailing '&' are not checked.
		Assert.StartsWith(this.done + "?name=Ada&city=%40city&", this.wa.LocationURL);
	}

	[Fact]
	public void RunXml_names_an_unknown_command_and_a_parameter_that_is_not_a_number()
	{
		// Each key names a method of the same name, so a script element's name is the name of the
		// method it runs.
		Assert.All(WebAutomater.XmlCommands.Keys.Cast<string>(), k => Assert.Equal(k, ((System.Reflection.MethodInfo)WebAutomater.XmlCommands[k]).Name));
		Exception e = Assert.Throws<Exception>(() => this.wa.RunXml(this.Script("<Fly />"), null));
		Assert.Contains("(Fly)", e.Message);
		e = Assert.Throws<Exception>(() => this.wa.RunXml(this.Script("<WaitSeconds seconds='soon' />"), null));
		Assert.Contains("'seconds'", e.Message);
	}

	[Fact]
	public void Close_quits_the_browser_it_started()
	{
		// Counts every iexplore process on the machine, so other browsers opening or closing
		// meanwhile would break the totals.
		int before = Process.GetProcessesByName("iexplore").Length;
		WebAutomater other = new WebAutomater();
		Assert.True(other.HasValidIE);
		Assert.Equal(before + 1, Process.GetProcessesByName("iexplore").Length);
		other.Close();
		Assert.False(other.HasValidIE);
		Assert.Equal(before, Process.GetProcessesByName("iexplore").Length);
	}

	[Fact]
	public void Navigate_loads_the_page_and_logs_it()
	{
		this.OpenForm();
		Assert.Equal(this.form, this.wa.LocationURL);
		Assert.Equal("Form", this.wa.GetTitle());
		Assert.Equal("Bob", this.wa.GetInputValue("name"));
		Assert.Equal("person", this.wa.GetElementAttribute("name", "data-kind"));
		// The HTML comes back with tag names in upper case and plain attribute values unquoted, as
		// in id=label.
		Assert.Contains("<SPAN id=label>Label</SPAN>", this.wa.GetDocumentHTML());
		Assert.Contains("Navigating to " + this.form, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebAutomater.log")));
	}

	[Fact]
	public async Task Navigate_reloads_a_page_that_could_not_be_loaded()
	{
		string path = Path.Combine(this.browser.Folder, "late.html");
		Task writer = Task.Run(delegate()
		{
			// The ?? guards against null HTML before any page is loaded. The loop waits until the
			// browser shows its error page, then creates the file, so Navigate succeeds only if it
			// loads the page again.
			while (!(this.wa.GetDocumentHTML() ?? "").Contains("NewErrorPageTemplate.css"))
				Thread.Sleep(20);
			File.WriteAllText(path, "<title>Late</title>");
		});
		this.wa.Navigate(new Uri(path).AbsoluteUri);
		await writer;
		Assert.Equal("Late", this.wa.GetTitle());
		string never = new Uri(Path.Combine(this.browser.Folder, "never.html")).AbsoluteUri;
		this.wa.Navigate(never);
		Assert.Contains("NewErrorPageTemplate.css", this.wa.GetDocumentHTML());
		// The folder name is a new Guid, so exactly one line of the growing log ends with this
		// URL.
		Assert.Single(File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebAutomater.log")), l => l.EndsWith("@ " + never));
	}

	[Fact]
	public void Clicks_follow_links_and_submit_with_buttons()
	{
		this.OpenForm();
		this.wa.ClickAnchorWithValue("Next");
		Assert.Equal("Done", this.wa.GetTitle());
		this.OpenForm();
		// No anchor has this href, so the call throws and the form stays loaded for the next
		// click.
		Assert.Throws<Exception>(() => this.wa.ClickAnchorWithHREF("file:///nowhere.html"));
		this.wa.ClickSubmitButtonWithValue("Send");
		// Only the clicked button joins the fields, and as the form's last control it ends the
		// query.
		Assert.EndsWith("&via=Send", this.wa.LocationURL);
	}

	[Fact]
	public void A_click_that_loads_nothing_times_out()
	{
		this.OpenForm();
		// Lowered so the test ends in 2 s. The span has no default action, so nothing loads and
		// the click times out. The finally block restores 30 because later tests share this
		// browser.
		this.wa.TimeoutSeconds = 2;
		try
		{
			Assert.Throws<TimeoutException>(() => this.wa.ClickElement("label"));
		}
		finally
		{
			this.wa.TimeoutSeconds = 30;
		}
	}

	[Fact]
	public void Fill_sets_text_text_area_select_and_checkbox()
	{
		this.OpenForm();
		this.wa.SetInputStringValueByName("name", "Eve");
		this.wa.SetInputIntValue("city", 7);
		this.wa.SetTextAreaValue("note", "Hi there");
		this.wa.SelectValueByOption("size", "Large");
		this.wa.SetCheckboxValue("news", true, false);
		// With 'missing' and a final true, the call throws ApplicationException, not the plain
		// Exception a missing input gives.
		Assert.Throws<ApplicationException>(() => this.wa.SetCheckboxValue("missing", true, true));
		Assert.Contains("'missing'", Assert.Throws<Exception>(() => this.wa.SetInputStringValueByName("missing", "Eve")).Message);
		this.wa.ClickSubmitButtonWithValue("Save");
		// Traced: city 7 comes from the int, the space becomes %20, Large selects the option with
		// value 2, and the ticked news sends yes. The already checked drink radio sends tea. The
		// unchecked food radio, the nameless Save button and the unclicked via button are left
		// out.
		Assert.EndsWith("?name=Eve&city=7&note=Hi%20there&size=2&news=yes&drink=tea", this.wa.LocationURL);
	}

	[Fact]
	public void ClickRadioWithValueAndName_ticks_only_the_radio_with_both()
	{
		this.OpenForm();
		this.wa.ClickRadioWithValueAndName("milk", "food");
		// Both milk radios share a value but not a name, so only the food one is ticked, and drink
		// keeps tea.
		Assert.Equal(new[] { "drink=tea", "food=milk" }, this.wa.GetAllInputRadioElements().Where(r => r.@checked).Select(r => r.name + "=" + r.value));
	}

	[Fact]
	public void ExecuteScript_changes_the_page()
	{
		this.OpenForm();
		// The script reads Bob from the input and sets the title through the document bound as
		// document.
		this.wa.ExecuteScript("document.title = document.getElementById('name').value + ' edited';");
		Assert.Equal("Bob edited", this.wa.GetTitle());
	}

	[Fact]
	public void Index_lookups_past_the_end_throw_with_their_counts()
	{
		this.OpenForm();
		// 21 is every element in Form, counting html, head, title, body and the two option
		// elements.
		Assert.Contains("only 21 elements", Assert.Throws<Exception>(() => this.wa.GetElementByIndex(99)).Message);
		Assert.Contains("only 7 buttons", Assert.Throws<Exception>(() => this.wa.ClickButtonByIndex(99)).Message);
	}
}
