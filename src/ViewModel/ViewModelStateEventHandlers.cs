/*
 * Event argument types that carry plain data from view-model state changes to their handlers, plus
 * a sync log row type and an empty class. Each args constructor copies its parameters into public
 * fields without checks, so null ids or lists pass through as given. SyncLogEntry stamps itself
 * with the current UTC time when built and exposes itself, the shared MainViewModel and the
 * FredaView instance as properties.
 */
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;
public class BookmarkEventArgs : EventArgs
{
    public BookmarkEventArgs()
    {

    }
};

public class HighlightEventArgs : EventArgs
{
    public HighlightEventArgs()
    {

    }
};

public class PositionUpdateEventArgs : EventArgs
{
    public string bookId;
    public int chapter;
    public int word;
    /// <summary>
    /// Tells a handler whether the position came from Sync or from PaginationCompletion.
    /// </summary>
    public enum UpdateSource
    {
        Sync,
        PaginationCompletion
    };
    public UpdateSource updateSource;
    public long timeStamp;
    public PositionUpdateEventArgs(string _bookId, int _chapter, int _word, UpdateSource _updateSource, long _timeStamp)
    {
        bookId = _bookId;
        chapter = _chapter;
        word = _word;
        updateSource = _updateSource;
        timeStamp = _timeStamp;
    }
};

public class OpenFailedEventArgs : EventArgs
{
    public string bookId;
    public string failureCode;
    public OpenFailedEventArgs(string _bookId, string _failureCode)
    {
        bookId = _bookId;
        failureCode = _failureCode;
    }
}

public class OpenSucceededEventArgs : EventArgs
{
    public string bookId;
    public OpenSucceededEventArgs(string _bookId)
    {
        bookId = _bookId;
    }
}

public class OpenInterruptedEventArgs : EventArgs
{
    public string bookId;
    public OpenInterruptedEventArgs(string _bookId)
    {
        bookId = _bookId;
    }
}

public class BookAttributesExtractedEventArgs : EventArgs
{
    public string bookId;
    public bool syncToOtherDevices;
    /// <summary>
    /// Both lists are stored by reference, so later changes by the caller show through to handlers.
    /// </summary>
    public List<object> attributeUpdates;
    public List<string> newTags;
    public BookAttributesExtractedEventArgs(string _bookId, bool _syncToOtherDevices, List<object> _attributeUpdates, List<string> _newTags)
    {
        bookId = _bookId;
        syncToOtherDevices = _syncToOtherDevices;
        attributeUpdates = _attributeUpdates;
        newTags = _newTags;
    }
};

public class BookCoverImageFileMovedEventArgs : EventArgs
{
    public string bookId;
    public string pathToNewLocation;
    public BookCoverImageFileMovedEventArgs(string _bookId, string _pathToNewLocation)
    {
        bookId = _bookId;
        pathToNewLocation = _pathToNewLocation;
    }
}

public class UriCacheFilePurgedEventArgs : EventArgs
{
    public string filePath;
    public UriCacheFilePurgedEventArgs(string _filePath)
    {
        filePath = _filePath;
    }
}

public class SettingsChangedEventArgs : EventArgs
{
    /// <summary>
    /// Each change is a string paired with two object values, stored exactly as the caller built
    /// them.
    /// </summary>
    public List<Tuple<string, object, object>> changes;
    public SettingsChangedEventArgs(List<Tuple<string, object, object>> _changes)
    {
        changes = _changes;
    }
}

public class SyncLogEntry
{
    public SyncLogEntry(string _level, string _message)
    {
        // The time is fixed at construction and set as UTC. The H specifier gives hours 0–23 with
        // no leading zero, so 9:05:07 is written as "9:05:07", not "09:05:07".
        timeStamp = DateTime.UtcNow.ToString("yyyy-MM-dd H:mm:ss");
        level = _level;
        message = _message;
    }

    public string timeStamp
    {
        get;
        set;
    }
    public string level
    {
        get;
        set;
    }
    public string message
    {
        get;
        set;
    }
    /// <summary>
    /// Returns the entry itself, so the whole object can be reached through a property.
    /// </summary>
    public SyncLogEntry Self
    {
        get
        {
            return this;
        }
    }
    /// <summary>
    /// Reads the shared static instance on every access rather than keeping a copy per entry.
    /// </summary>
    public MainViewModel MainViewModelInstance
    {
        get
        {
            return Freda_Maui.ViewModel.MainViewModel.Instance;
        }
    }
    public View.FredaView ViewInstance
    {
        get
        {
            return View.FredaView.Instance;
        }
    }
};

/// <summary>
/// Has no fields or members beyond an empty constructor, so instances differ only by identity.
/// </summary>
public class ViewModelLock
{
    public ViewModelLock()
    {

    }
}
