/*
 * Drives the main form as a user would: each test clicks the demo button by control name, lets
 * pending window messages run, then checks the text the form wrote into its named text boxes.
 * xUnit makes a new instance for each test, so every test gets a fresh form and puts the proxy
 * back in Dispose. Request lines are checked by sequence number, result, method and URL, and
 * summaries by their counts.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace demo.Tests
{
	/// <summary>
	/// Runs the demo against the site stand-in that .ci/run starts behind http_proxy. Every
	/// analyzer replaces WebRequest.DefaultWebProxy, so each test puts it back.
	/// </summary>
	public class MainFormTests : IDisposable
	{
		/// <summary>
		/// Field initializers run in order, so the proxy is read before the form exists and is the
		/// one from before the test.
		/// </summary>
		private readonly IWebProxy defaultProxy = WebRequest.DefaultWebProxy;
		private readonly MainForm form = new MainForm();

		public MainFormTests()
		{
			form.Show();
		}

		public void Dispose()
		{
			form.Dispose();
			WebRequest.DefaultWebProxy = defaultProxy;
		}

		/// <summary>
		/// Searches nested controls too; Single throws unless exactly one control has the name, so
		/// a renamed control fails the test at once.
		/// </summary>
		private T Find<T>(string name) where T : Control
		{
			return (T)form.Controls.Find(name, true).Single();
		}

		private void RunDemo()
		{
			Find<Button>("RunDemoButton").PerformClick();
			// Runs queued messages, such as the list box additions the analyzer's capture thread
			// posts with BeginInvoke, before anything is asserted.
			Application.DoEvents();
		}

		[Fact]
		public void UrlRequestTabListsTheRequestsAndTheFilteredCount()
		{
			RunDemo();
			string text = Find<TextBox>("infoTextBox").Text;
			Assert.Contains("Total file received : 3", text);
			Assert.Contains("   1: 200 GET http://www.toolvendor.example/\r\n", text);
			Assert.Contains("   2: 200 POST http://www.toolvendor.example/httpanalyzer/test/post_get2.php\r\n", text);
			Assert.Contains("   3: 404 GET http://www.toolvendor.example/nosuchthing.html\r\n", text);
			Assert.Contains("Total text/html file received:          2", text);
		}

		[Fact]
		public void ProcessTabCountsStatusCodes()
		{
			RunDemo();
			string text = Find<TextBox>("processTextBox").Text;
			Assert.Contains("  Count: 1", text);
			Assert.Matches(@"Process Title: \S+", text);
			Assert.Contains("    200 OK : 2\r\n    404 Not Found : 1", text);
			Assert.DoesNotContain("Error Codes", text);
		}

		[Fact]
		public void TotalSummaryTabCountsRoundTrips()
		{
			RunDemo();
			string text = Find<TextBox>("totalSummaryTextBox").Text;
			Assert.Contains("Process Count: 1", text);
			Assert.Contains("  RoundTrips: 3", text);
		}

		[Fact]
		public void ReceivedEventsShowBothEventsForEachRequest()
		{
			RunDemo();
			string text = Find<TextBox>("eventsTextBox").Text;
			foreach (string url in new[] { "http://www.toolvendor.example/", "http://www.toolvendor.example/httpanalyzer/test/post_get2.php", "http://www.toolvendor.example/nosuchthing.html" })
			{
				Assert.Contains(" OnNewEntry:" + url + "\r\n", text);
				Assert.Contains(" OnUpdateEntry:" + url, text);
			}
		}

		[Fact]
		public void SecondRunResumesCapture()
		{
			// The log keeps its entries across runs and numbers each new one from its count, so
			// the second run's three requests are 4 to 6.
			RunDemo();
			RunDemo();
			string text = Find<TextBox>("infoTextBox").Text;
			Assert.Contains("   6: 404 GET http://www.toolvendor.example/nosuchthing.html", text);
			Assert.Contains("Total file received : 6", text);
			Assert.Contains("Total text/html file received:          4", text);
		}

		[Fact]
		public void UnreachableUpstreamIsLoggedAsErrors()
		{
			// Binding port 0 picks a free port; stopping the listener leaves nothing on it, so
			// each request through it fails to connect. The analyzer takes this proxy as its
			// upstream in Start, so each entry gets an "(Error)" result and no status, and
			// RoundTrips, which counts entries with a status, is 0.
			TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			int port = ((IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
			WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);

			RunDemo();
			Assert.Contains("   3: (Error) GET http://www.toolvendor.example/nosuchthing.html", Find<TextBox>("infoTextBox").Text);
			string text = Find<TextBox>("totalSummaryTextBox").Text;
			Assert.Contains("  Error Codes:\r\n    ConnectFailure : 3", text);
			Assert.Contains("  RoundTrips: 0", text);
		}

		[Fact]
		public void FormatByteSizeKeepsBoundariesInTheSmallerUnit()
		{
			Assert.Equal("1024 Bytes", MainForm.FormatByteSize(1024));
			Assert.Equal("1.50 KB", MainForm.FormatByteSize(1536));
			Assert.Equal("1024.00 KB", MainForm.FormatByteSize(1024 * 1024));
			// 5L << 19 is 2,621,440 bytes, 2.5 times 1,048,576; each following shift adds ten bits
			// for the next unit.
			Assert.Equal("2.50 MB", MainForm.FormatByteSize(5L << 19));
			Assert.Equal("2.50 GB", MainForm.FormatByteSize(5L << 29));
			Assert.Equal("2.50 TB", MainForm.FormatByteSize(5L << 39));
		}

		[Fact]
		public void AnalyzerWindowFollowsTheVisibleCheckbox()
		{
			CheckBox visible = Find<CheckBox>("HTTPAnalyzerVisiblecbx");
			visible.Checked = true;
			// The window's list fills through BeginInvoke messages, which RunDemo's DoEvents runs
			// before the items are read.
			RunDemo();
			Form window = Application.OpenForms.Cast<Form>().Single(open => open.Text == "HTTPAnalyzer");
			Assert.True(window.Visible);
			ListBox list = (ListBox)window.Controls[0];
			Assert.Equal(new[] { "1: 200 GET http://www.toolvendor.example/", "2: 200 POST http://www.toolvendor.example/httpanalyzer/test/post_get2.php", "3: 404 GET http://www.toolvendor.example/nosuchthing.html" }, list.Items.Cast<string>());

			visible.Checked = false;
			RunDemo();
			Assert.False(window.Visible);
		}
	}
}
