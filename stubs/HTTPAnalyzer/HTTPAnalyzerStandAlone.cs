// Stand-in for the outside HTTP traffic analyzer component: its stand-alone edition (namespace
// HTTPAnalyzerStd), with only the members that src/MainForm.cs calls. It captures this process's
// web requests for real, as a local proxy that it makes WebRequest.DefaultWebProxy.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HTTPAnalyzer;

namespace HTTPAnalyzerStd
{
	public delegate void NewEntryEventHandler(ILogEntry entry, ref bool discardIt);
	public delegate void UpdateEntryEventHandler(ILogEntry entry);

	/// <summary>
	/// The events are raised on the analyzer's capture thread.
	/// </summary>
	public interface IHTTPAnalyzerStandAlone
	{
		event NewEntryEventHandler OnNewEntry;
		event UpdateEntryEventHandler OnUpdateEntry;
		bool IsPaused { get; }
		bool Visible { get; set; }
		ILog Log { get; }
		void Start();
		void Pause();
		void Resume();
		/// <summary>
		/// Reads the filter file: one condition a line, "Header-Name: value", met by an entry whose
		/// response has that header with a value that starts with the one given, ignoring case.
		/// </summary>
		void SetFilter(string path);
		void ClearFilter();
	}

	public class HTTPAnalyzerStandAlone : IHTTPAnalyzerStandAlone
	{
		private readonly CaptureLog log = new CaptureLog();
		private TcpListener listener;
		private IWebProxy upstream;
		private int connectionCount;
		private Form window;
		private ListBox entryList;

		public event NewEntryEventHandler OnNewEntry;
		public event UpdateEntryEventHandler OnUpdateEntry;

		public bool IsPaused { get; private set; }

		public ILog Log
		{
			get { return log; }
		}

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			upstream = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			new Thread(Capture) { IsBackground = true }.Start();
		}

		public void Pause()
		{
			IsPaused = true;
		}

		public void Resume()
		{
			IsPaused = false;
		}

		public void SetFilter(string path)
		{
			log.Filter = File.ReadAllLines(path).Where(line => line.Contains(":"))
				.Select(line => line.Split(new[] { ':' }, 2).Select(part => part.Trim()).ToArray())
				.ToList();
		}

		public void ClearFilter()
		{
			log.Filter = null;
		}

		/// <summary>
		/// Shows the analyzer's window, which lists the log; the window is made on the thread
		/// that first sets this true.
		/// </summary>
		public bool Visible
		{
			get { return window != null && window.Visible; }
			set
			{
				if (value && window == null)
				{
					window = new Form { Text = "HTTPAnalyzer" };
					entryList = new ListBox { Dock = DockStyle.Fill };
					window.Controls.Add(entryList);
					// Closing the window only hides it, so it can be shown again.
					window.FormClosing += delegate(object sender, FormClosingEventArgs e)
					{
						e.Cancel = e.CloseReason == CloseReason.UserClosing;
						window.Hide();
					};
					lock (log.Entries)
						foreach (LogEntry entry in log.Entries)
							entryList.Items.Add(Describe(entry));
				}
				if (window != null)
					window.Visible = value;
			}
		}

		private static string Describe(ILogEntry entry)
		{
			return String.Format("{0}: {1} {2} {3}", entry.SeqNO, entry.Result, entry.Method, entry.URL);
		}

		private void Capture()
		{
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					try
					{
						Relay(client.GetStream(), ++connectionCount);
					}
					catch (IOException)
					{
						// The client went away; the next one is served all the same.
					}
				}
			}
		}

		/// <summary>
		/// Takes one request from the client, logs it unless capture is paused, and answers it
		/// with what the upstream proxy returned.
		/// </summary>
		private void Relay(NetworkStream stream, int connection)
		{
			BinaryReader reader = new BinaryReader(stream);
			string head = "";
			while (!head.EndsWith("\r\n\r\n"))
				head += (char)reader.ReadByte();
			string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			WebHeaderCollection headers = new WebHeaderCollection();
			foreach (string line in lines.Skip(1))
				headers.Add(line);
			byte[] body = reader.ReadBytes(Convert.ToInt32(headers["Content-Length"] ?? "0"));

			string[] requestLine = lines[0].Split(' ');
			LogEntry entry = new LogEntry
			{
				Method = requestLine[0],
				URL = requestLine[1],
				Started = DateTime.Now,
				Sent = head.Length + body.Length,
				Connection = connection,
			};
			bool logged = !IsPaused;
			if (logged)
			{
				entry.SeqNO = log.Count + 1;
				bool discardIt = false;
				if (OnNewEntry != null)
					OnNewEntry(entry, ref discardIt);
				logged = !discardIt;
				if (logged)
					lock (log.Entries)
						log.Entries.Add(entry);
			}

			byte[] response = Forward(entry, headers["Content-Type"], body);
			entry.Ended = DateTime.Now;
			entry.Received = response.Length;
			// The entry is complete before the client has its answer, so a client that reads the
			// log next finds it so.
			if (logged)
			{
				if (OnUpdateEntry != null)
					OnUpdateEntry(entry);
				if (window != null)
				{
					string line = Describe(entry);
					window.BeginInvoke((MethodInvoker)delegate { entryList.Items.Add(line); });
				}
			}
			stream.Write(response, 0, response.Length);
		}

		/// <summary>
		/// Sends the request on through the upstream proxy and returns the answer for the client,
		/// filling in the entry's result.
		/// </summary>
		private byte[] Forward(LogEntry entry, string contentType, byte[] body)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(entry.URL);
			request.Proxy = upstream;
			request.Method = entry.Method;
			request.AllowAutoRedirect = false;
			request.ContentType = contentType;
			HttpWebResponse response;
			try
			{
				if (body.Length > 0)
					using (Stream requestStream = request.GetRequestStream())
						requestStream.Write(body, 0, body.Length);
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				response = (HttpWebResponse)e.Response;
			}
			catch (WebException e)
			{
				entry.Result = "(Error)";
				entry.Error = e.Status.ToString();
				return Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
			}

			using (response)
			{
				MemoryStream received = new MemoryStream();
				response.GetResponseStream().CopyTo(received);
				byte[] content = received.ToArray();
				entry.HTTPStatusCode = (int)response.StatusCode;
				entry.Result = entry.HTTPStatusCode.ToString();
				entry.Status = String.Format("{0} {1}", entry.HTTPStatusCode, response.StatusDescription);
				entry.ResponseHeaders = response.Headers;
				entry.SavedByCompression = DecodedLength(content, response.Headers["Content-Encoding"]) - content.Length;

				StringBuilder answer = new StringBuilder(String.Format("HTTP/1.1 {0}\r\n", entry.Status));
				foreach (string name in new[] { "Content-Type", "Content-Encoding" })
					if (response.Headers[name] != null)
						answer.AppendFormat("{0}: {1}\r\n", name, response.Headers[name]);
				answer.AppendFormat("Content-Length: {0}\r\nConnection: close\r\n\r\n", content.Length);
				return Encoding.ASCII.GetBytes(answer.ToString()).Concat(content).ToArray();
			}
		}

		/// <summary>
		/// The body's length once decoded; a body that is not gzip or deflate is its own length.
		/// </summary>
		private static long DecodedLength(byte[] body, string encoding)
		{
			Stream decoder;
			if ("gzip".Equals(encoding, StringComparison.OrdinalIgnoreCase))
				decoder = new GZipStream(new MemoryStream(body), CompressionMode.Decompress);
			else if ("deflate".Equals(encoding, StringComparison.OrdinalIgnoreCase))
				// HTTP's deflate is zlib data: its two-byte header comes before the raw deflate stream.
				decoder = new DeflateStream(new MemoryStream(body, 2, body.Length - 2), CompressionMode.Decompress);
			else
				return body.Length;
			MemoryStream decoded = new MemoryStream();
			decoder.CopyTo(decoded);
			return decoded.Length;
		}
	}
}
