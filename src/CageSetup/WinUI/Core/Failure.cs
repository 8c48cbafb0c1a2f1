using Microsoft.UI.Dispatching;

namespace CageSetup.WinUI.Core;

/// <summary>
///  Turns an exception into the words a log line and dialog can carry.
///
///  An exception's own message is often empty, and then the HRESULT is the only clue. The
///  description holds the name, the message when there is one, and the HRESULT printed as hex.
/// </summary>
public static class Failure
{
	public static string Describe(System.Exception exception)
	{
		System.ArgumentNullException.ThrowIfNull(exception);

		string message = Text(exception);
		string name = exception.GetType().Name;
		int hResult = exception.HResult;
		// An HResult of 0 prints no code, so a message-less exception with HResult 0 is described
		// by its type name alone.
		bool hasCode = hResult != 0;
		string code = hasCode ? "0x" + hResult.ToString("X8") : string.Empty;

		if (message.Length == 0) return hasCode ? name + " (" + code + ")" : name;
		// The code is added only when the message does not already contain it, so it never appears
		// twice.
		if (hasCode && !message.Contains(code, System.StringComparison.OrdinalIgnoreCase))
			return name + ": " + message + " (" + code + ")";
		return name + ": " + message;
	}

	// A faulted task surfaces behind an AggregateException, whose own message names none of the
	// cause - where there are inner exceptions, those are the failure the log needs.
	private static string Text(System.Exception exception)
	{
		if (exception is System.AggregateException aggregate)
		{
			var parts = new System.Collections.Generic.List<string>();
			// Flatten unwraps nested AggregateExceptions, so each leaf cause is listed once,
			// joined by " / ".
			foreach (System.Exception inner in aggregate.Flatten().InnerExceptions)
			{
				string innerMessage = inner.Message?.Trim() ?? string.Empty;
				string innerCode = inner.HResult != 0 ? " (0x" + inner.HResult.ToString("X8") + ")" : string.Empty;
				parts.Add(inner.GetType().Name + (innerMessage.Length > 0 ? ": " + innerMessage + innerCode : innerCode));
			}
			// An AggregateException with no inner exceptions falls through to its own message.
			if (parts.Count > 0) return string.Join(" / ", parts);
		}

		return exception.Message?.Trim() ?? string.Empty;
	}

	/// <summary>
	///  The progress and log sink Downloader.Fetch takes - marshalled onto the dispatcher the UI
	///  writes through, so a worker thread can report without a callback checking the thread.
	/// </summary>
	public static Downloader.ReportDelegate Reporter(DispatcherQueue queue, System.Action<string> log)
	{
		System.ArgumentNullException.ThrowIfNull(log);

		return (_, message) =>
		{
			void Write() => log(message);

			// A null queue or a call already on the UI thread writes at once, keeping the lines in
			// order.
			if (queue == null || queue.HasThreadAccess)
			{
				Write();
				return;
			}

			// Where the queue refuses the line, it is written here instead.
			if (!queue.TryEnqueue(Write)) log(message);
		};
	}
}
