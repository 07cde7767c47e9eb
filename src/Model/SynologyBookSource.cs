using System;
using System.Collections.Generic;
using System.Linq;

namespace Freda_Maui.Model
{
    // This class implements a BookSource that downloads books from a user's NAS using
    // the Synology DSM's File Station API, which is documented here:
    // https://global.download.synology.com/download/Document/Software/DeveloperGuide/Package/FileStation/All/enu/Synology_File_Station_API_Guide.pdf
    // and also
    // https://global.download.synology.com/download/Document/Software/DeveloperGuide/Os/DSM/All/enu/DSM_Login_Web_API_Guide_enu.pdf
    // and also to a lesser degree
    // https://global.download.synology.com/download/Document/Software/DeveloperGuide/Os/DSM/All/enu/DSM_Web_API_Guide_enu.pdf

    public partial class SynologyBookSource : BookSource
    {
        // this is the "well known" name of this source type that goes in bookcatalog.csv
        public const string SourceTypeName = "Synology";

        // //////////////////////////////////////////////////////////////////////////

        // this field stores a copy of the current directory entry, each time we navigate:
        SynologyDirEntry _lastEntryNavigated;

        // we need to store the current directory, but DirEntry doesn't store it:
        SynologyDirEntry _currentEntry;

        // we need to store the current dir entry's full path (base class doesn't store it):
        string _currentEntryPath;

        // this stores the time of the last successful download:
        public long _lastDownloadTicks;

        // this stores the current dir entry's child entries:
        List<SourceCatalogEntry> _entries = new List<SourceCatalogEntry>();

        // this stores the items we can navigate back to:
        List<SynologyDirEntry> _backStack;

        // store the host for this source type:
        private string _host;

        // store the port for this source type:
        private int _port;

        // store whether this source type uses https:
        private bool _isHttps;

        // store the API path for the model's three API methods:
        public string API_Auth,API_List,API_Download;

        // store the API versions for the model's three API methods:
        public int API_Version_Auth = -1, API_Version_List = -1, API_Version_Download = -1;

        // store the 'sid' value as recieved from the server:
        public string SID;

        // ===============================================================================

        // SynologyBookSource is a descendant of BookSource:
        public SynologyBookSource(string name, bool isHidden,string host,int port,bool isHttps,
                        string currentEntryPath, long lastDownloadTicks)
                            :
                        base(name, isHidden)
        {
            // Each source keeps its own history; "back" pops from the end of this list, so it acts
            // as a stack of earlier folders.
            _backStack = new List<SynologyDirEntry>();
            _entries = new List<SourceCatalogEntry>();
            _lastEntryNavigated = null;
            _lastDownloadTicks = lastDownloadTicks;
            _currentEntryPath = currentEntryPath;
            // Stays empty when the path is null, empty, "/" or has no slash, so a bare name such
            // as "Books" gets no label.
            string currentEntryName = "";
            {
                // get the last name in the path, to use it as a label:
                string temp = currentEntryPath;
                if ( !string.IsNullOrEmpty(temp) )
                {
                    // A trailing slash is dropped first so "/home/Books/" labels as "Books" rather
                    // than an empty last segment.
                    if (temp.EndsWith("/")) temp = temp.Substring(0,temp.Length-1);
                    if ( temp.Contains('/') )  currentEntryName = temp.Split('/').Last();
                }
            }
            _host = host;
            _port = port;
            _isHttps = isHttps;

            // now initialise things:
            _currentEntry = new SynologyDirEntry(true, currentEntryName, currentEntryPath);
        }

        // ---------------------------------------------------------
        public override string CreateStringFromSource()
        {
            // Fields are joined with '|' and nothing is escaped, so a name, host or path
            // containing '|' would add fields to this line.
            return "synology" + "|" +
                _name + "|" +
                _isHidden.ToString() + "|" +
                _host + "|" +
                _port.ToString() + "|" +
                _isHttps.ToString() + "|" +
                _currentEntryPath + "|" +
                _lastDownloadTicks.ToString();      
        }
        public string GetHost()
        {
            return _host;
        }
        public int GetPort()
        {
            return _port;
        }
        public bool GetIsHttps()
        {
            return _isHttps;
        }
        public void SetHost( string h)
        {
            _host = h;
        }
        public void SetPort( int p)
        {
            _port = p;
        }
        public void SetIsHttps( bool i)
        {
            _isHttps = i;
        }

        // ---------------------------------------------------------
        public override List<SourceCatalogEntry> GetItems()
        {
            if ( _entries == null)
                return new List<SourceCatalogEntry>();
            return _entries;
        }

        // ---------------------------------------------------------
        public override string GetSubtitleLabel()
        {
            return _currentEntryPath;
        }

        // ---------------------------------------------------------
        public override bool CanNavigateUp
        {
            get
            {
                if( IsBusy ) return false;
                if (string.IsNullOrEmpty(_currentEntryPath)) return false;
                if (_currentEntryPath == "/") return false;

                return true;
            }
        }

        // ---------------------------------------------------------
        public override bool SupportsMultiSelect
        {
            get
            {
                // all book sources support multiselect
                return true;
            }
        }

        // ---------------------------------------------------------
        public override bool CanNavigateBack
        {
            get
            {
                if (IsBusy) return false;

                // nothing to navigate back to?
                if (_backStack.Count == 0) return false;
                
                // we can navigate back when there are items in the history, otherwise NO:
                return true;
            }
        }

        // ---------------------------------------------------------
        public override bool CanNavigateHome
        {
            get
            {
                if (IsBusy) return false;

                // we can always navigate to home:
                return true;
            }
        }
        // ---------------------------------------------------------
        public override bool CanNavigateRefresh
        {
            get
            {
                if (IsBusy) return false;

                if (_currentEntry == null) return false;
                
                // we can always navigate trivially to 'refresh' here:
                return true;
            }
        }
        // ---------------------------------------------------------
        public override bool CanSortByDate { get { return true; } }

        // ---------------------------------------------------------
        // Re-navigate the current entry with new sortByDate value.
        public override void OnSortByDateChanged()
        {
            base.OnSortByDateChanged();
            Navigate("refresh");
        }

        // ---------------------------------------------------------
        public override string CurrentEntryLabel
        {
            get
            {
                if (IsBusy)
                    return "...";

                return _currentEntryPath;
            }
        }

        // ---------------------------------------------------------
        public override string StatusMessage
        {
            get
            {
                if (_errorState == null || _errorState == "")
                    return "";
                
                return _errorState;
            }
        }

        // ---------------------------------------------------------
        public string BookIdForSynologyDirEntry(SynologyDirEntry entry)
        {
            // return a string 'Book ID' which will be stored as a property in the Book
            return entry.BookIdForEntry(this.Label);
        }

        // ---------------------------------------------------------
        public List<Object> BookAttributesForSynologyDirEntry(SynologyDirEntry entry)
        {
            // return a list of name1, value1, name2, value2 etc, to be supplied to the BookCatalog for storage:
            return entry.GetBookAttributes(this.Label);
        }

        // ---------------------------------------------------------
        public override string GetSourceTypeName()
        {
            return SourceTypeName;
        }

        // ---------------------------------------------------------
        public override void Navigate(object navigateTarget, OnSuccessDelegate onSuccess, OnFailureDelegate onFailure)
        {
            SynologyDirEntry whereToDownload = null;
            if (navigateTarget == null)
            {
                // reload the current page
                whereToDownload = _currentEntry;
            }
            else if (navigateTarget is SynologyDirEntry)
            {
                whereToDownload = navigateTarget as SynologyDirEntry;
            }
            else if (navigateTarget is string
              && ((navigateTarget as string) == "back"
                  || (navigateTarget as string) == "up"
                  || (navigateTarget as string) == "home"
                  || (navigateTarget as string) == "stop"))
            {
                // navigating on buttons
                if ((navigateTarget as string) == "back")
                {
                    if (_backStack.Count > 0)
                    {
                        int i = _backStack.Count - 1;
                        SynologyDirEntry lastEntry = _backStack[i];
                        _backStack.RemoveAt(i);
                        // Clearing this makes the backstack check below skip the push, so the
                        // popped folder is not pushed straight back on.
                        _lastEntryNavigated = null;  // to avoid adding to the backstack during Navigate
                        whereToDownload = lastEntry;
                    }
                    else
                    {
                        // shouldn't get here because the back button is disabled in this case!
                        App.LogMessage("DEBUG: SynologyBookSource.Navigate: not navigating back: the backstack is empty.");
                        // Reloads the current folder so the callbacks still run and the UI leaves
                        // its busy state.
                        whereToDownload = _currentEntry;
                    }
                }
                else if ((navigateTarget as string) == "up")
                {
                    // Mirrors CanNavigateUp: an empty path or "/" has no parent to go to.
                    if (string.IsNullOrEmpty(_currentEntry.FullPath) || _currentEntry.FullPath == "/")
                    {
                        // shouldn't get here because the up button is disabled in this case!
                        App.LogMessage("DEBUG: SynologyBookSource.Navigate: not navigating up: there is no parent folder.");
                        whereToDownload = _currentEntry;
                    }
                    else
                    {
                        SynologyDirEntry parentEntry = _currentEntry.CreateParentEntry();
                        whereToDownload = parentEntry;
                    }
                }
                else if ((navigateTarget as string) == "home")
                {
                    // Home comes from the connector's root entry, not from the path this source
                    // was created with.
                    whereToDownload = SynologyConnector.GetRootDirEntry();
                }
                else // ((navigateTarget as string) == "stop")
                {
                    // Stop fails the navigation on purpose: the entries are cleared and onFailure
                    // shows the cancel text instead of a partial list.
                    _errorState = View.FredaView.GetLocalizedString("BookSource_NavigationCancelledText");
                    _entries.Clear();
                    // Marks the current folder as the last one shown, so the next navigation
                    // pushes it on the backstack.
                    _lastEntryNavigated = _currentEntry;
                    
                    DispatcherHelper.CheckRunOnNonUIThread(
                        delegate {
                            // The abort runs off the UI thread and targets the folder in
                            // _currentEntry, which is still the folder whose download is under
                            // way.
                            URICache.AbortSynologyFolderDownload(GetLabel(), _currentEntry.FullPath);
                        });

                    DispatcherHelper.CheckBeginInvokeOnUI(
                        delegate {
                            onFailure.Invoke(View.FredaView.GetLocalizedString("BookSource_NavigationCancelledText"));
                        });
                    return;
                }
            }
            else
            {
                // Any other target type or string ends up here; it is logged and reported through
                // onFailure so the caller always gets a callback.
                App.LogMessage("ERROR: SynologyBookSource.Navigate: invalid navigate target:" + (navigateTarget is null ? "<NULL>" : navigateTarget.ToString())); 
                
                string msg = "";
                {
                    String fmt = View.FredaView.GetLocalizedString("BookSource_StatusSynologyCouldntDownload_1");
                    // A translated format string with a bad placeholder would throw; "???" keeps
                    // the failure path going.
                    try { msg = String.Format(fmt, navigateTarget is null ? "null" : navigateTarget.ToString()); } catch (Exception) { msg = "???"; }
                }
                _errorState = msg;
                _entries.Clear();
                _lastEntryNavigated = _currentEntry;

                DispatcherHelper.CheckBeginInvokeOnUI(
                    delegate {
                        onFailure.Invoke(msg);
                    });
                return;
            }

            // The current entry and path change before the download, so a failed or stopped
            // download leaves the target folder as current.
            _currentEntry = whereToDownload;
            _currentEntryPath = whereToDownload.FullPath;

            // _lastEntryNavigated holds the folder shown before this call; it is null only on the
            // first navigation or right after "back" pops.
            if (_lastEntryNavigated != null && _lastEntryNavigated.FullPath != _currentEntryPath)
            {
                // only add this item to the backStack if we didn't just pop out of there:
                if ( _backStack.Count == 0
                  || _backStack.Last().FullPath != _lastEntryNavigated.FullPath )
                {
                    // add it to the stack
                    _backStack.Add(_lastEntryNavigated);
                }
            }

            // The download is wrapped in an action so both the signed-in and the just-signed-in
            // paths below start it the same way.
            Action doDownload
                = delegate {
                    URICache.DownloadFolderFromSynologyAsync(
                        this,
                        whereToDownload,
                        SortByDate,
                        delegate (List<SynologyDirEntry> dirEntries, string uriString) {
                            // the deviceFolderCallback delegate here is called in a thread of the cache, so queue
                            // any UI stuff from this callback to run on the UI:
                            if (dirEntries == null)
                            {
                                // A null list means the download failed, as opposed to an empty
                                // folder, which arrives as an empty list.
                                string msg = "";
                                {
                                    App.LogMessage("INFO: SynologyBookSource.Navigate: failed to download '" + whereToDownload.FullPath + "'.");
                                    String fmt = View.FredaView.GetLocalizedString("BookSource_StatusSynologyCouldntDownload_1");
                                    try { msg = String.Format(fmt, whereToDownload.Name); } catch (Exception) { msg = "???"; }
                                }
                                _errorState = msg;
                                _entries.Clear();
                                // The failed folder still becomes the last navigated one, so
                                // leaving it puts it on the backstack and "back" can retry it.
                                _lastEntryNavigated = whereToDownload;
                                DispatcherHelper.CheckBeginInvokeOnUI(
                                    delegate {
                                        onFailure.Invoke(msg);
                                    });
                                return;
                            }
                            // this hack makes sure that _currentEntryPath gets updated after we were potentially
                            // redirected:
                            _currentEntryPath = whereToDownload.FullPath;
                            _errorState = null;
                            _entries.Clear();
                            // These fields are set from the cache's thread, before onSuccess is
                            // queued on the UI, so the UI reads the new list when it rebuilds.
                            _entries.AddRange(dirEntries);
                            _lastEntryNavigated = whereToDownload;
                            // Only a successful download updates this time, which
                            // CreateStringFromSource writes out.
                            _lastDownloadTicks = DateTime.UtcNow.Ticks;
                            DispatcherHelper.CheckBeginInvokeOnUI(
                                delegate {
                                    onSuccess.Invoke();
                                });
                            // IsDownloaded is set after onSuccess has been queued, so entries can
                            // change state after the list first appears.
                            DispatcherHelper.RunAsyncOnUI(
                                delegate
                                {
                                    try
                                    {
                                        // update IsDownloaded for entries:
                                        foreach (SynologyDirEntry entry in dirEntries)
                                        {
                                            if (entry.IsBook)
                                            {
                                                string bookUri = entry.UriStringForEntry(GetLabel());

                                                // A book counts as downloaded if a local file exists
                                                // for its URI or the library already has a book with
                                                // the same URI.
                                                bool fileExistsForUri = URICache.LocalFileExistsForUri(bookUri);

                                                // even without a local file, a book with this URI in the library
                                                // counts as downloaded:
                                                if ( !fileExistsForUri
                                                  && ViewModel.MainViewModel.Instance.LibraryList.Any( b => b.BookURI == bookUri ))
                                                {
                                                    fileExistsForUri = true;
                                                }

                                                if ( !fileExistsForUri )
                                                {
                                                    entry.IsDownloaded = false;
                                                }
                                                else
                                                {
                                                    // success - green download icon on the dir entry:
                                                    entry.IsDownloaded = true;
                                                }
                                            }
                                        }
                                    } catch (Exception ex) {
                                        // don't let this prevent anything else from happening - just log to the console
                                        App.LogMessage("DEBUG: SynologyBookSource.Navigate: Exception while setting IsDownloaded for entries: ", ex);
                                    }
                                });   
                        });
                    };
                    
                DispatcherHelper.CheckRunOnNonUIThread(async () => {
                    // Sign-in status is checked again after signing in, because SignInAsync's own
                    // result is not used to tell success from failure.
                    if ( await SynologyConnector.SignInIsNeeded(this) )
                    {
                        await SynologyConnector.SignInAsync(this);
                        if (await SynologyConnector.SignInIsNeeded(this))
                        {
                            // failed to sign in - report the failure and bail
                            App.LogMessage("INFO: SynologyBookSource.Navigate: failed to sign in to download '" + whereToDownload.FullPath + "'.");
                            // Unlike the other failure paths this Format call has no try/catch, so
                            // a bad translated format string would throw here.
                            string msg = String.Format(View.FredaView.GetLocalizedString("BookSource_StatusSynologyCouldntDownload_1"), "(login)");
                            _errorState = msg;
                            _entries.Clear();
                            _lastEntryNavigated = whereToDownload;
                            DispatcherHelper.CheckBeginInvokeOnUI(
                                delegate {
                                    onFailure.Invoke(msg);
                                });
                        }
                        else
                        {
                            doDownload();
                        }
                    }
                    else
                    {
                        doDownload();
                    }
                });
        }
    }
}
