using System.Net;
using Freda_Maui.ViewModel;
using Microsoft.Maui.Storage;

namespace Freda_Maui.Model
{
    public class DownloadManager
    {
        /// <summary>
        /// Shared by every task, and read and written from download threads without a lock. It
        /// starts at MinValue so the first progress call always goes through.
        /// </summary>
        static DateTime LastCalled = DateTime.MinValue;

        /// <summary>
        /// Download a book
        /// if doItImmediately, then starts a download task right away
        /// if not doItImmediately, then queues the task for later execution by the BackgroundDownloader class
        /// </summary>
        public static void DownloadBook(BookViewModel book, FileResult filePickerResult, bool doItImmediately)
        {
            try
            {

                // A fresh, empty cookie list for each task. The cache call can fill it across
                // retries of the same task.
                List<Cookie> cookies = new List<Cookie>();
                string user = "";
                string pwd = "";
                // Empty strings stay in place when no credentials are stored for the source, and
                // the download then goes ahead without them.
                FredaModel.LoadHttpUserNameAndPasswordForSource(book.Source, ref user, ref pwd);

                DownloadTask task = new DownloadTask();
                task.bookId = book.BookId;
                task.book = book;
                task.localFileName = "";
                task.uriString = book.BookURI;
                task.extension = book.FileExt;
                task.userName = user;
                task.password = pwd;
                task.pickerResult = filePickerResult;
                task.cookies = cookies;
                task.webRequest = null;
                task.downloadState = DownloadTask.State.Unknown;

                if (doItImmediately)
                {
                    // make 3 tries to download file because somtimes it fails unpredictably
                    task.retriesRemaining = 3;

                    // before performing immediate download, abort any others for the same book id that may be in the queue
                    AbortOngoingDownloads(task.bookId);
                    BackgroundDownloader.AddImmediateDownload(task);
                    PerformImmediateDownload(task);
                }
                else
                {
                    // download it later if we can with another thread - queue the task

                    // make 5 tries to download file because somtimes it fails unpredictably
                    task.retriesRemaining = 5;

                    // Queueing, starting the worker and the Queued event all happen on the UI
                    // thread, in this order, so the book hears about the task only after it is in
                    // the queue.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        try
                        {
                            // on UI thread
                            BackgroundDownloader.QueueForDownload(task);
                            // Called after every queue so a stopped worker picks up the new task.
                            BackgroundDownloader.EnsureWorkerStarted();
                            task.book.FireEventsForDownloadQueued();
                        }
                        catch (Exception exc)
                        {
                            App.LogMessage("ERROR: DownloadManager.DownloadBook: Invoke: Exception: ", exc);
                        }
                        return;
                    }); // end invoke
                } // end if else ! do it immediately

            }
            catch (Exception exc)
            {
                App.LogMessage("ERROR: DownloadManager.DownloadBook: Exception: ", exc);
            }
        }

        /// <summary>
        /// Queue up death for those with the specified book ID
        /// </summary>
        public static void AbortOngoingDownloads(string bookId)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // on UI thread
                try
                {
                    BackgroundDownloader.QueueForAbort(bookId);
                }
                catch (Exception exc)
                {
                    App.LogMessage("ERROR: DownloadManager.AbortOngoingDownloads: Invoke: Exception: ", exc);
                }
                return;
            }); // end invoke
        }

        public static bool DownloadIsOngoing(string bookId)
        {
            // A null state means no queued or running task is known for this id.
            DownloadTask.State? state = BackgroundDownloader.GetDownloadStateForBookId(bookId);
            if (state == null)
            {
                return false;
            }
            if (state == DownloadTask.State.Started)
            {
                return true;
            }
            return false;
        }


        public static bool DownloadIsWaiting(string bookId)
        {
            DownloadTask.State? state = BackgroundDownloader.GetDownloadStateForBookId(bookId);
            if (state == null)
            {
                return false;
            }
            if (state == DownloadTask.State.Queued)
            {
                return true;
            }
            return false;
        }

        #region private methods exposed to background downloader

        /// <summary>
        /// Perform a (blocking) download on a background thread
        /// does notifications to the book in UI thread
        /// </summary>
        internal static void PerformImmediateDownload(DownloadTask task)
        {
            // The download blocks, so it must never run on the UI thread. It re-enters itself on a
            // new thread, and from that thread this check is false, so the recursion stops after
            // one hop.
            if (DispatcherHelper.UIDispatcherHasThreadAccess)
            {
                // on UI thread! Call self in background, return now
                DispatcherHelper.RunOnNewThread(() =>
                {
                    PerformImmediateDownload(task);
                    return;
                });
                return;
            }

            // notify start
            task.downloadState = DownloadTask.State.Started;
            task.startTimeTicks = System.DateTime.UtcNow.Ticks;
            DispatcherHelper.RunAsyncOnUI(() =>
            {
                task.book.FireEventsForDownloadStarted();
                return;
            });

            if (task.pickerResult == null)
            {
                App.LogMessage("DEBUG: DownloadManager.PerformImmediateDownload: called URICache.GetLocalFile book id " + task.bookId);
                task.webRequest = URICache.GetLocalFile(task.uriString, task.extension,
                                delegate (String cb_localFileName, String cb_uri)
                                {
                                    task.localPathPassedIntoCallback = cb_localFileName;
                                    task.uriPassedIntoCallback = cb_uri;

                                    // A null or empty path means this attempt failed. The retry
                                    // budget is checked before it is decremented, so 3 retries
                                    // give at most 3 attempts in all.
                                    if (cb_localFileName == null || cb_localFileName == "")
                                    {
                                        // get local file failed
                                        if (task.retriesRemaining <= 1 || task.downloadState == DownloadTask.State.Aborted)
                                        {
                                            // Budget spent, or aborted: this is reported once, after the last
                                            // attempt.
                                            ReportFailure(task);
                                        }
                                        else
                                        {
                                            task.retriesRemaining--; // try again!
                                            // Retries after a one second pause on a new thread,
                                            // reusing the same task. The Started event fires again
                                            // on each retry; a task aborted in the pause is not retried, and reports its end.
                                            DispatcherHelper.RunOnNewThread(() =>
                                            {
                                                DispatcherHelper.Sleep(1000);
                                                if (task.downloadState == DownloadTask.State.Aborted) ReportFailure(task);
                                                else PerformImmediateDownload(task);
                                                return;
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // success!
                                        ReportSuccess(task);
                                    }
                                    return;
                                }, true,
                            task.userName, task.password, task.cookies,
                            delegate (String cb_localFileName, String cb_uri, long cb_bytesSoFar, long cb_totalBytes, double cb_pctDone)
                            {
                                task.localPathPassedIntoCallback = cb_localFileName;
                                task.uriPassedIntoCallback = cb_uri;
                                ReportProgress(task, cb_bytesSoFar, cb_totalBytes, cb_pctDone);
                                return;
                            }); // end block for URICache.GetLocalFile
            }
            else
            {
                App.LogMessage("DEBUG: DownloadManager.PerformImmediateDownload: called URICache.DownloadFromFilePickerResult book id " + task.bookId);

                // picker result was non-null, so user has already picked the file to download!
                URICache.DownloadFromFilePickerResult(task.uriString, task.pickerResult,
                                delegate (String cb_localFileName, String cb_uri)
                                {
                                    task.localPathPassedIntoCallback = cb_localFileName;
                                    task.uriPassedIntoCallback = cb_uri;

                                    // Picker downloads are not retried. The user picked a file, so
                                    // one failed copy is final.
                                    if (cb_localFileName == null || cb_localFileName == "")
                                    {
                                        // no local file was produced from the picker result
                                        ReportFailure(task);
                                    }
                                    else
                                    {
                                        // success!
                                        ReportSuccess(task);
                                    }
                                    return;
                                }); // end block for URICache.DownloadFromFilePickerResult
            } // end if pickerResult is null else not null
        }

        /// <summary>
        /// Reports failure on task.book in UI thread
        /// </summary>
        public static void ReportFailure(DownloadTask task)
        {
            // notify task.book of failure - always on UI thread
            try
            {
                App.LogMessage("INFO: DownloadManager.ReportFailure: book id = '" + task.bookId + "', uri = '" + task.uriString + "', state = " + task.downloadState.ToString());

                // Keeps Aborted so the book can tell a user cancel from a real failure.
                if (task.downloadState != DownloadTask.State.Aborted)
                {
                    // if was not explicitly aborted on successful hit to cache or successful download
                    task.downloadState = DownloadTask.State.Failed;
                }

                // cache does not have file - note this will not delete unsuccessfully downloaded or partially downloaded files
                URICache.DeleteLocalFile(task.uriString);

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    task.book.FireEventsForDownloadNotCompleted(task.downloadState);
                    return;
                });
            }
            catch (Exception exc)
            {
                App.LogMessage("ERROR: DownloadManager.ReportFailure: exception:", exc);
            }
        }

        /// <summary>
        /// Reports success on task.book in UI thread
        /// </summary>
        public static void ReportSuccess(DownloadTask task)
        {
            App.LogMessage("DEBUG: DownloadManager.ReportSuccess: book id = " + task.bookId + ", state = " + task.downloadState.ToString());

            // notify task.book of success
            if (task.downloadState != DownloadTask.State.Aborted)
            {
                //  if was not explicitly aborted between the point of successful download and this point
                try
                {
                    task.downloadState = DownloadTask.State.Succeeded;
                    // Takes the path the cache callback reported. The move below returns the final
                    // location, and only that location is passed to the book.
                    task.localFileName = task.localPathPassedIntoCallback;
                    // move file from its path in temp folder up to the ApplicationData/BookCache folder, record URI and path in DB, and get new local file name
                    String newLocalFileName = FredaBook.MoveBookFileToBookCache(task.bookId, task.localFileName);
                    App.LogMessage("INFO: DownloadManager.ReportSuccess: book id = '" + task.bookId + "', uri = '" + task.uriString + "', state = " + task.downloadState.ToString());
                    App.LogMessage("INFO: DownloadManager.ReportSuccess: book id = '" + task.bookId + "' has saved book file to '" + newLocalFileName + "'");

                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        task.book.FireEventsForDownloadCompleted(newLocalFileName);
                        return;
                    });
                }
                catch (Exception exc)
                {
                    App.LogMessage("ERROR: DownloadManager.ReportSuccess: exception:", exc);
                    ReportFailure(task);
                }
            }
            else
            {
                // delete this task's own file, not the URI's: a cancel followed by an immediate re-download must not lose the second download's file
                FredaModel.FileDeleteIfExists(task.localPathPassedIntoCallback);

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    task.book.FireEventsForDownloadNotCompleted(DownloadTask.State.Aborted);
                    return;
                });
            }
        }

        /// <summary>
        /// Reports progress on task.book
        /// </summary>
        public static void ReportProgress(DownloadTask task, long cb_bytesSoFar, long cb_totalBytes, double cb_pctDone)
        {
            if (DispatcherHelper.UIDispatcherHasThreadAccess)
            {
                // on UI thread! Call self in background, return now
                DispatcherHelper.RunOnNewThread(() =>
                {
                    ReportProgress(task, cb_bytesSoFar, cb_totalBytes, cb_pctDone);
                    return;
                });
                return;
            }

            // notify progress
            if (task.downloadState != DownloadTask.State.Aborted)
            {
                // if was not explicitly aborted between the point of successful download and this point
                try
                {
                    // The cache may report the temp path only through progress callbacks, so it is
                    // refreshed here too.
                    task.localFileName = task.localPathPassedIntoCallback;
                    // Casts to int. Counts above int.MaxValue (about 2 GB) will wrap, so the
                    // progress shown for very large files can be wrong.
                    int cbs = (int)cb_bytesSoFar;
                    int cbt = (int)cb_totalBytes;
                    ThrottledSetDownloadProgress(task.book, task.localFileName, cbs, cbt);
                }
                catch (Exception exc)
                {
                    App.LogMessage("ERROR: DownloadManager.ReportProgress: exception:", exc);
                }
            }
        }

        private static void ThrottledSetDownloadProgress(BookViewModel book, string tempFilePath, int bytesSoFar, int totalBytes)
        {
            try
            {
                DateTime now = DateTime.Now;
                // Allows at most one progress event per second across all downloads, because
                // LastCalled is static. When two books download at once, one may starve the
                // other's updates. The final update before completion can also be dropped.
                if (now - LastCalled < TimeSpan.FromSeconds(1))
                {
                    return;
                }
                // add this thrtottle to see if it fixes UI locking up
                book.FireEventsForDownloadProgress(tempFilePath, bytesSoFar, totalBytes);
                // Set only after a successful fire, so a dropped or failed call does not restart
                // the one second window.
                LastCalled = now;
            }
            catch (Exception exc)
            {
                App.LogMessage("ERROR: DownloadManager.ThrottledSetDownloadProgress: exception:", exc);
            }
        }

        #endregion
    }

    /// <summary>
    /// A plain mutable record passed between threads. Fields are written by callbacks with no
    /// locking.
    /// </summary>
    public class DownloadTask
    {
        public enum State
        {
            Unknown,
            Queued,
            Started,
            Aborted,
            Failed,
            Succeeded
        }

        /// <summary>
        /// Not thread safe. Tasks built at the same time on different threads can get the same
        /// taskId.
        /// </summary>
        private static int NextId = 1;

        public State downloadState;
        public int taskId;
        
        // params for fire events to book
        public BookViewModel book;
        public string bookId;
        public string localFileName;
        public string uriString;
        public string extension;

        // params for open URI
        public string userName;
        public string password;
        public List<Cookie> cookies;
        /// <summary>
        /// Holds the request returned by the cache, so the download can be reached later. It is
        /// null for picker downloads.
        /// </summary>
        public HttpWebRequest webRequest;
        public FileResult pickerResult;

        // backoff stuff
        public long startTimeTicks;

        // remaining retries
        public int retriesRemaining;

        // any params that are returned by callbacks
        public string uriPassedIntoCallback;
        public string localPathPassedIntoCallback;

        public DownloadTask() 
        {
            downloadState = State.Unknown;
            retriesRemaining = 0;
            taskId = NextId;
            NextId++;
        }
    }
}
