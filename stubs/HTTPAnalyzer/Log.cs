// Stand-in for the outside HTTP traffic analyzer component: its log types (namespace HTTPAnalyzer),
// with only the members that src/MainForm.cs calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;

namespace HTTPAnalyzer
{
	public interface ILogEntry
	{
		int SeqNO { get; }
		string Method { get; }
		string URL { get; }
		string Result { get; }
		int HTTPStatusCode { get; }
	}

	public interface ISummaryResult
	{
		string Description { get; }
		int Count { get; }
	}

	public interface ISummary
	{
		/// <summary>
		/// Milliseconds from the first entry's request to the last entry's response end.
		/// </summary>
		int ElapsedTime { get; }
		long BytesReceived { get; }
		long BytesSent { get; }
		long CompressionSavedBytes { get; }
		int RoundTrips { get; }
		int DNSLookUps { get; }
		int TCPConnects { get; }
		ICollection<ISummaryResult> StatusCodes { get; }
		ICollection<ISummaryResult> Errors { get; }
	}

	public interface ILogEntryGroup
	{
		string Title { get; }
		ISummary Summary { get; }
	}

	/// <summary>
	/// Enumerating the log yields only the entries that match the filter, while one is set.
	/// </summary>
	public interface ILog : IEnumerable<ILogEntry>
	{
		int Count { get; }
		int FilteredCount { get; }
		ICollection<ILogEntryGroup> Processes { get; }
		ISummary Summary { get; }
	}

	internal class LogEntry : ILogEntry
	{
		public int SeqNO { get; set; }
		public string Method { get; set; }
		public string URL { get; set; }
		public string Result { get; set; }
		public int HTTPStatusCode { get; set; }
		/// <summary>
		/// "<code> <reason phrase>" as the server sent it; null where no response came.
		/// </summary>
		public string Status;
		/// <summary>
		/// The WebException's Status name where no response came.
		/// </summary>
		public string Error;
		public WebHeaderCollection ResponseHeaders = new WebHeaderCollection();
		public DateTime Started, Ended;
		public long Sent, Received, SavedByCompression;
		public int Connection;
	}

	internal class SummaryResult : ISummaryResult
	{
		public string Description { get; set; }
		public int Count { get; set; }
	}

	internal class EntryGroup : ILogEntryGroup
	{
		public string Title { get; set; }
		public ISummary Summary { get; set; }
	}

	internal class Summary : ISummary
	{
		public int ElapsedTime { get; private set; }
		public long BytesReceived { get; private set; }
		public long BytesSent { get; private set; }
		public long CompressionSavedBytes { get; private set; }
		public int RoundTrips { get; private set; }
		public int DNSLookUps { get; private set; }
		public int TCPConnects { get; private set; }
		public ICollection<ISummaryResult> StatusCodes { get; private set; }
		public ICollection<ISummaryResult> Errors { get; private set; }

		public Summary(List<LogEntry> entries)
		{
			if (entries.Count > 0)
				ElapsedTime = (int)(entries[entries.Count - 1].Ended - entries[0].Started).TotalMilliseconds;
			BytesReceived = entries.Sum(entry => entry.Received);
			BytesSent = entries.Sum(entry => entry.Sent);
			CompressionSavedBytes = entries.Sum(entry => entry.SavedByCompression);
			RoundTrips = entries.Count(entry => entry.Status != null);
			DNSLookUps = entries.Select(entry => new Uri(entry.URL).Host).Distinct().Count();
			TCPConnects = entries.Select(entry => entry.Connection).Distinct().Count();
			StatusCodes = entries.Where(entry => entry.Status != null)
				.GroupBy(entry => entry.HTTPStatusCode).OrderBy(group => group.Key)
				.Select(group => (ISummaryResult)new SummaryResult { Description = group.First().Status, Count = group.Count() })
				.ToList();
			Errors = entries.Where(entry => entry.Error != null).GroupBy(entry => entry.Error)
				.Select(group => (ISummaryResult)new SummaryResult { Description = group.Key, Count = group.Count() })
				.ToList();
		}
	}

	internal class CaptureLog : ILog
	{
		/// <summary>
		/// Locked while read or written, since the capture thread adds to it.
		/// </summary>
		public readonly List<LogEntry> Entries = new List<LogEntry>();
		/// <summary>
		/// One { header name, value } a condition; null while no filter is set.
		/// </summary>
		public List<string[]> Filter;

		private List<LogEntry> Snapshot()
		{
			lock (Entries)
				return Entries.ToList();
		}

		private bool Matches(LogEntry entry)
		{
			return Filter == null || Filter.All(condition => entry.ResponseHeaders[condition[0]] != null
				&& entry.ResponseHeaders[condition[0]].StartsWith(condition[1], StringComparison.OrdinalIgnoreCase));
		}

		public int Count
		{
			get { lock (Entries) return Entries.Count; }
		}

		public int FilteredCount
		{
			get { return Snapshot().Count(Matches); }
		}

		public ISummary Summary
		{
			get { return new Summary(Snapshot()); }
		}

		/// <summary>
		/// This process is the only one captured, so it is the one group.
		/// </summary>
		public ICollection<ILogEntryGroup> Processes
		{
			get
			{
				Process process = Process.GetCurrentProcess();
				string title = String.Format("{0} ({1})", process.ProcessName, process.Id);
				return new List<ILogEntryGroup> { new EntryGroup { Title = title, Summary = Summary } };
			}
		}

		public IEnumerator<ILogEntry> GetEnumerator()
		{
			return Snapshot().Where(Matches).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
