namespace Freda_Maui.Model;

/// <summary>
/// Runs the queued downloads, one at a time, on a worker thread, and aborts the tasks of a book.
/// </summary>
public static class BackgroundDownloader
{
	/// <summary>Queued and running tasks; a task leaves when it has ended.</summary>
	static readonly List<DownloadTask> _Tasks = new();
	/// <summary>Downloads run at once, outside the queue; one counts until it has ended.</summary>
	static readonly List<DownloadTask> _Immediate = new();
	static bool _workerRunning;

	public static void QueueForDownload(DownloadTask task)
	{
		lock (_Tasks)
		{
			task.downloadState = DownloadTask.State.Queued;
			_Tasks.Add(task);
		}
	}

	/// <summary>Holds a download that runs at once, so that the book is seen to be downloading until it ends.</summary>
	public static void AddImmediateDownload(DownloadTask task)
	{
		lock (_Tasks)
		{
			task.downloadState = DownloadTask.State.Started;
			_Immediate.RemoveAll(t => t.downloadState != DownloadTask.State.Started);
			_Immediate.Add(task);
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

	/// <summary>Aborts the book's queued and running tasks; a running download stops and leaves no file, and reports its end.
	/// A queued one ends here.</summary>
	public static void QueueForAbort(string bookId)
	{
		List<DownloadTask> waiting;
		lock (_Tasks)
		{
			waiting = _Tasks.Where(t => t.bookId == bookId && t.downloadState == DownloadTask.State.Queued).ToList();
			foreach (DownloadTask t in _Tasks.Where(t => t.bookId == bookId && t.downloadState is DownloadTask.State.Queued or DownloadTask.State.Started))
			{
				t.downloadState = DownloadTask.State.Aborted;
				if (t.webRequest != null) URICache.AbortDownload(t.webRequest);
			}
			_Tasks.RemoveAll(t => t.downloadState == DownloadTask.State.Aborted);
		}
		foreach (DownloadTask t in waiting) t.book.FireEventsForDownloadNotCompleted(DownloadTask.State.Aborted);
	}

	/// <summary>The state of the book's queued or running task, immediate ones too, or null when it has none.</summary>
	public static DownloadTask.State? GetDownloadStateForBookId(string bookId)
	{
		lock (_Tasks) return _Tasks.Concat(_Immediate).FirstOrDefault(t => t.bookId == bookId && t.downloadState is DownloadTask.State.Queued or DownloadTask.State.Started)?.downloadState;
	}
}
