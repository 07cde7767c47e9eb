using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model
{
    /// <summary>
    /// Opens a book: reads its container into FredaModel.Book, then loads every chapter into words, labels,
    /// sections and an element tree, from the word cache when it was made under the same settings.
    /// </summary>
    public static class BookLoader
    {
        public static string? currentBookId;
        public static BookViewModel? currentBook;

        static string _wordsKey = "";
        static readonly object _OpenLock = new object();

        /// <summary>Runs on a worker thread. The chapter at startAt is loaded first, then the others in order. False when the book cannot be opened.</summary>
        public static bool OpenBook(BookViewModel bvm, WordRef startAt, bool userAction)
        {
            lock (_OpenLock)
            {
                FredaBook book;
                try
                {
                    string file = FredaModel.GetLocalBookFileForBook(bvm);
                    if (string.IsNullOrEmpty(file) || !FredaModel.FileExists(file))
                        throw new System.IO.FileNotFoundException("book file not found: " + file);
                    FredaModel.CloseBook();
                    _wordsKey = MakeWordsKey();
                    book = new FredaBook(bvm.BookId, file);
                    if (string.IsNullOrEmpty(bvm.Language) && book.language != "") bvm.Language = book.language;
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: BookLoader.OpenBook: book " + bvm?.BookId + " cannot be opened: ", ex);
                    return false;
                }
                FredaModel.Book = book;
                if (MainViewModel.Instance is { } vm && vm != _SettingsWatched)
                {
                    vm.SettingsChanged += (s, e) => OnSettingsChanged();
                    _SettingsWatched = vm;
                }
                currentBookId = bvm.BookId;
                currentBook = bvm;
                // The open book's bookmarks and highlights come from the store
                DispatcherHelper.CheckBeginInvokeOnUI(() => BookmarksStore.LoadStoredMarks(MainViewModel.Instance, bvm.BookId));
                App.LogMessage("INFO: BookLoader.OpenBook: " + bvm.BookId + " has " + book.chapters.Count + " chapters");
                int first = startAt != null && startAt.c >= 0 && startAt.c < book.chapters.Count ? startAt.c : 0;
                foreach (int ch in new[] { first }.Concat(Enumerable.Range(0, book.chapters.Count).Where(c => c != first)))
                {
                    if (FredaModel.Book != book) return true;
                    LoadChapter(book, bvm, ch);
                    RequestPagination();
                }
                return true;
            }
        }

        /// <summary>The open book is paginated anew, or opened again at its position when its words no longer fit the settings.</summary>
        static void OnSettingsChanged()
        {
            var bvm = currentBook;
            if (FredaModel.Book == null || bvm == null || !SettingsChangeInvalidatesChapterLoad(0)) { RequestPagination(); return; }
            App.LogMessage("INFO: BookLoader: the settings change how words are made; opening " + bvm.BookId + " again");
            DispatcherHelper.RunOnNewThread(() =>
            {
                // Under the open lock, so a book opened meanwhile is not replaced by this one.
                lock (_OpenLock)
                {
                    if (currentBook == bvm && FredaModel.Book != null && SettingsChangeInvalidatesChapterLoad(0))
                        OpenBook(bvm, new WordRef(bvm.CurrentPositionChapter, bvm.CurrentPositionWord), false);
                }
            });
        }

        static void LoadChapter(FredaBook book, BookViewModel bvm, int ch)
        {
            lock (book.chapterLocks[ch])
            {
                var rr = book.chapters[ch].renderResult;
                try
                {
                    var words = WordCache.GetCacheFile(bvm.BookId, ch);
                    if (words.NumWordRows() > 0 && rr.LoadParseResults(_wordsKey, words))
                    {
                        book.chapters[ch].tableOfSections = FredaBook.LoadTableOfSections(bvm.BookId, _wordsKey, ch);
                        rr.renderProgress = RenderResult.RenderProgress.Loaded;
                        App.LogMessage("DEBUG: BookLoader: chapter " + ch + " read from the word cache");
                        return;
                    }
                    rr.renderProgress = book.LoadChapter(ch, bvm) ? RenderResult.RenderProgress.Loaded : RenderResult.RenderProgress.LoadFailed;
                }
                catch (SettingsStaleException)
                {
                    App.LogMessage("INFO: BookLoader: chapter " + ch + " load abandoned after a settings change");
                    rr.renderProgress = RenderResult.RenderProgress.NotLoaded;
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: BookLoader: chapter " + ch + " failed to load: ", ex);
                    rr.renderProgress = RenderResult.RenderProgress.LoadFailed;
                }
            }
        }

        /// <summary>The value of a setting; the book's own preset is taken by the view model when it applies it.</summary>
        public static object GetSettingValue(string name, bool bookStyle)
        {
            return MainViewModel.Instance?.GetSettingValue(name) ?? (Setting.Catalogue.TryGetValue(name, out var setting) ? setting.defaultValue : null);
        }

        /// <summary>The settings that change how words are made, as a key safe in file names.</summary>
        static string MakeWordsKey()
        {
            string s = string.Join("|", new[] { "logogrammode", "textdirection", "encoding", "hyphenationrules" }.Select(n => Setting.SettingValueToKey(GetSettingValue(n, true), n)));
            return "K" + ((uint)FredaModel.GetHashCodeForString(s)).ToString("X8");
        }

        public static string WORDS_KEY(string bookId, int ch) => _wordsKey == "" ? (_wordsKey = MakeWordsKey()) : _wordsKey;

        /// <summary>True when the words being made for the chapter no longer fit the settings, or the book was closed.</summary>
        public static bool SettingsChangeInvalidatesChapterLoad(int ch) => FredaModel.Book == null || MakeWordsKey() != _wordsKey;

        /// <summary>True while the chapter has no pages for the current settings and screen; starts the paginator then.</summary>
        public static bool ChapterNeedsPaginating(string bookId, int ch)
        {
            var b = FredaModel.Book;
            if (b == null || b.loadedBookId != bookId || ch < 0 || ch >= b.chapters.Count) return false;
            bool needed = NeedsPaginating(b, ch, CurrentLayoutParameters().Key);
            if (needed) RequestPagination();
            return needed;
        }

        static bool NeedsPaginating(FredaBook b, int ch, string key)
        {
            var rr = b.chapters[ch].renderResult;
            return rr != null && (rr.renderProgress == RenderResult.RenderProgress.Loaded || rr.renderProgress == RenderResult.RenderProgress.Paginating ||
                (rr.renderProgress is RenderResult.RenderProgress.Paginated or RenderResult.RenderProgress.PaginateFailed && rr.paginationKey != key));
        }

        static MainViewModel? _SettingsWatched;
        static int _ScreenWidth, _ScreenHeight;
        static bool _Paginating, _PaginateAgain;
        static readonly object _PaginateLock = new object();

        /// <summary>The reader's canvas in surface pixels; the book is paginated anew for a new size.</summary>
        public static void SetScreenSize(int widthSkiaPixels, int heightSkiaPixels)
        {
            if (widthSkiaPixels == _ScreenWidth && heightSkiaPixels == _ScreenHeight) return;
            (_ScreenWidth, _ScreenHeight) = (widthSkiaPixels, heightSkiaPixels);
            RequestPagination();
        }

        /// <summary>The page (the canvas, else the display) and the text settings that pagination follows.</summary>
        public static LayoutParameters CurrentLayoutParameters()
        {
            float md = FredaView.Instance?.MainDisplayDensity is float d && d > 0 ? d : 1;
            var di = DeviceDisplay.Current.MainDisplayInfo;
            float w = (_ScreenWidth > 0 ? _ScreenWidth : (float)di.Width) / md, h = (_ScreenHeight > 0 ? _ScreenHeight : (float)di.Height) / md;
            T S<T>(string name, T otherwise) => GetSettingValue(name, true) is T v ? v : otherwise;
            var lp = new LayoutParameters { width = w, height = h };
            (lp.padTop, lp.padBottom, lp.padLeft, lp.padRight, lp.padBetween) = (S("pagepaddingtop", 16), S("pagepaddingbottom", 16), S("pagepaddingleft", 16), S("pagepaddingright", 16), S("pagepaddingbetweencolumns", 24));
            lp.columns = Math.Max(1, S(h >= w ? "textcolumnsportrait" : "textcolumnslandscape", 1));
            (lp.fontName, lp.alignment, lp.indentFirstLine, lp.lineBreakAfterPara) = (S("fontname", lp.fontName), S("alignment", lp.alignment), S("indentfirstline", lp.indentFirstLine), S("linebreakafterpara", lp.lineBreakAfterPara));
            (lp.fontSize, lp.lineSpacing, lp.wordSpacing) = (S("fontsize", 18), S("linespacing", 120) / 100f, S("wordspacing", 100) / 100f);
            (lp.hyphenate, lp.forceBold) = (S("hyphenate", true), S("forceboldtext", false));
            lp.simplification = S("cssrenderingmode", "Full") == "Full" ? LayoutSimplification.DontSimplify : LayoutSimplification.Simplified;
            lp.footer = S("pagenumberstyle", Setting.PageNumberStyle.ChapterAndPage) != Setting.PageNumberStyle.None ? 2 * lp.fontSize : 0;
            return lp;
        }

        /// <summary>Paginates, on a worker thread, the open book's chapters that need it; a request while it runs makes it run again.</summary>
        public static void RequestPagination()
        {
            lock (_PaginateLock)
            {
                if (_Paginating) { _PaginateAgain = true; return; }
                _Paginating = true;
            }
            System.Threading.Tasks.Task.Run(() =>
            {
                do
                {
                    lock (_PaginateLock) _PaginateAgain = false;
                    PaginateChapters();
                }
                while (Again());
            });
        }

        static bool Again()
        {
            lock (_PaginateLock) return _PaginateAgain || (_Paginating = false);
        }

        /// <summary>One chapter at a time, under its lock, from the reader's chapter on.</summary>
        static void PaginateChapters()
        {
            var b = FredaModel.Book;
            if (b == null) return;
            var lp = CurrentLayoutParameters();
            int n = b.chapters.Count, first = currentBook?.CurrentPositionChapter is int c && c >= 0 && c < n ? c : 0;
            foreach (int ch in Enumerable.Range(0, n).Select(i => (i + first) % n))
            {
                if (FredaModel.Book != b || _PaginateAgain) return;
                if (!NeedsPaginating(b, ch, lp.Key)) continue;
                lock (b.chapterLocks[ch])
                {
                    var rr = b.chapters[ch].renderResult;
                    if (!NeedsPaginating(b, ch, lp.Key)) continue;
                    rr.renderProgress = RenderResult.RenderProgress.Paginating;
                    if (!b.PaginateChapter(ch, lp))
                        (rr.renderProgress, rr.paginationKey) = (RenderResult.RenderProgress.PaginateFailed, lp.Key);
                }
            }
        }

        /// <summary>Finds the words (or runs of words) that match the text, case-insensitively, in every loaded chapter.</summary>
        public static void StartSearch(string text)
        {
            var b = FredaModel.Book;
            if (b == null) return;
            string[] target = (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(t => t.ToLowerInvariant()).ToArray();
            var found = new List<WordRef>();
            var hits = new List<FoundTextEventArgs>();
            for (int ch = 0; target.Length > 0 && ch < b.chapters.Count; ch++)
            {
                var f = WordCache.GetCacheFile(b.loadedBookId, ch);
                var rows = Enumerable.Range(0, f.NumWordRows()).Select(i => f.GetWordRow(i)).ToList();
                // Whole words, as the selection joins them (WordAt): a wordlet with no space before it is part of the word before
                var parts = new List<List<WordRow>>();
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i].isImage) continue;
                    else if (rows[i].noSpaceBefore && i > 0 && !rows[i - 1].isImage) parts[^1].Add(rows[i]);
                    else parts.Add(new List<WordRow> { rows[i] });
                var words = parts.Select(p => (first: p[0], s: string.Concat(p.Select(w => w.s)), all: p)).ToList();
                for (int i = 0; i + target.Length <= words.Count; i++)
                    if (Enumerable.Range(0, target.Length).All(k => words[i + k].s.ToLowerInvariant().Contains(target[k])))
                    {
                        found.AddRange(words.Skip(i).Take(target.Length).SelectMany(w => w.all).Select(w => new WordRef(ch, w.indexInList)));
                        // The hit in its context: up to five words each side
                        string before = string.Join(" ", words.Skip(Math.Max(0, i - 5)).Take(Math.Min(i, 5)).Select(w => w.s)), hit = string.Join(" ", words.Skip(i).Take(target.Length).Select(w => w.s));
                        int start = before.Length + (before.Length > 0 ? 1 : 0);
                        hits.Add(new FoundTextEventArgs(new WordRef(ch, words[i].first.indexInList), (before + " " + hit + " " + string.Join(" ", words.Skip(i + target.Length).Take(5).Select(w => w.s))).Trim(), start, start + hit.Length));
                    }
            }
            lock (b.foundText)
            {
                b.foundText.Clear();
                b.foundText.AddRange(found);
            }
            foreach (var hit in hits) FoundText?.Invoke(null, hit);
            FindTextCompleted?.Invoke(null, new FindTextCompletedEventArgs(false));
        }

        /// <summary>Each hit of a search, in book order, then the search's end.</summary>
        public static event EventHandler<FoundTextEventArgs>? FoundText;
        public static event EventHandler<FindTextCompletedEventArgs>? FindTextCompleted;
    }
}
