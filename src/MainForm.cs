/*
 * A Windows Forms demo that drives a stand-alone HTTP analyzer. It issues three HTTP requests,
 * then writes what the analyzer captured into three tabbed text boxes. The first click on the
 * button creates the analyzer, subscribes its new-entry and update-entry events and starts it;
 * later clicks reuse that instance, so the log accumulates. Each run resumes capture before the
 * requests and pauses it before the log is read. A filter is set only long enough to read its
 * count, then cleared.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Text;

using HTTPAnalyzer;				// namespace of standard-edition
using HTTPAnalyzerStd;			// namespace of stand-alone-edition


namespace demo
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public partial class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button RunDemoButton;
		private System.Windows.Forms.CheckBox HTTPAnalyzerVisiblecbx;
        private System.Windows.Forms.TextBox eventsTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TabControl mainTabControl;
        private System.Windows.Forms.TabPage urlTabPage;
        private System.Windows.Forms.TextBox infoTextBox;
        private System.Windows.Forms.TabPage processTabPage;
        private System.Windows.Forms.TextBox processTextBox;
        private System.Windows.Forms.TabPage totalSummaryTabPage;
        private System.Windows.Forms.TextBox totalSummaryTextBox;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

		/// <summary>
		/// Lives as long as the form, so its log grows across runs.
		/// </summary>
		private IHTTPAnalyzerStandAlone httpAnalyzer = null;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.RunDemoButton = new System.Windows.Forms.Button();
            this.HTTPAnalyzerVisiblecbx = new System.Windows.Forms.CheckBox();
            this.eventsTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.urlTabPage = new System.Windows.Forms.TabPage();
            this.infoTextBox = new System.Windows.Forms.TextBox();
            this.processTabPage = new System.Windows.Forms.TabPage();
            this.processTextBox = new System.Windows.Forms.TextBox();
            this.totalSummaryTabPage = new System.Windows.Forms.TabPage();
            this.totalSummaryTextBox = new System.Windows.Forms.TextBox();
            this.mainTabControl.SuspendLayout();
            this.urlTabPage.SuspendLayout();
            this.processTabPage.SuspendLayout();
            this.totalSummaryTabPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // RunDemoButton
            // 
            this.RunDemoButton.Location = new System.Drawing.Point(8, 8);
            this.RunDemoButton.Name = "RunDemoButton";
            this.RunDemoButton.Size = new System.Drawing.Size(75, 23);
            this.RunDemoButton.TabIndex = 0;
            this.RunDemoButton.Text = "Run Demo";
            this.RunDemoButton.Click += new System.EventHandler(this.RunDemoButton_Click);
            // 
            // HTTPAnalyzerVisiblecbx
            // 
            this.HTTPAnalyzerVisiblecbx.Location = new System.Drawing.Point(96, 8);
            this.HTTPAnalyzerVisiblecbx.Name = "HTTPAnalyzerVisiblecbx";
            this.HTTPAnalyzerVisiblecbx.Size = new System.Drawing.Size(192, 24);
            this.HTTPAnalyzerVisiblecbx.TabIndex = 1;
            this.HTTPAnalyzerVisiblecbx.Text = "HTTPAnalyzer.Visible";
            // 
            // eventsTextBox
            // 
            this.eventsTextBox.AcceptsTab = true;
            this.eventsTextBox.Location = new System.Drawing.Point(8, 300);
            this.eventsTextBox.Multiline = true;
            this.eventsTextBox.Name = "eventsTextBox";
            this.eventsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.eventsTextBox.Size = new System.Drawing.Size(520, 171);
            this.eventsTextBox.TabIndex = 3;
            this.eventsTextBox.WordWrap = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 234);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(101, 12);
            this.label1.TabIndex = 4;
            this.label1.Text = "Received Events:";
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.urlTabPage);
            this.mainTabControl.Controls.Add(this.processTabPage);
            this.mainTabControl.Controls.Add(this.totalSummaryTabPage);
            this.mainTabControl.Location = new System.Drawing.Point(8, 37);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.Size = new System.Drawing.Size(524, 257);
            this.mainTabControl.TabIndex = 7;
            // 
            // urlTabPage
            // 
            this.urlTabPage.Controls.Add(this.infoTextBox);
            this.urlTabPage.Location = new System.Drawing.Point(4, 21);
            this.urlTabPage.Name = "urlTabPage";
            this.urlTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.urlTabPage.Size = new System.Drawing.Size(516, 232);
            this.urlTabPage.TabIndex = 0;
            this.urlTabPage.Text = "URL Request";
            this.urlTabPage.UseVisualStyleBackColor = true;
            // 
            // infoTextBox
            // 
            this.infoTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.infoTextBox.Location = new System.Drawing.Point(3, 3);
            this.infoTextBox.Multiline = true;
            this.infoTextBox.Name = "infoTextBox";
            this.infoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.infoTextBox.Size = new System.Drawing.Size(510, 226);
            this.infoTextBox.TabIndex = 5;
            this.infoTextBox.WordWrap = false;
            // 
            // processTabPage
            // 
            this.processTabPage.Controls.Add(this.processTextBox);
            this.processTabPage.Location = new System.Drawing.Point(4, 21);
            this.processTabPage.Name = "processTabPage";
            this.processTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.processTabPage.Size = new System.Drawing.Size(516, 232);
            this.processTabPage.TabIndex = 1;
            this.processTabPage.Text = "Process";
            this.processTabPage.UseVisualStyleBackColor = true;
            // 
            // processTextBox
            // 
            this.processTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.processTextBox.Location = new System.Drawing.Point(3, 3);
            this.processTextBox.Multiline = true;
            this.processTextBox.Name = "processTextBox";
            this.processTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.processTextBox.Size = new System.Drawing.Size(510, 226);
            this.processTextBox.TabIndex = 6;
            this.processTextBox.WordWrap = false;
            // 
            // totalSummaryTabPage
            // 
            this.totalSummaryTabPage.Controls.Add(this.totalSummaryTextBox);
            this.totalSummaryTabPage.Location = new System.Drawing.Point(4, 21);
            this.totalSummaryTabPage.Name = "totalSummaryTabPage";
            this.totalSummaryTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.totalSummaryTabPage.Size = new System.Drawing.Size(516, 232);
            this.totalSummaryTabPage.TabIndex = 2;
            this.totalSummaryTabPage.Text = "Total Summary";
            this.totalSummaryTabPage.UseVisualStyleBackColor = true;
            // 
            // totalSummaryTextBox
            // 
            this.totalSummaryTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.totalSummaryTextBox.Location = new System.Drawing.Point(3, 3);
            this.totalSummaryTextBox.Multiline = true;
            this.totalSummaryTextBox.Name = "totalSummaryTextBox";
            this.totalSummaryTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.totalSummaryTextBox.Size = new System.Drawing.Size(510, 226);
            this.totalSummaryTextBox.TabIndex = 6;
            this.totalSummaryTextBox.WordWrap = false;
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.ClientSize = new System.Drawing.Size(536, 481);
            this.Controls.Add(this.mainTabControl);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.eventsTextBox);
            this.Controls.Add(this.HTTPAnalyzerVisiblecbx);
            this.Controls.Add(this.RunDemoButton);
            this.Name = "MainForm";
            this.Text = "HTTPAnalyzer Stand-alone Edition C# Demo";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.mainTabControl.ResumeLayout(false);
            this.urlTabPage.ResumeLayout(false);
            this.urlTabPage.PerformLayout();
            this.processTabPage.ResumeLayout(false);
            this.processTabPage.PerformLayout();
            this.totalSummaryTabPage.ResumeLayout(false);
            this.totalSummaryTabPage.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}



		/// <summary>
		/// Returns true once a response is obtained and false on any exception. For a WebException
		/// that carries a response, that response is closed before returning. Callers here ignore
		/// the result.
		/// </summary>
		private bool MakeWebRequest(string Method, string URL, string SendData)
		{
			HttpWebRequest httpRequest;

			try
			{
				// A malformed URL makes the Uri constructor throw, which the final catch turns
				// into false.
				httpRequest = (HttpWebRequest) WebRequest.Create( new Uri(URL) );

				httpRequest.UserAgent = "CSharp HTTP";
				httpRequest.KeepAlive = true;
				httpRequest.Method = Method;
				// Milliseconds, so 10000 limits the request and response waits to 10 seconds.
				httpRequest.Timeout = 10000;

				// The comparison is case-sensitive, so only the exact string "POST" gets a form
				// body; "post" sends none.
				if ("POST" == Method)
				{
				    httpRequest.ContentType = "application/x-www-form-urlencoded";
                    // ContentLength must be set before the body stream is opened. For example,
                    // "name=test" encodes to 9 bytes. Non-ASCII characters are replaced by '?'.
                    byte [] sendBytes = Encoding.ASCII.GetBytes(SendData);
					httpRequest.ContentLength = sendBytes.Length;
		  
					using (Stream postStream = httpRequest.GetRequestStream())
						postStream.Write(sendBytes, 0, sendBytes.Length);
				}

				// An HTTP error status such as 404 makes GetResponse throw WebException, so the
				// third demo request normally ends in the first catch.
				HttpWebResponse httpResponse = (HttpWebResponse) httpRequest.GetResponse();
				// Closing the response releases the connection, which KeepAlive lets later
				// requests reuse.
				httpResponse.Close();
				return true;
			}
			catch (WebException e) when (e.Response != null)
			{
				e.Response.Close();
				return false;
			}
			catch
			{
				return false;
			}
		}


		/// <summary>
		/// Mirrors one line into all three tab boxes. DoEvents lets the form repaint between the
		/// blocking web requests.
		/// </summary>
		private void AddLogLine(string line)
		{
			infoTextBox.AppendText("\r\n" + line);
			processTextBox.AppendText("\r\n" + line);
			totalSummaryTextBox.AppendText("\r\n" + line);
			Application.DoEvents();
		}

		/// <summary>
		/// Stamps each entry as hours:minutes:seconds:milliseconds. discardIt is left unchanged.
		/// </summary>
		private void LogOnNewEntry(ILogEntry entry, ref bool discardIt)
		{
			eventsTextBox.AppendText("\r\n" 
				+ DateTime.Now.ToString("HH:mm:ss:fff") 
				+ " OnNewEntry:"
				+ entry.URL);
			Application.DoEvents();

		}

		private void LogOnUpdateEntry(ILogEntry entry)
		{
			eventsTextBox.AppendText("\r\n" 
				+ DateTime.Now.ToString("HH:mm:ss:fff") 
				+ " OnUpdateEntry:"
				+ entry.URL);
			Application.DoEvents();
		}

		/// <summary>
		/// Binary unit thresholds, each 1024 times the previous.
		/// </summary>
		private static readonly long kilobyte = 1024;
		private static readonly long megabyte = 1024 * kilobyte;
		private static readonly long gigabyte = 1024 * megabyte;
		private static readonly long terabyte = 1024 * gigabyte;

		/// <summary>
		/// The comparisons are strict, so exactly 1024 prints "1024 Bytes", while 1536 prints "1.50
		/// KB" (1536 / 1024 = 1.5). Zero and negative sizes fall through to the plain byte form.
		/// </summary>
		public static string FormatByteSize(long bytes)
		{
					
			if (bytes > MainForm.terabyte)
			{
				double aTBSize = (double)bytes / MainForm.terabyte;
				return aTBSize.ToString("0.00 TB");
			}
			if (bytes > MainForm.gigabyte)
			{
				double aGBSize = (double)bytes / MainForm.gigabyte;
				return aGBSize.ToString("0.00 GB");
			}

			if (bytes > MainForm.megabyte)
			{
				double aMBSize = (double)bytes / MainForm.megabyte;
				return aMBSize.ToString("0.00 MB");
			}
			if (bytes > MainForm.kilobyte)
			{
				double aKBSize = (double)bytes / MainForm.kilobyte;
				return aKBSize.ToString("0.00 KB");
			}

			return bytes + " Bytes";
		}

		private string FormatOffSetTime(int AOffSet)
		{
			// Converts milliseconds to seconds with three decimals, e.g. 1234 gives "1.234 s"; the
			// decimal separator follows the current culture.
			return String.Format("{0:F3} s", AOffSet / 1000.0);
		}

		private int GetTotalCachedFileCount(ILog log)
		{
			int cachedFileCount = 0;
			//Process the entries using the new iterator:
			foreach (ILogEntry entry in log)
				{
					// An entry matching both tests is still counted once. Result must equal
					// "(Cache)" exactly.
					if (304 == entry.HTTPStatusCode || "(Cache)" == entry.Result)
						cachedFileCount++;
				} 
			return cachedFileCount;
		}


		/// <summary>
		/// Fills the URL tab with the entry count, cached count and one line per entry, then writes
		/// the total and per-process tabs. The log is walked twice, once inside
		/// GetTotalCachedFileCount and once here.
		/// </summary>
		private void LogInfo(ILog log)
		{
			infoTextBox.AppendText("\r\n" + String.Format("{0} : {1}", "Total file received",log.Count));
			infoTextBox.AppendText("\r\n" + String.Format("{0} : {1}", "Total file read from cache (Result=\"Cache\" or \"304\")", GetTotalCachedFileCount(log)));
			
			infoTextBox.AppendText("\r\nURL List");
			
			//Process the entries using the new iterator:
			foreach (ILogEntry entry in log)
				{
				infoTextBox.AppendText("\r\n" + String.Format("   {0}: {1} {2} {3}",
					entry.SeqNO,
					entry.Result,
					entry.Method,
					entry.URL));
				}

			LogTotalSummaryInfo(log);
			LogProcessInfo(log);
		}

		/// <summary>
		/// Shared by the total and per-process output. The Status Codes header is always written,
		/// but the Error Codes section appears only when at least one error is recorded.
		/// </summary>
		private void LogSummaryInfo(TextBox textBox, ISummary summary)
		{					
			textBox.AppendText("\r\n" + String.Format("  ElapsedTime: {0}", FormatOffSetTime(summary.ElapsedTime)));

			textBox.AppendText("\r\n" + String.Format("  BytesReceived: {0}", FormatByteSize(summary.BytesReceived)));
			textBox.AppendText("\r\n" + String.Format("  BytesSent: {0}", FormatByteSize(summary.BytesSent)));
			textBox.AppendText("\r\n" + String.Format("  CompressionSavedBytes: {0}", FormatByteSize(summary.CompressionSavedBytes)));
			textBox.AppendText("\r\n" + String.Format("  RoundTrips: {0}", summary.RoundTrips));
			textBox.AppendText("\r\n" + String.Format("  DNSLookUps: {0}", summary.DNSLookUps));
			textBox.AppendText("\r\n" + String.Format("  TCPConnects: {0}", summary.TCPConnects));

			textBox.AppendText("\r\n  Status Codes:");
			foreach (ISummaryResult ssc in summary.StatusCodes)
				textBox.AppendText("\r\n" + String.Format("    {0} : {1}", ssc.Description, ssc.Count));

			if (summary.Errors.Count > 0)
			{
				textBox.AppendText("\r\n  Error Codes:");
				foreach (ISummaryResult ssc in summary.Errors)
					textBox.AppendText("\r\n" + String.Format("    {0} : {1}", ssc.Description, ssc.Count));
			}

		}


		private void LogTotalSummaryInfo(ILog log)
		{
			totalSummaryTextBox.AppendText("\r\n" + "========================================================");

			totalSummaryTextBox.AppendText("\r\nTotal Summary:");
			totalSummaryTextBox.AppendText("\r\n" + String.Format("Process Count: {0}", log.Processes.Count));
			LogSummaryInfo(totalSummaryTextBox, log.Summary);
			totalSummaryTextBox.AppendText("\r\n");
		}



		private void LogProcessInfo(ILog log)
		{
			processTextBox.AppendText("\r\n" + "========================================================");

			 processTextBox.AppendText("\r\nProcess Infomation:");
			 processTextBox.AppendText("\r\n" + String.Format("  Count: {0}", log.Processes.Count));
 			 // Each process group gets its own title and summary block, separated by a blank line.
 			 foreach (ILogEntryGroup group in log.Processes)
				{
					 processTextBox.AppendText("\r\n" + String.Format("  Process Title: {0}", group.Title));
					 LogSummaryInfo(processTextBox, group.Summary);
					 processTextBox.AppendText("\r\n");
				}
		}


		private void MakeAndLogHTTPTraffic(IHTTPAnalyzerStandAlone httpAnalyzer)
		{
			// The previous run ended with Pause, so capture must be resumed or the new requests
			// would not be recorded.
			if (httpAnalyzer.IsPaused)
				httpAnalyzer.Resume();

			MakeWebRequest("GET", "http://www.toolvendor.example", "");
			AddLogLine("get  http://www.toolvendor.example");

			MakeWebRequest("POST", "http://www.toolvendor.example/httpanalyzer/test/post_get2.php", "name=test");
			AddLogLine("post http://www.toolvendor.example/httpanalyzer/test/post_get2.php  name=test");

			MakeWebRequest("GET", "http://www.toolvendor.example/nosuchthing.html", "");
			// This line is written whatever the request actually returned.
			AddLogLine("http://www.toolvendor.example/nosuchthing.html is unreachable ");

			// Pausing before reading keeps the log from changing while LogInfo iterates it.
			httpAnalyzer.Pause();
			AddLogLine("");
			LogInfo(httpAnalyzer.Log);

			AddLogLine("");
			AddLogLine("setFilter \"Content-type is text-html.flt\" ");
			// The path is relative, so it resolves against the process's current working
			// directory.
			httpAnalyzer.SetFilter(@"filter\06.Content-type is text-html.flt");
			// FilteredCount is read while the filter is active. Clearing the filter afterwards
			// lets the next run see every entry.
			AddLogLine("Total text/html file received:          " + httpAnalyzer.Log.FilteredCount);
			httpAnalyzer.ClearFilter();
		}

		private void RunDemoButton_Click(object sender, EventArgs e)
		{
			// The analyzer is created and started only once; the events are subscribed once with
			// it, so each entry is reported a single time.
			if (httpAnalyzer == null)
			{
				httpAnalyzer = new HTTPAnalyzerStandAlone();
				httpAnalyzer.OnNewEntry += new NewEntryEventHandler(LogOnNewEntry);
				httpAnalyzer.OnUpdateEntry += new UpdateEntryEventHandler(LogOnUpdateEntry);
				httpAnalyzer.Start();
			}
			// Visibility is reapplied on every click, so toggling the checkbox takes effect on the
			// next run.
			httpAnalyzer.Visible = HTTPAnalyzerVisiblecbx.Checked;
			MakeAndLogHTTPTraffic(httpAnalyzer);
		}

		private void MainForm_Load(object sender, EventArgs e)
		{
			//should set false, because OnNewEntry, OnUpdateEntry...
			//events are fired by HTTPAnalyzer.StandAlone-X background thread
			System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
		}
	}
}
