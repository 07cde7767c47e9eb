/*
 * Holds the bindable state shared by catalog entries. Subclasses supply the thumbnail, title,
 * author, file type and folder flag. The base turns the file type into a stacked label and keeps
 * four flags that raise change notifications. It also exposes the global view model, the view and
 * the entry itself as properties.
 */
using Microsoft.Maui.Controls;


using Freda_Maui.Common;
using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model
{
	/// <summary>
	/// Abstract base class for a catalog entry, either from BookSourceCatalog or ReaderSourceCatalog
	/// </summary>
	public abstract class SourceCatalogEntry : BindableBase
	{
		/// <summary>
		/// Backing fields for the four flag properties below; they start false and only their
		/// setters change them.
		/// </summary>
		private bool _isSelected, _isSelectable, _uiActionIsDisabled, _isDownloaded;

		/// <summary />
		public MainViewModel MainViewModelInstance
		{
			get
			{
				// Reads the static instance on every get rather than storing it per entry.
				return MainViewModel.Instance;
			}
		}

		/// <summary />
		public FredaView ViewInstance
		{
			get
			{
				return FredaView.Instance;
			}
		}

		/// <summary />
		public abstract ImageSource ThumbnailImageSource { get; }

		/// <summary />
		public abstract string Title { get; }
		/// <summary />
		public abstract string Author { get; }
		/// <summary />
		public SourceCatalogEntry Self
		{
			get
			{
				return this;
			}
		}
		/// <summary />
		protected abstract string GetFileType ();
		/// <summary />
		public abstract bool GetIsFolder ();
		/// <summary />
		public string FileTypeLabel
		{
			get
			{
				// GetFileType must not return null, because Length is read without a check.
				string fType = GetFileType ();
				// Keeps at most four characters, so "html5" becomes "html".
				if ( fType.Length > 4 )
					fType = fType.Substring ( 0, 4 );

				string labelText = "";
				// Puts a newline between characters but not after the last one, so "epub" yields
				// "e\np\nu\nb", one letter per line; an empty type yields "".
				for ( int i = 0; i < fType.Length; i++ )
				{
					labelText += fType[i];
					if ( i != fType.Length - 1 )
						labelText += "\n";
				}

				return labelText;
			}
		}
		/// <summary />
		public bool IsFolderEntry
		{
			get
			{
				return GetIsFolder ();
			}
		}
		/// <summary />
		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				// Notifies only on an actual change, so assigning the current value raises no
				// PropertyChanged; the other three setters follow the same pattern.
				if ( _isSelected != value )
				{
					_isSelected = value;
					OnPropertyChanged ( "IsSelected" );
				}
			}
		}
		/// <summary />
		public bool IsSelectable
		{
			get
			{
				return _isSelectable;
			}
			set
			{
				if ( _isSelectable != value )
				{
					_isSelectable = value;
					OnPropertyChanged ( "IsSelectable" );
				}
			}
		}
		/// <summary />
		public bool UiActionIsDisabled
		{
			get
			{
				return _uiActionIsDisabled;
			}
			set
			{
				if ( _uiActionIsDisabled != value )
				{
					_uiActionIsDisabled = value;
					OnPropertyChanged ( "UiActionIsDisabled" );
				}
			}
		}
		/// <summary />
		public bool IsDownloaded
		{
			get
			{
				return _isDownloaded;
			}
			set
			{
				if ( _isDownloaded != value )
				{
					_isDownloaded = value;
					OnPropertyChanged ( "IsDownloaded" );
				}
			}
		}
	}
}
