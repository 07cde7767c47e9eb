/*
 * Replays a synced journal action that makes sure a library book has a local cover image and a
 * local copy of its book file on this device. ReplayAsync finds the book's view model by title and
 * author. If the cover is missing, remote or empty, it reuses an existing thumbnail under a hashed
 * or unhashed name, or else fetches one from OneDrive or copies one from a content folder. Unless
 * coverImageOnly is set, it does the same for the book file when no nonempty local file is
 * recorded. Results go back through Sync_EditBookCommand, and completeDownloadsBeforeReturning
 * decides whether OneDrive transfers are awaited or left running on a new thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using Freda_Maui;
using Freda_Maui.ViewModel;
using FredaMauiShared;

namespace Freda_Maui.Model
{
    /// <summary>
    /// A journal action for one book, matched by the inherited title and author; the two extensions
    /// recorded with it decide which backup file names are searched for.
    /// </summary>
    public class JournalSyncActionBook_EnsureLocalFileExists : JournalSyncActionBook
    {
        /// <summary>
        /// Extension of the book file; a leading dot is added when it is missing, so "epub" and
        /// ".epub" both give ".epub".
        /// </summary>
        public string fileExt;
        /// <summary>
        /// Extension of the cover image; ReplayAsync falls back to ".jpeg" when this is empty.
        /// </summary>
        public string coverImageExt;
        /// <summary>
        /// When true, ReplayAsync awaits the OneDrive downloads. When false, it starts them on a
        /// new thread with their own cancellation source and returns without waiting. Copies from a
        /// content folder are awaited in either case.
        /// </summary>
        public bool completeDownloadsBeforeReturning;
        /// <summary>
        /// When set, ReplayAsync stops after the cover step, so the book file is neither checked
        /// nor fetched.
        /// </summary>
        public bool coverImageOnly; // a ChangeCoverImage entry: the cover alone

        /// <summary>
        /// The constructor leaves coverImageOnly false and makes replay wait for downloads by
        /// default.
        /// </summary>
        public JournalSyncActionBook_EnsureLocalFileExists(DateTime _timeStamp, string _deviceid, bool _needsToBeApplied, string _title, string _author, string _fileExt, string _coverImageExt) : base()
        {
            timeStamp = _timeStamp;
            deviceId = _deviceid;
            needsToBeApplied = _needsToBeApplied;
            title = _title;
            author = _author;
            fileExt = _fileExt;
            coverImageExt = _coverImageExt;
            completeDownloadsBeforeReturning = true;
        }

        public override void AddAndCondenseActions(List<JournalSyncAction> replay, List<JournalSyncAction> review, Action<string, string> logger)
        {
            // An action with no usable title and author cannot be matched to a library book, so it
            // is dropped instead of queued; the review list is never touched.
            if (TitleAuthorUndefined)
            {
                return;
            }
            // Any other action is appended as is, with no condensing against entries already in
            // the list.
            replay.Add(this);
        }

        /// <summary>
        /// Returns false only when no library book matches. Every other path returns true,
        /// including failed downloads or copies, whose outcome shows only in the log and in the
        /// book's fields.
        /// </summary>
        public override async Task<bool> ReplayAsync(Action<string, string> logger, CancellationTokenSource cancellationSrc, string contentFolder = null)
        {
            // Matching is by exact equality of title and author; if several books match, the first
            // one in the list is used.
            BookViewModel bvm = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookTitle == title && b.Author == author);
            logger.Invoke("INFO", ":: book '" + title + " by " + author + "'");
            logger.Invoke("DEBUG", ":: from device " + deviceId);
            logger.Invoke("DEBUG", ":: timestamp " + timeStamp.ToString("yyyy-MM-dd H:mm:ss"));
            if (bvm == null)
            {
                logger.Invoke("ERROR", ":::: unable to replay the download action because the book has not been created in the local database");
                return false;
            }

            // The cover counts as missing when the string is empty, starts with http: or https:,
            // or names a file that is absent or empty. Only an existing nonempty local file keeps
            // the current cover.
            string coverImageString = bvm.CoverImageString;
            bool localCoverImageExists = true;
            if (string.IsNullOrEmpty(coverImageString))
            {
                localCoverImageExists = false;
            }
            else if (coverImageString.StartsWith("http:") || coverImageString.StartsWith("https:"))
            {
                localCoverImageExists = false;
            }
            else if (!(await FredaModel.FileExistsWithNonZeroSizeAsync(coverImageString)))
            {
                localCoverImageExists = false;
            }
            if (!localCoverImageExists)
            {
                // Example: an empty coverImageExt gives ".jpeg", and "png" becomes ".png" before
                // the file names are built.
                string ext = coverImageExt;
                if (string.IsNullOrEmpty(ext))
                {
                    ext = ".jpeg";
                }
                if (!ext.StartsWith("."))
                {
                    ext = "." + ext;
                }
                // Two candidate names are built. The hashed form is tried first and is also the
                // only name searched for at the backup source. The unhashed form is only checked
                // as an existing local thumbnail.
                string backupCoverImageNameWithHash = JournalSyncAction.GetSafeFileName(title, author, true, ext);
                string backupCoverImageNameNoHash = JournalSyncAction.GetSafeFileName(title, author, false, ext);
                //these files are loaded into the local application data
                coverImageString = Path.Combine(App.ThumbnailsFolder, backupCoverImageNameWithHash);
                string coverImageStringNoHash = Path.Combine(App.ThumbnailsFolder, backupCoverImageNameNoHash);
                // An existing thumbnail is reused without any transfer, and the book's cover is
                // pointed at it through the UI dispatcher.
                if ((await FredaModel.FileExistsWithNonZeroSizeAsync(coverImageString)))
                {
                    logger.Invoke("INFO", ":::: download book action found a cover image in local file " + coverImageString);
                    DispatcherHelper.CheckBeginInvokeOnUI(() => {
                        MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "CoverImageString", coverImageString });
                    });

                    logger.Invoke("INFO", ":::: download book action has assigned the book's cover image '" + coverImageString + "'");
                }
                else if ((await FredaModel.FileExistsWithNonZeroSizeAsync(coverImageStringNoHash)))
                {
                    // The unhashed name matters only for a file already in the thumbnails folder;
                    // nothing under that name is fetched or copied.
                    logger.Invoke("INFO", ":::: download book action found a cover image in local file with legacy file name " + coverImageStringNoHash);
                    DispatcherHelper.CheckBeginInvokeOnUI(() => {
                        MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "CoverImageString", coverImageStringNoHash });
                    });

                    logger.Invoke("INFO", ":::: download book action has assigned the book's cover image '" + coverImageStringNoHash + "'");
                }
                else
                {
                    // An empty contentFolder means the backup is on OneDrive under a fixed
                    // relative path. Otherwise the thumbnails subfolder of contentFolder is the
                    // source.
                    if (string.IsNullOrEmpty(contentFolder))
                    {
                        string backupCoverImagePath = "freda/save/thumbnails/" + backupCoverImageNameWithHash;
                        if (completeDownloadsBeforeReturning)
                        {
                            await DispatcherHelper.RunAsyncTaskOnUIAsync(async () =>
                            {
                                await FetchCoverImage(bvm, backupCoverImagePath, coverImageString, cancellationSrc, logger);
                            });
                        }
                        else
                        {
                            // This branch creates its own cancellation source, so cancelling the
                            // caller's source does not stop the cover download. The source is
                            // disposed once the fetch finishes.
                            DispatcherHelper.RunOnNewThread(async () =>
                            {
                                using (CancellationTokenSource newSrc = new CancellationTokenSource())
                                {
                                    await FetchCoverImage(bvm, backupCoverImagePath, coverImageString, newSrc, logger);
                                }
                            });
                        }
                    }
                    else
                    {
                        string contentFolderThumbnails = Path.Combine(contentFolder, "thumbnails");
                        string backupCoverImagePath = Path.Combine(contentFolderThumbnails, backupCoverImageNameWithHash);
                        // The copy runs through the UI dispatcher and is always awaited, whatever
                        // completeDownloadsBeforeReturning says.
                        await DispatcherHelper.RunAsyncTaskOnUIAsync(async () =>
                        {
                            await CopyLocalCoverImage(bvm, backupCoverImagePath, coverImageString, cancellationSrc, logger);
                        });
                    }
                }
            }

            // A cover-only action returns true here whether or not a cover was found.
            if (coverImageOnly)
            {
                return true;
            }
            // A recorded file that exists with nonzero size means nothing needs fetching. An empty
            // name or a zero-length file falls through to a fresh download.
            bool localBookFileExists = (!string.IsNullOrEmpty(bvm.LocalFileName)) && (await FredaModel.FileExistsWithNonZeroSizeAsync(bvm.LocalFileName));
            if (localBookFileExists)
            {
                logger.Invoke("INFO", ":::: did not replay the download action because the book already has a locally downloaded file on this device");
                return true;
            }
            if (string.IsNullOrEmpty(contentFolder))
            {
                if (completeDownloadsBeforeReturning)
                {
                    await DispatcherHelper.RunAsyncTaskOnUIAsync(async () =>
                    {
                        // FetchBookFile returns null on any failure, and in that case no
                        // attributes are read.
                        string localBookPath = await FetchBookFile(bvm, cancellationSrc, logger);
                        if (!string.IsNullOrEmpty(localBookPath))
                        {
                            // Reading the book's attributes from the new file runs off the UI
                            // thread and is awaited before the outer task completes.
                            await DispatcherHelper.RunOnNewThreadAsync(() => {
                                FredaBook.ReadBookAttributesFromBookFile(bvm, localBookPath, false);
                            });
                        }
                    });
                }
                else
                {
                    // As with the cover, this path uses a new cancellation source, and ReplayAsync
                    // returns true before the file has been fetched.
                    DispatcherHelper.RunOnNewThread(async () =>
                    {
                        using (CancellationTokenSource newSrc = new CancellationTokenSource())
                        {
                            string localBookPath = await FetchBookFile(bvm, newSrc, logger);
                            if (!string.IsNullOrEmpty(localBookPath))
                            {
                                FredaBook.ReadBookAttributesFromBookFile(bvm, localBookPath, false);
                            }
                        }
                    });
                }
            }
            else
            {
                await DispatcherHelper.RunAsyncTaskOnUIAsync(async () =>
                {
                    // The book source is the books subfolder of contentFolder, the counterpart of
                    // the thumbnails subfolder used for covers.
                    string contentFolderBooks = Path.Combine(contentFolder, "books");
                    string localBookPath = await CopyLocalBookFile(bvm, contentFolderBooks, cancellationSrc, logger);
                    if (!string.IsNullOrEmpty(localBookPath))
                    {
                        await DispatcherHelper.RunOnNewThreadAsync(() => {
                            FredaBook.ReadBookAttributesFromBookFile(bvm, localBookPath, false);
                        });
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// Checks that the backup exists on OneDrive before downloading. Returns false if it is
        /// missing or if every try fails, and in both cases CoverImageString is left unchanged.
        /// </summary>
        private async Task<bool> FetchCoverImage(BookViewModel bvm, string backupCoverImagePath, string localCoverImageString, CancellationTokenSource src, Action<string, string> logger)
        {
            if (string.IsNullOrEmpty(await OneDriveConnector.GetIdForFileAsync(backupCoverImagePath, src.Token)))
            {
                logger.Invoke("INFO", ":::: download book action could not find cover image '" + backupCoverImagePath + "' on OneDrive - leaving the book set to use the existing cover image string '" + bvm.CoverImageString + "'");
                return false;
            }
            bool success = false;
            int tryCount = 1;
            // tryCount runs from 1 to 4, so at most four attempts are made. Each failure,
            // including the last, is followed by a wait of three seconds.
            while ((!success) && (tryCount < 5))
            {
                success = await OneDriveConnector.DownloadFileByPathAsync(backupCoverImagePath, localCoverImageString, (l1, l2) =>
                {
                    // The two progress values are divided by 1024 so the log shows kilobyte
                    // figures.
                    logger.Invoke("DEBUG", ":::: download book action is downloading cover image '" + backupCoverImagePath + "': progress = " + (l1 / 1024) + "k / " + (l2 / 1024) + "k");
                }, src.Token);
                if (!success)
                {
                    logger.Invoke("DEBUG", ":::: download of cover image from '" + backupCoverImagePath + "' failed on try #" + tryCount.ToString());
                    await DispatcherHelper.SleepAsync(3000); // milliseconds
                }
                else
                {
                    logger.Invoke("INFO", ":::: download of cover image from '" + backupCoverImagePath + "' completed successfully");
                }
                tryCount++;
            }
            if (success)
            {
                // The cover string changes only after a successful download, so a failed fetch
                // never points the book at a file that was not written.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "CoverImageString", localCoverImageString });
                });

                logger.Invoke("INFO", ":::: download book action has assigned the book's cover image '" + localCoverImageString + "'");
                return true;
            }
            else
            {
                logger.Invoke("ERROR", ":::: download book action failed to download cover image '" + backupCoverImagePath + "' - leaving the book set to use the existing cover image string '" + bvm.CoverImageString + "'");
                return false;
            }
        }

        /// <summary>
        /// Counterpart of FetchCoverImage for a content folder. It makes one copy with no retries,
        /// and the cancellation source is not used. Returns false when the source is absent or the
        /// copy throws.
        /// </summary>
        private async Task<bool> CopyLocalCoverImage(BookViewModel bvm, string backupCoverImagePath, string localCoverImageString, CancellationTokenSource src, Action<string, string> logger)
        {
            // This checks existence only, without the nonzero-size test, so an empty source file
            // is still copied.
            if (!(await FredaModel.FileExistsAsync(backupCoverImagePath)))
            {
                logger.Invoke("INFO", ":::: download book action could not find cover image '" + backupCoverImagePath + "' in the folder - leaving the book set to use the existing cover image string '" + bvm.CoverImageString + "'");
                return false;
            }
            try
            {
                await FredaModel.FileCopyAsync(backupCoverImagePath, localCoverImageString);
                logger.Invoke("INFO", ":::: copying of cover image from local folder '" + backupCoverImagePath + "' completed successfully");
            }
            catch (Exception)
            {
                logger.Invoke("ERROR", ":::: download book action failed to copy cover image '" + backupCoverImagePath + "' - leaving the book set to use the existing cover image string '" + bvm.CoverImageString + "'");
                return false;
            }
            // As with downloads, the cover is assigned only after the copy has returned without an
            // exception.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "CoverImageString", localCoverImageString });
            });

            logger.Invoke("INFO", ":::: download book action has assigned the book's cover image '" + localCoverImageString + "'");
            return true;
        }

        /// <summary>
        /// Looks up the backup book on OneDrive by its hashed name, then by its unhashed name. It
        /// records the URI and extension, downloads the file to a new cache path and returns that
        /// path. It returns null when neither name is found or every try fails.
        /// </summary>
        private async Task<string?> FetchBookFile(BookViewModel bvm, CancellationTokenSource src, Action<string, string> logger)
        {
            string ext = fileExt;
            if (!ext.StartsWith("."))
            {
                ext = "." + fileExt;
            }

            string backupFileName = JournalSyncAction.GetSafeFileName(title, author, true, ext);
            string backupFilePath = "freda/save/books/" + backupFileName;
            // An empty id means the file was not found, and the search is repeated with the
            // unhashed name.
            string buid = await OneDriveConnector.GetIdForFileAsync(backupFilePath, src.Token);
            if (string.IsNullOrEmpty(buid))
            {
                // this was added later - look for a file without the hash sequence in the name
                logger.Invoke("DEBUG", ":::: backup file " + backupFilePath + " couldn't be found on OneDrive; looking for a name without the # part");
                backupFileName = JournalSyncAction.GetSafeFileName(title, author, false, ext);
                backupFilePath = "freda/save/books/" + backupFileName;
                buid = await OneDriveConnector.GetIdForFileAsync(backupFilePath, src.Token);
            }
            if (string.IsNullOrEmpty(buid))
            {
                logger.Invoke("ERROR", ":::: unable to replay the download action because the backup file '" + JournalSyncAction.GetSafeFileName(title, author, true, ext) + "' couldn't be found on OneDrive");
                return null;
            }

            // The URI joins the OneDrive item id and whichever file name was found, separated by
            // "|".
            string bookURI = "skydrive:/" + buid + "|" + backupFileName;
            logger.Invoke("INFO", ":::: download book action is assigning the book's uri '" + bookURI + "' and file extension '" + ext + "'");
            // BookURI and FileExt are set before the download starts, so they stay changed even if
            // the download later fails.
            MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "BookURI", bookURI, "FileExt", ext });
            // Each download goes to a new GUID-named file with the book's extension, so an earlier
            // cached copy is never overwritten. Example: 32 hex digits followed by ".epub".
            string localBookPath = Path.Combine(App.CachedBookFilesFolder, Guid.NewGuid().ToString("N") + ext);
            logger.Invoke("INFO", ":::: download book action is downloading the existing book from '" + bookURI + "'");
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Marks the book as downloading: the local file name is empty, TotalBytes is -1
                // and DownloadedSoFar is 0.
                MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "LocalFileName", "", "TotalBytes", -1, "DownloadedSoFar", 0 });
            });

            bool success = false;
            int tryCount = 1;
            // Same retry scheme as for covers: at most four attempts, with a three-second wait
            // after each failure.
            while ((!success) && (tryCount < 5))
            {
                success = await OneDriveConnector.DownloadFileByPathAsync(backupFilePath, localBookPath, (l1, l2) =>
                {
                    logger.Invoke("DEBUG", ":::: download book action is downloading book file '" + backupFileName + "': progress = " + (l1 / 1024) + "k / " + (l2 / 1024) + "k");
                }, src.Token);
                if (!success)
                {
                    logger.Invoke("DEBUG", ":::: download of book file from '" + backupFileName + "' failed on try #" + tryCount.ToString());
                    await DispatcherHelper.SleepAsync(3000); // milliseconds
                }
                else
                {
                    logger.Invoke("DEBUG", ":::: download of book file from '" + backupFileName + "' completed successfully");
                }
                tryCount++;
            }
            if (success)
            {
                // The download is added to the journal with the book's id, its URI as now set, and
                // the new local path.
                MainViewModel.Instance.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.DownloadBook, false, bvm.BookId, bvm.BookURI, localBookPath));
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    logger.Invoke("DEBUG", ":::: download book action is assigning the book's local file to '" + localBookPath + "'");
                    // Success state: the local path is set, and TotalBytes and DownloadedSoFar are
                    // both 0.
                    MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "LocalFileName", localBookPath, "TotalBytes", 0, "DownloadedSoFar", 0 });
                });
                return localBookPath;
            }
            else
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    logger.Invoke("DEBUG", ":::: download book action has failed to download '" + backupFileName + "'");
                    // Failure state: DownloadedSoFar becomes -1, which sets it apart from the
                    // in-progress state set before the download, where it was 0.
                    MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "LocalFileName", "", "TotalBytes", -1, "DownloadedSoFar", -1 });
                });
                return null;
            }
        }

        /// <summary>
        /// Counterpart of FetchBookFile for a content folder. It uses the same hashed-then-unhashed
        /// name search and a URI made of a fixed prefix plus the source path. It makes a single
        /// copy into the cache and returns null when the source is missing or the copy throws.
        /// </summary>
        private async Task<string?> CopyLocalBookFile(BookViewModel bvm, string bookFolderPath, CancellationTokenSource src, Action<string, string> logger)
        {
            string ext = fileExt;
            if (!ext.StartsWith("."))
            {
                ext = "." + fileExt;
            }

            string backupFileName = JournalSyncAction.GetSafeFileName(title, author, true, ext);
            string localSourcePath = Path.Combine(bookFolderPath, backupFileName);
            // This checks existence only, so a zero-length source file is still accepted and
            // copied.
            bool localSourceFileExists = await FredaModel.FileExistsAsync(localSourcePath);
            if (!localSourceFileExists)
            {
                logger.Invoke("DEBUG", ":::: backup file '" + localSourcePath + "' couldn't be found in the folder; looking for a name without the # part");
                backupFileName = JournalSyncAction.GetSafeFileName(title, author, false, ext);
                localSourcePath = Path.Combine(bookFolderPath, backupFileName);
                localSourceFileExists = await FredaModel.FileExistsAsync(localSourcePath);
            }
            if (!localSourceFileExists)
            {
                logger.Invoke("ERROR", ":::: unable to replay the download action because the backup file '" + JournalSyncAction.GetSafeFileName(title, author, true, ext) + "' couldn't be found in the folder");
                return null;
            }

            string bookURI = "folderstorage:/" + localSourcePath;
            logger.Invoke("INFO", ":::: download book action is assigning the book's uri '" + bookURI + "' and file extension '" + ext + "'");
            MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "BookURI", bookURI, "FileExt", ext });
            string localBookPath = Path.Combine(App.CachedBookFilesFolder, Guid.NewGuid().ToString("N") + ext);
            logger.Invoke("INFO", ":::: download book action is fetching the existing book from '" + bookURI + "'");
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "LocalFileName", "", "TotalBytes", -1, "DownloadedSoFar", 0 });
            });

            try
            {
                await FredaModel.FileCopyAsync(localSourcePath, localBookPath);
                logger.Invoke("INFO", ":::: copying of book file from '" + localSourcePath + "' completed successfully");
                // The journal entry and the local file name are recorded only after the copy has
                // finished without an exception.
                MainViewModel.Instance.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.DownloadBook, false, bvm.BookId, bvm.BookURI, localBookPath));
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    logger.Invoke("DEBUG", ":::: download book action is assigning the book's local file to '" + localBookPath + "'");
                    MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "LocalFileName", localBookPath, "TotalBytes", 0, "DownloadedSoFar", 0 });
                });
                return localBookPath;
            }
            catch (Exception)
            {
                logger.Invoke("ERROR", ":::: download book action failed to copy book file from '" + localSourcePath + "'");
                // On a failed copy the book gets the same failure state as a failed download: no
                // local file, TotalBytes -1 and DownloadedSoFar -1.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    MainViewModel.Instance.Sync_EditBookCommand.Execute(new List<object>() { bvm.BookId, "LocalFileName", "", "TotalBytes", -1, "DownloadedSoFar", -1 });
                });
                return null;
            }
        }
    }
}
