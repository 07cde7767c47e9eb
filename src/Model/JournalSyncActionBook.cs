/*
 * Defines the book-level sync journal actions (rename, delete and create), each identifying its
 * book by an exact title-and-author match. During condensing, each action's AddAndCondenseActions
 * looks at the actions already accepted into the replay list and the ones still waiting in the
 * review list, then decides whether to append itself to replay. A rename also rewrites matching
 * actions in review. Later, ReplayAsync applies each accepted action to
 * MainViewModel.Instance.LibraryList, either through the sync edit or delete commands or through
 * AddBook. A create first looks for a backup copy in OneDrive or in a content folder so it can
 * build the book's URI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model {
    
    /// <summary>
    /// Holds the book identity shared by all subclasses; every lookup and conflict check compares
    /// both title and author with plain string equality.
    /// </summary>
    public abstract class JournalSyncActionBook : JournalSyncAction {
        public string title;
        public string author;

        /// <summary>
        /// True only when both fields are null or empty, so a title of "" with an author of "Y"
        /// gives false; the delete and create actions skip themselves when this is true.
        /// </summary>
        public bool TitleAuthorUndefined {
            get {
                if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(author)) {
                    return true;
                }
                return false;
            }
        }
    }
    
    
    /// <summary>
    /// Here title and author carry the old identity, and newTitle and newAuthor carry the identity
    /// after the rename.
    /// </summary>
    public class JournalSyncActionBook_ChangeTitleAuthor : JournalSyncActionBook {
        public string newTitle;
        public string newAuthor;

        public JournalSyncActionBook_ChangeTitleAuthor(DateTime _timeStamp, string _deviceid, bool _needsToBeApplied, string _oldTitle, string _oldAuthor, string _newTitle, string _newAuthor) {
            timeStamp = _timeStamp;
            deviceId = _deviceid;
            needsToBeApplied = _needsToBeApplied;
            title = _oldTitle;
            author = _oldAuthor;
            newTitle = _newTitle;
            newAuthor = _newAuthor;
        }

        /// <summary>
        /// Every book action in review whose title and author equal this rename's old values is
        /// rewritten to the new values. This covers renames, deletes and creates, whether or not
        /// they still need applying; only pending ones are logged. The rename itself is then
        /// appended to replay with no conditions.
        /// </summary>
        public override void AddAndCondenseActions(List<JournalSyncAction> replay, List<JournalSyncAction> review, Action<string, string> logger) {
            // we need modify any unapplied sync action that refer to an old title or author
            foreach (JournalSyncAction r in review) {
                if (r is JournalSyncActionBook) {
                    JournalSyncActionBook journalSyncActionBook = r as JournalSyncActionBook;
                    if (journalSyncActionBook.title == this.title && journalSyncActionBook.author == this.author) {

                        // alert the fact that we are modifying a (possibly) unapplied sync action
                        if (journalSyncActionBook.needsToBeApplied) {
                            logger("DEBUG", ":::: future sync action on book '" + journalSyncActionBook.title + " by " + journalSyncActionBook.author + "' of type " + journalSyncActionBook.GetType().ToString() + " timestamp " + journalSyncActionBook.timeStamp.ToString() + " from device " + journalSyncActionBook.deviceId + " has been amended to reflect change to book: '" + this.newTitle + " by " + this.newAuthor + "'");
                        }

                        // modify it
                        journalSyncActionBook.title = this.newTitle;
                        journalSyncActionBook.author = this.newAuthor;
                    }
                }
            }
            
            // add this action to the unreplayed order
            replay.Add(this);
        }
        
        /// <summary>
        /// Takes the first library book that exactly matches the old title and author. With no
        /// match it only logs. With a match it executes Sync_EditBookCommand. It returns true
        /// either way, and the token source and folder arguments are not used.
        /// </summary>
        public override async Task<bool> ReplayAsync(Action<string, string> logger, CancellationTokenSource ignored, string ignored2) {
            var bookViewModel = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookTitle == this.title && b.Author == this.author);
            
            logger("INFO", ":: book '" + this.title + " by " + this.author + "'");
            logger("DEBUG", ":: from device " + this.deviceId);
            logger("DEBUG", ":: timestamp " + this.timeStamp.ToString("yyyy-MM-dd H:mm:ss"));

            if (bookViewModel == null) {
                logger("INFO", ":::: failed to replay sync action to rename book to '" + this.newTitle + " by " + this.newAuthor + "' because no such book was found on this device");
            } else {
                logger("INFO", ":::: sync action to rename book to '" + this.newTitle + " by " + this.newAuthor + "' is executing the edit book command using book id " + bookViewModel.BookId);
                // The command parameter is the book id followed by alternating property-name and
                // value pairs, here BookTitle then Author.
                var parameters = new List<object> { bookViewModel.BookId, "BookTitle", this.newTitle, "Author", this.newAuthor };
                MainViewModel.Instance.Sync_EditBookCommand.Execute(parameters);
            }
            return true;
        }
        
    }
    
    public class JournalSyncActionBook_EnsureDoesntExist : JournalSyncActionBook {

        /// <summary>
        /// Only identity and metadata are stored; a delete needs no extra fields.
        /// </summary>
        public JournalSyncActionBook_EnsureDoesntExist(DateTime _timeStamp, string _deviceid, bool _needsToBeApplied, string _title, string _author) {
            timeStamp = _timeStamp;
            deviceId = _deviceid;
            needsToBeApplied = _needsToBeApplied;
            title = _title;
            author = _author;
        }
        
        /// <summary>
        /// The delete is dropped, never reaching replay, when a still-pending non-delete book
        /// action from a different device names the same title and author. It checks replay first
        /// and then review. For example, a delete of "X by Y" from device A is dropped if device B
        /// has a pending rename of "X by Y". Matching actions from the same device never suppress
        /// it.
        /// </summary>
        public override void AddAndCondenseActions(List <JournalSyncAction> replay, List <JournalSyncAction> review, Action <string, string> logger) {
            if (TitleAuthorUndefined) {
                 return; // cannot take any action
            }

            // we should search the entire list for any sync actions that are destructive
            foreach (JournalSyncAction r in replay) {
                if (r is JournalSyncActionBook && !(r is JournalSyncActionBook_EnsureDoesntExist) && r.needsToBeApplied && r.deviceId != deviceId && r is JournalSyncActionBook) {
                    JournalSyncActionBook j = (JournalSyncActionBook)r;
                    if (j.title == title && j.author == author) {
                        // Suppression is logged only when this delete itself still needs applying,
                        // which keeps already-applied history quiet.
                        if (needsToBeApplied) {
                            logger("DEBUG", ":::: sync action to delete book '" + title + " by " + author + " has been suppressed because of a conflicting sync action on another device, of type " + r.GetType().ToString() + " timestamp " + r.timeStamp.ToString() + " from device " + r.deviceId + ".");
                        }
                        return; // ignore this sync action
                    }
                }
            }

            // next search any unapplied sync action
            foreach (JournalSyncAction r in review) {
                if (r is JournalSyncActionBook && !(r is JournalSyncActionBook_EnsureDoesntExist)) {
                    JournalSyncActionBook j = (JournalSyncActionBook)r;
                    if (r.needsToBeApplied && r.deviceId != deviceId && j.title == title && j.author == author) {
                        if (needsToBeApplied) {
                            logger("DEBUG", ":::: sync action to delete book '" + title + " by " + author + " has been supressed because of a conflicting sync action on another device, of type " + r.GetType().ToString() + " timestamp " + r.timeStamp.ToString() + " from device " + r.deviceId + ".");
                        }
                        return; // ignore this sync action
                    }
                }
            }
            
            // add this action to the unreplayed order
            replay.Add(this);
        }


        /// <summary>
        /// Collects every library book with this exact title and author and branches on the count.
        /// Zero matches only logs. Exactly one match runs Sync_DeleteBookCommand with its id. More
        /// than one match logs the ambiguity and deletes nothing. Every branch returns true.
        /// </summary>
        public override async Task<bool> ReplayAsync(Action<string, string> logger, CancellationTokenSource ignored, string ignored2) {
            var booksToDelete = MainViewModel.Instance.LibraryList.Where(b => b.BookTitle == this.title && b.Author == this.author);
            
            logger("INFO", ":: book '" + this.title + " by " + this.author + "'");
            logger("DEBUG", ":: from device " + this.deviceId);
            logger("DEBUG", ":: timestamp " + this.timeStamp.ToString("yyyy-MM-dd H:mm:ss"));

            if (booksToDelete.Count() == 0) {
                logger("INFO", ":::: failed to replay delete action because no such book was found on this device");
                return true;
            } else if (booksToDelete.Count() == 1) {
                var book = booksToDelete.First();
                logger("INFO", ":::: sync action to delete book is executing the delete book command using book id " + book.BookId);
                MainViewModel.Instance.Sync_DeleteBookCommand.Execute(book.BookId);
                return true;
            } else {
                logger("INFO", ":::: failed to replay delete action because multiple matching books were found on this device");
                return true;
            }
        }
        
    }
    
    
    /// <summary>
    /// fileExt is used at replay to name the backup file and to set the new book's FileExt
    /// attribute.
    /// </summary>
    public class JournalSyncActionBook_EnsureExists : JournalSyncActionBook {
        public string bookId; // not used, rarely valid and not possible to find when replaying.
        public string fileExt;

        public JournalSyncActionBook_EnsureExists(DateTime _timeStamp, string _deviceid, bool _needsToBeApplied, string _bookId, string _title, string _author, string _fileExt) {
            timeStamp = _timeStamp;
            deviceId = _deviceid;
            needsToBeApplied = _needsToBeApplied;
            bookId = _bookId;
            title = _title;
            author = _author;
            fileExt = _fileExt;
        }

        /// <summary>
        /// A create is appended whenever the title or author is defined, with no check against
        /// deletes in replay or review.
        /// </summary>
        public override void AddAndCondenseActions(List <JournalSyncAction> replay, List <JournalSyncAction> review, Action <string, string> logger) {
            if (TitleAuthorUndefined) {
                 return; // cannot take any action
            }
            
            // never cancel a instruction to add a book - worst that can happen is that we end up with a suplicate book
            
            // add this action to the unreplayed order
            replay.Add(this);
        }
        
        
        /// <summary>
        /// Does nothing if a book with the same title and author already exists. Otherwise the
        /// source of the URI depends on contentFolder: when it is null or empty, OneDrive is
        /// searched; when it is set, that folder's books subfolder is checked. The resulting URI
        /// also becomes the new book's id, and the method returns true on every path.
        /// </summary>
        public override async Task<bool> ReplayAsync(Action<string, string> logger, CancellationTokenSource src, string contentFolder) {
            var bookViewModel = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookTitle == this.title && b.Author == this.author);
            
            logger("INFO", ":: book '" + this.title + " by " + this.author + "'");
            logger("DEBUG", ":: from device " + this.deviceId);
            logger("DEBUG", ":: timestamp " + this.timeStamp.ToString("yyyy-MM-dd H:mm:ss"));

            if (bookViewModel != null) {
                logger("INFO", ":::: skipping redundant create book action because a matching book already exists on this device");
                return true;
            }
            
            // ensure the ext starts with a '.'
            var ext = fileExt;
            // Normalises the extension, so "epub" becomes ".epub" and ".epub" stays unchanged.
            if (!ext.StartsWith(".")) {
                ext = "." + ext;
            }
            
            // try and locate a cloud backup of the book
            var backupFileName = JournalSyncAction.GetSafeFileName(title, author, true, ext);
            string bookId;
            var bookAttributes = new List<object>();

            if (String.IsNullOrEmpty(contentFolder)) {
               
                // search for OneDrive book backup
                var backupFilePath = "freda/save/books/" + backupFileName; 
                // The lookup can be cancelled through src.Token, and a null or empty result means
                // no file was found at that path.
                var bookIdFromOneDrive = await OneDriveConnector.GetIdForFileAsync(backupFilePath, src.Token);
                if (String.IsNullOrEmpty(bookIdFromOneDrive)) {
                    // try an alternate naming scheme for the backup file
                    backupFileName = JournalSyncAction.GetSafeFileName(title, author, false, ext);
                    backupFilePath = "freda/save/books/" + backupFileName;
                    bookIdFromOneDrive = await OneDriveConnector.GetIdForFileAsync(backupFilePath, src.Token);
                }
            
                // apply failure case
                if (String.IsNullOrEmpty(bookIdFromOneDrive)) {
                    // With no backup found the book still gets added, so its URI points at the
                    // primary-scheme name under a "skydrive:/" prefix without a OneDrive item id,
                    // a path from OneDrive's root that URICache downloads by path once the file is there.
                    var fallbackPath = "skydrive:/freda/save/books/" + JournalSyncAction.GetSafeFileName(title, author, true, ext); // rely on as many defaults as possible which we do by explicitly accessing the previous naming scheme
                    logger("ERROR", ":::: create book action can find no OneDrive backup of this book.");
                    logger("ERROR", ":::: the OneDrive path will be used: " + fallbackPath);
                    // In this branch the id and the BookURI are the same path string.
                    bookId = fallbackPath;
                    bookAttributes.AddRange(new List<object> { "BookURI", fallbackPath, "FileExt", ext });
                } else {
                    logger("DEBUG", ":::: create book action found a OneDrive backup of the book at " + backupFilePath);
                    // The URI joins the OneDrive item id and the backup file name with "|". For
                    // example, item id "ABC" and name "n.epub" give "skydrive:/ABC|n.epub".
                    var oneDrivePath = "skydrive:/" + bookIdFromOneDrive + "|" + backupFileName;
                    bookId = oneDrivePath;
                    bookAttributes.AddRange(new List<object> { "BookURI", oneDrivePath, "FileExt", ext });
                }
            
            } else {

                // search for folder book backup
                var backupFilePath = Path.Combine(contentFolder, "books");
                var bookPath = Path.Combine(backupFilePath, backupFileName);
                if (!(await FredaModel.FileExistsAsync(bookPath))) {
                    // try alternate naming scheme 1
                    backupFileName = JournalSyncAction.GetSafeFileName(title, author, false, ext);
                    bookPath = Path.Combine(backupFilePath, backupFileName);
                    if (!(await FredaModel.FileExistsAsync(bookPath))) {
                        // try alternate naming scheme 2
                        backupFileName = JournalSyncAction.GetSafeFileName(title, author, true, ext);
                        bookPath = Path.Combine(backupFilePath, backupFileName);
                    }
                }
                
                // The folder URI is "folderstorage:/" followed by the full combined path, and it
                // also serves as the book id.
                var tpaBookPath = "folderstorage:/" + bookPath;
                bookId = tpaBookPath;
                bookAttributes.AddRange(new List<object> { "BookURI", tpaBookPath, "FileExt", ext });
            }

            logger("INFO", ":::: create book action has created a new book having id " + bookId);
            bookViewModel = new BookViewModel {
                BookId = bookId,
                BookTitle = title,
                Author = author
            };
            // These pairs follow BookURI and FileExt, so the attribute list stays in
            // name-then-value order. The new book starts with an empty LocalFileName, TotalBytes
            // of 0 and DownloadedSoFar of -1.
            bookAttributes.AddRange(new List<object> { "LocalFileName", "", "TotalBytes", 0, "DownloadedSoFar", -1 });
            MainViewModel.Instance.AddBook(bookViewModel, bookAttributes, false);
            return true;
        }
        
    }
}
