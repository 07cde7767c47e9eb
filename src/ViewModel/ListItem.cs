/*
 * Defines the items shown in the library list. An abstract base holds the selected, selectable and
 * disabled-action flags, and each flag raises a change notification only when its value actually
 * changes. A group header item, whose label doubles as its automation text, derives from it.
 */
using SkiaSharp;
using Freda_Maui.Common;
using Microsoft.Maui.Graphics;
using Freda_Maui.View;

namespace Freda_Maui.ViewModel;

public abstract class LibraryListItem : BindableBase
{
	protected bool _isSelected;
	protected bool _isSelectable;   // does clicking on this in library "select" this?
	protected bool _uiActionIsDisabled;  // A download or other action (E.g. upload) is disabled for this item; can block clicking on it, etc.

	public abstract bool IsGroupHeader { get; }
	public virtual string? GroupHeaderLabel { get; set; }
	public virtual string? Author { get; set; }
	public virtual string? BookId { get; set; }
	public virtual string? BookTitle { get; set; }
	public virtual string? Metadata { get; set; }   // E.g., "3.54MB Jan 5 2023"
	public virtual string? ProgressMessage { get; } // E.g., "NEW!"  "READ"  "BOOKMARKED"
	public virtual string? Series { get; set; }
	public virtual int SeriesNumber { get; set; }
	public virtual string? TagsAsString { get; }
	public virtual ImageSource? CoverImageSource { get; }

	public bool IsSelected 
	{ 
	    get => _isSelected; 
	    set 
	    {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }
	public bool IsSelectable 
	{ 
	    get => _isSelectable;
	    set 
	    {
            if (_isSelectable != value)
            {
                _isSelectable = value;
                OnPropertyChanged();
            }
        }
    }
	public bool UiActionIsDisabled
	{
		get => _uiActionIsDisabled;
		set
		{
			if (_uiActionIsDisabled != value)
			{
				_uiActionIsDisabled = value;
				OnPropertyChanged();
			}
		}
	}
		
	public abstract string AutomationText { get; }

	/// <summary>
	/// Returns the item itself, so a binding can pass the whole item to a command or converter.
	/// </summary>
	public LibraryListItem Self { get => this; }
	/// <summary>
	/// Shared instances exposed here so item templates can bind to them through the item.
	/// </summary>
	public MainViewModel MainViewModelInstance { get => MainViewModel.Instance!; }
	public Freda_Maui.View.FredaView ViewInstance { get => Freda_Maui.View.FredaView.Instance; }
}

public class LibraryGroupHeader : LibraryListItem
{
	public override bool IsGroupHeader => true;
	public override string AutomationText => GroupHeaderLabel!;

	private string? _groupHeaderLabel;
	public override string? GroupHeaderLabel 
	{
		get => _groupHeaderLabel;
		set
		{
			if ( _groupHeaderLabel != value)
			{
                // Null and an empty label count as the same value, so switching between them
                // stores the new value but raises no notification. For example, a header built
                // with "" and then set to null stays silent, while a change from "" to "Fiction"
                // notifies both GroupHeaderLabel and AutomationText.
                bool SuppressPropertyUpdates = false;
                if (value == null && _groupHeaderLabel == "")
                    SuppressPropertyUpdates = true;
                if (value == "" && _groupHeaderLabel == null)
                    SuppressPropertyUpdates = true;

                _groupHeaderLabel = value;
                if (SuppressPropertyUpdates == false)  // trigger the listener only if it's a "real" update; the Library Sorter adds/removes group headers often
                {
                    OnPropertyChanged();
    				// AutomationText is taken from the label, so it is reported as changed too.
    				OnPropertyChanged("AutomationText");
                }
			}
		}
	}

	/// <summary>
	/// Sets the backing fields directly, so construction raises no change notifications; a new
	/// header starts unselectable and unselected.
	/// </summary>
	public LibraryGroupHeader(string groupHeaderLabel)
	{
		_groupHeaderLabel = groupHeaderLabel;
		_isSelectable = false;
		_isSelected = false;
		_uiActionIsDisabled = false;
	}
}
