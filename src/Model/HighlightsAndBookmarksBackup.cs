using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using Freda_Maui.Common;

namespace Freda_Maui.Model
{
	/// <summary>
	/// This class holds all bookmarks and highlights in a structure that's easy to save to/load from xml
	/// </summary>
	public class HighlightsAndBookmarksBackup 
	{ 
		/// <summary>
		/// Both lists start empty, so a backup with no entries still gives zero counts rather than
		/// null.
		/// </summary>
		public HighlightsAndBookmarksBackup()
		{
			BookmarkEntries = new List<BookmarkBackupEntry>();
			HighlightEntries = new List<HighlightBackupEntry>();
		}

		[XmlElement]
		public long CreatedAt { get; set; }
		[XmlElement]
		public string DeviceId { get; set; }
		[XmlElement]
		public List<BookmarkBackupEntry> BookmarkEntries { get; set; }
		[XmlElement]
		public List<HighlightBackupEntry> HighlightEntries { get; set; }


		/// <summary>
		/// Merges this HighlightsAndBookmarksfrom with the current database. Overwrites any existing bookmarks or highlights with the same book title and word/chapter references
		/// Prereq: the current database has been initialized and opened. Obj must have been filled with valid data.
		/// </summary>
		public async Task<bool> ApplyToDatabaseAsync(bool deleteBeforeLoad, Action<string> progressCallback, CancellationToken ct) 
		{
			try
			{
				// Cancellation is checked between steps only; a step already started runs to the
				// end.
				if (ct.IsCancellationRequested) return false;

				if (deleteBeforeLoad)
				{
					progressCallback("Deleting existing bookmarks and highlights");
					await BookmarksStore.DeleteAllBookmarksAndHighlightsAsync();
				}
				if (ct.IsCancellationRequested) return false;

				progressCallback("Merging " + BookmarkEntries.Count.ToString() + " bookmarks and " +  HighlightEntries.Count.ToString() + " highlights into the existing database entries");
				// Highlights are merged before bookmarks; a failure in the highlights stops the
				// run before any bookmark is touched, and earlier deletions are not undone.
				bool t = await BookmarksStore.MergeHighlightBackupEntriesAsync(HighlightEntries, progressCallback);
				if (t == false)
				{
					progressCallback("ERROR: Problem restoring highlights.");
					return false;
				}
				if (ct.IsCancellationRequested) return false;

				t = await BookmarksStore.MergeBookmarkBackupEntriesAsync(BookmarkEntries, progressCallback);
				if (t == false)
				{
					progressCallback("ERROR: Problem restoring bookmarks.");
					return false;
				}

				if (t == false) 
					return false; 
				return true;
			}
			catch (Exception e) { App.LogMessage("ERROR: HighlightsAndBookmarksBackup.ApplyToDatabase: exception ", e); return false; }
		}

		/// <summary>
		/// Attempts to load highlights and bookmarks from "/freda/save/bookmarks.xml" which should be created using the "HighlightsAndBookmarksBackup" class
		/// </summary>
		public async Task<bool> LoadFromOneDriveAsync(Action<string> progressCallback, CancellationToken ct)
		{
			try
			{
				if (ct.IsCancellationRequested) return false;
				// Sign-in is checked again after the attempt; if it is still needed, an
				// authentication exception is thrown and rethrown past both catch blocks so the
				// caller can react to it.
				if (await OneDriveConnector.SignInIsNeeded())
				{
					progressCallback("Connecting to OneDrive");
					await OneDriveConnector.SignInAsync(false);
				}
				if ((await OneDriveConnector.SignInIsNeeded()))
				{
					App.LogMessage("ERROR: HighlightsAndBookmarksBackup.LoadFromOneDriveAsync: failed to authenticate.");
					throw new OneDriveAuthenticationException();
				}
				if (ct.IsCancellationRequested) return false;
				// GetTempFileName creates an empty file; the finally block deletes it however the
				// load ends.
				string tempPath = System.IO.Path.GetTempFileName();
				try {
					string oneDrivePath = @"freda/save/bookmarks.xml";
					// Progress is reported in whole kilobytes, e.g. 5120 of 20480 bytes shows as
					// "5k/20k".
					if (await OneDriveConnector.DownloadFileByPathAsync(oneDrivePath, tempPath, (l1, l2) => { progressCallback((l1 / 1024).ToString() + "k/" + (l2 / 1024).ToString() + "k"); }, ct) == false)
						throw new Exception("HighlightsAndBookmarksBackup.LoadFromOneDriveAsync: Failed to fetch " + oneDrivePath + " from OneDrive");

					if (ct.IsCancellationRequested) return false;

					if (await LoadFromFilePathAsync(tempPath) == false)  
						return false;
					if (ct.IsCancellationRequested) return false;

					await FredaModel.FileDeleteIfExistsAsync(tempPath);
					if (ct.IsCancellationRequested) return false;

					return true;
				}
				catch (OneDriveAuthenticationException)
				{
					throw;
				}
				catch (Exception e2) 
				{ 
					App.LogMessage("DEBUG: HighlightsAndBookmarksBackup.LoadFromOneDriveAsync: backup file could not be downloaded", e2);
					return false; 
				}
				finally
				{
					FredaModel.FileDeleteIfExists(tempPath);
				}
			}
			catch (OneDriveAuthenticationException)
			{
				throw;
			}
			catch (Exception e) { App.LogMessage("ERROR: HighlightsAndBookmarksBackup.LoadFromOneDriveAsync: exception ", e); return false; }
		}
		/// <summary>
		/// Returns false if opening the file throws or its content is no backup; LoadFromStream
		/// logs its own errors without throwing.
		/// </summary>
		public async Task<bool> LoadFromFilePathAsync(string filePath)
		{
			try {
				using Stream stream = await FredaModel.OpenFileForReadAsync(filePath); // no point doing this async- the next line won't run until it returns
				return LoadFromStream(stream);
			}
			catch (Exception e) { App.LogMessage("ERROR: HighlightsAndBookmarksBackup.LoadFromFilePathAsync: exception ", e); return false; }
		}

		private bool LoadFromStream(System.IO.Stream stream)
		{
			// Lists are reset first so a failed read leaves empty lists, not entries from an
			// earlier load.
			BookmarkEntries = new();
			HighlightEntries = new();
			try
			{
                XmlSerializer serializer = new XmlSerializer(this.GetType());
				HighlightsAndBookmarksBackup bookmarksBackup = null;
                // We're using a StreamReader here to specify the Encoding. This is VERY IMPORTANT and avoids some obscure behaviour in the XmlSeriaizer with some platforms
                try
				{
                    // leaveOpen is true so the stream can be rewound and read again if UTF-8
                    // decoding fails.
                    using (TextReader reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
                    {
                        bookmarksBackup = (HighlightsAndBookmarksBackup)serializer.Deserialize(reader);
                        CreatedAt = bookmarksBackup.CreatedAt;
                        DeviceId = bookmarksBackup.DeviceId;
                        BookmarkEntries = bookmarksBackup.BookmarkEntries;
                        HighlightEntries = bookmarksBackup.HighlightEntries;
                    }
                }
				catch (Exception)
				{
					bookmarksBackup = null;
				}
				if (bookmarksBackup == null)
				{
					App.LogMessage("ERROR: HighlightsAndBookmarksBackup.LoadFromStream: exception was thrown when reading using UTF8 encoding - trying using default encoding.");
                    // Note that the default app encoding is UTF-8
                    if (stream.CanSeek)
                        stream.Position = 0;
                    bookmarksBackup = (HighlightsAndBookmarksBackup)serializer.Deserialize(stream);
                    CreatedAt = bookmarksBackup.CreatedAt;
                    DeviceId = bookmarksBackup.DeviceId;
                    BookmarkEntries = bookmarksBackup.BookmarkEntries;
                    HighlightEntries = bookmarksBackup.HighlightEntries;
                }
                return true;
            }
            catch (Exception e) { App.LogMessage("ERROR: HighlightsAndBookmarksBackup.LoadFromStream: exception ", e); return false; }
        }
    }

	/// <summary>OneDrive could not be signed in to.</summary>
	public class OneDriveAuthenticationException : Exception
	{
	}
}
