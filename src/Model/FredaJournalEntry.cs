namespace Freda_Maui.Model;

/// <summary>
/// One change to the library, its books, sources or settings, as the journal and backups keep it:
/// the action, whether other devices should replay it, when it happened and its string arguments
/// (the layout of each action's arguments is fixed by the code that writes it).
/// </summary>
public class FredaJournalEntry
{
	public enum ActionType
	{
		AddBook, AssignBookAttributes, AddBookTags, RemoveBookTags, LoadBook, OpenBook, DownloadBook, DeleteBook,
		ChangeCoverImage, ChangePosition, AddBookmark, EditBookmark, DeleteBookmark, AddHighlight, EditHighlight,
		DeleteHighlight, AddSource, DeleteSource, MoveSourceUp, MoveSourceDown, ApplySettings, SavePreset,
		DeletePreset, SetPresetOrder
	}

	public ActionType actionType;
	public bool syncToOtherDevices;
	public DateTime timeStamp;
	public List<string> args;

	public FredaJournalEntry(ActionType type, bool syncToOtherDevices, params string[] args)
		: this(type, syncToOtherDevices, new List<string>(args))
	{
	}

	public FredaJournalEntry(ActionType type, bool syncToOtherDevices, List<string> args, DateTime timeStamp = default)
	{
		actionType = type;
		this.syncToOtherDevices = syncToOtherDevices;
		this.args = new List<string>(args.Select(a => a ?? ""));
		this.timeStamp = timeStamp == default ? DateTime.UtcNow : timeStamp;
	}

	/// <summary>Writes the action, flag, UTC ticks, argument count and arguments.</summary>
	public void Write(BinaryWriter w)
	{
		w.Write((int)actionType);
		w.Write(syncToOtherDevices);
		w.Write(timeStamp.ToUniversalTime().Ticks);
		w.Write(args.Count);
		foreach (string a in args)
		{
			w.Write(a);
		}
	}

	/// <summary>Reads back exactly what Write wrote.</summary>
	public static FredaJournalEntry Read(BinaryReader r)
	{
		var type = (ActionType)r.ReadInt32();
		bool sync = r.ReadBoolean();
		var time = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
		int n = r.ReadInt32();
		var args = new List<string>(n);
		for (int i = 0; i < n; i++)
		{
			args.Add(r.ReadString());
		}
		return new FredaJournalEntry(type, sync, args, time);
	}
}
