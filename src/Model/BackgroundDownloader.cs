namespace Freda_Maui.Model;

/// <summary>
/// Runs the queued downloads, one at a time, on a worker thread, and aborts the tasks of a book.
/// </summary>
public static class BackgroundDownloader
{
	/// <summary>Queued and running tasks; a task leaves when it has ended.</summary>
	static readonly List<DownloadTask> _Tasks = new();
	static bool _workerRunning;

	public static void QueueForDownload(DownloadTask task)
	{
		lock (_Tasks)
		{
			task.downloadState = DownloadTask.State.Queued;
			_Tasks.Add(task);
		}
	}

	public static void EnsureWorkerStarted()
	{
		lock (_Tasks)
		{
			if (_workerRunning) return;
			_workerRunning = true;
		}
		DispatcherHelper.RunOnNewThread(Work);
	}

	static void Work()
	{
		while (true)
		{
			DownloadTask? task;
			lock (_Tasks)
			{
				task = _Tasks.FirstOrDefault(t => t.downloadState == DownloadTask.State.Queued);
				if (task == null)
				{
					_workerRunning = false;
					return;
				}
			}
			DownloadManager.PerformImmediateDownload(task);
			// the task runs on through the cache's callbacks and its retries until it is reported or aborted
			while (task.downloadState == DownloadTask.State.Started)
				DispatcherHelper.Sleep(50);
			lock (_Tasks) _Tasks.Remove(task);
		}
	}

	/// <summary>Aborts the book's queued and running tasks; a task that had not started is reported as aborted at once.</summary>
	public static void QueueForAbort(string bookId)
	{
		List<DownloadTask> queued;
		lock (_Tasks)
		{
			List<DownloadTask> aborted = _Tasks.Where(t => t.bookId == bookId && t.downloadState is DownloadTask.State.Queued or DownloadTask.State.Started).ToList();
			queued = aborted.Where(t => t.downloadState == DownloadTask.State.Queued).ToList();
			foreach (DownloadTask t in aborted)
			{
				t.downloadState = DownloadTask.State.Aborted;
				t.webRequest?.Abort();
			}
			_Tasks.RemoveAll(queued.Contains);
		}
		foreach (DownloadTask t in queued)
			DownloadManager.ReportFailure(t);
	}

	/// <summary>The state of the book's queued or running task, or null when it has none.</summary>
	public static DownloadTask.State? GetDownloadStateForBookId(string bookId)
	{
		lock (_Tasks) return _Tasks.FirstOrDefault(t => t.bookId == bookId)?.downloadState;
	}
}
