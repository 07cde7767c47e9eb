/*
 * Caches the word list of one chapter of a book, for one settings key, in up to three files in the
 * book's temp folder: an index file of fixed ten-byte rows, a string file of length-prefixed UTF-8
 * texts, and a label file. LoadFromDisc rebuilds WordRow and LabelRow lists from those files, and
 * ClearRowsAndDeleteFile removes them. SaveToDisc writes the files under Guid-suffixed temporary
 * names, then renames them while holding a static lock shared by every instance. Static lists
 * remember which files exist, which don't, and how many rows a file written in this process holds,
 * so existence checks can often skip the file system. WriteByteBuffer batches the single-byte
 * writes of a save.
 */
using Freda_Maui.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Freda_Maui.Model
{
    public class WordCacheFile
    {
        /// <summary>
        /// _existsOnDisc is set here from WordsExist; while it is true, SaveToDisc writes nothing.
        /// The rows start empty until LoadFromDisc or AddWordRow fills them.
        /// </summary>
        public WordCacheFile(string bookId, int chapter, string settingsKey)
        {
            _id = bookId;
            _chapter = chapter;
            _key = settingsKey;

            _wordRows = new List<WordRow>();
            _labelRows = new List<LabelRow>();

            _existsOnDisc = WordsExist(bookId, chapter, settingsKey);

        }

        /// <summary>
        /// Guards the two static caches below and the rename step of SaveToDisc, across all
        /// instances and threads.
        /// </summary>
        static FredaStore.FredaStoreLock _Lock = new FredaStore.FredaStoreLock();
        /// <summary>
        /// Full paths known to be absent. A path listed here makes Exists return false without
        /// asking the file system.
        /// </summary>
        static List<string> _DoesntExistList = new List<string>();
        /// <summary>
        /// Full paths known to exist, mapped to the row count this process last wrote for them. The
        /// count is 0 when the file was only found on disc by Exists or NumRowsInWordsFile.
        /// </summary>
        static Dictionary<string, int> _ExistsList = new Dictionary<string, int>();
        string _id;
        int _chapter;
        string _key;
        bool _existsOnDisc;
        List<WordRow> _wordRows;
        List<LabelRow> _labelRows;

        public override string ToString()
        {
            return "WordCache[" + _id + "," + _chapter + "," + _key + "]";
        }
        /// <summary>
        /// Replaces the in-memory rows with the file contents. Any exception is logged, and
        /// whatever rows were read before it stay in the lists.
        /// </summary>
        public void LoadFromDisc()
        {
            // Names follow "WdCh5_" + key + "_" + chapter plus a suffix; key "abc" and chapter 7
            // give "WdCh5_abc_7_I.dat", "_S.dat" and "_L.dat".
            String wordIndexFilename = Path.Combine(App.BookTempFolder(_id), "WdCh5_" + _key + "_" + _chapter + "_I.dat");
            String wordStringFilename = Path.Combine(App.BookTempFolder(_id), "WdCh5_" + _key + "_" + _chapter + "_S.dat");
            String wordLabelFilename = Path.Combine(App.BookTempFolder(_id), "WdCh5_" + _key + "_" + _chapter + "_L.dat");

            Stream wordIndexFile = null;
            Stream wordStringFile = null;
            Stream wordLabelFile = null;
            BinaryReader wordLabelFileBinaryReader = null;

            try
            {
                // Emptying first means a reload replaces the rows rather than appending to them.
                if (_wordRows != null)
                {
                    _wordRows.Clear();
                }
                else
                {
                    _wordRows = new List<WordRow>();
                }
                if (_labelRows != null)
                {
                    _labelRows.Clear();
                }
                else
                {
                    _labelRows = new List<LabelRow>();
                }

                wordIndexFile = FredaModel.OpenFileForRead(wordIndexFilename);

                wordIndexFile.Seek(0, SeekOrigin.End);
                // Each index row is ten bytes: four for the text offset, four for the alt-text
                // offset and two for the flags. A 250-byte file therefore holds 25 rows.
                long numWordRows = wordIndexFile.Position / 10;

                // An empty index file is deleted together with its companion files. This cache is
                // left with no rows and marked as not on disc.
                if (numWordRows == 0)
                {
                    wordIndexFile.Dispose();
                    wordIndexFile = null;
                    App.LogMessage("DEBUG: WordCacheFile.LoadFromDisc has found an empty word file - deleting it.");
                    ClearRowsAndDeleteFile();
                    return;
                }
                else
                {
                    wordIndexFile.Seek(0, SeekOrigin.Begin);
                }

                for (int i = 0; i < numWordRows; i++)
                {
                    WordRow wr = new WordRow();

                    // The four bytes are big-endian, highest first, so 00 00 01 2C reads as 300.
                    // The four 0xFF bytes written for a row with no alt text shift into
                    // 0xFFFFFFFF, which as an int is -1, the value tested further down.
                    int seekPosS = 0;
                    seekPosS |= wordIndexFile.ReadByte();
                    seekPosS <<= 8;
                    seekPosS |= wordIndexFile.ReadByte();
                    seekPosS <<= 8;
                    seekPosS |= wordIndexFile.ReadByte();
                    seekPosS <<= 8;
                    seekPosS |= wordIndexFile.ReadByte();

                    int seekPosA = 0;
                    seekPosA |= wordIndexFile.ReadByte();
                    seekPosA <<= 8;
                    seekPosA |= wordIndexFile.ReadByte();
                    seekPosA <<= 8;
                    seekPosA |= wordIndexFile.ReadByte();
                    seekPosA <<= 8;
                    seekPosA |= wordIndexFile.ReadByte();

                    // The two flag bytes are big-endian as well, matching the order WriteWordRow
                    // writes them.
                    UInt16 flags = 0;
                    flags |= (UInt16)wordIndexFile.ReadByte();
                    flags <<= 8;
                    flags |= (UInt16)wordIndexFile.ReadByte();

                    wr._seekPosS = seekPosS;
                    wr._seekPosA = seekPosA;
                    wr.flags = flags;

                    wr.indexInList = _wordRows.Count;
                    _wordRows.Add(wr);
                }

                // The string file is read straight through in row order rather than by seeking to
                // the stored offsets. This works because WriteWordRow writes each row's text, then
                // its alt text if any, in that same order.
                wordStringFile = FredaModel.OpenFileForRead(wordStringFilename);

                for (int i = 0; i < numWordRows; i++)
                {
                    UInt16 stringLength = 0;
                    stringLength |= (UInt16)wordStringFile.ReadByte();
                    stringLength <<= 8;
                    stringLength |= (UInt16)wordStringFile.ReadByte();
                    // A zero length stands for a row with no text. Its bytes stay null, which the
                    // s property reads back as "".
                    if (stringLength == 0)
                    {
                        _wordRows[i].SetSFromByteArray(null);
                    }
                    else
                    {
                        byte[] bytes = new byte[stringLength];
                        for (int j = 0; j < (int)stringLength; j++)
                        {
                            bytes[j] = (byte)wordStringFile.ReadByte();
                        }
                        _wordRows[i].SetSFromByteArray(bytes);
                    }

                    // Alt text follows only when the index row held an offset; the -1 marker means
                    // none was written, so no length is read.
                    if (_wordRows[i]._seekPosA != -1)
                    {
                        UInt16 stringLength2 = 0;
                        stringLength2 |= (UInt16)wordStringFile.ReadByte();
                        stringLength2 <<= 8;
                        stringLength2 |= (UInt16)wordStringFile.ReadByte();
                        byte[] bytes = new byte[stringLength2];
                        for (int j = 0; j < (int)stringLength2; j++)
                        {
                            bytes[j] = (byte)wordStringFile.ReadByte();
                        }
                        _wordRows[i].SetAFromByteArray(bytes);
                    }
                    else
                    {
                        _wordRows[i].a = null;
                    }
                }

                _labelRows = new List<LabelRow>();

                // Labels are optional, and this checks the file system directly rather than the
                // static caches. With no label file the list stays empty.
                if (FredaModel.FileExists(wordLabelFilename))
                {
                    wordLabelFile = FredaModel.OpenFileForRead(wordLabelFilename);
                    wordLabelFileBinaryReader = new BinaryReader(wordLabelFile, Encoding.Unicode);
                    // The layout is a count, then for each label its chapter, word and a
                    // length-prefixed UTF-16 id, mirroring SaveToDisc.
                    int numLabelRows = wordLabelFileBinaryReader.ReadInt32();
                    for (int i = 0; i < numLabelRows; i++)
                    {
                        int chapter = wordLabelFileBinaryReader.ReadInt32();
                        int word = wordLabelFileBinaryReader.ReadInt32();
                        String id = wordLabelFileBinaryReader.ReadString();
                        LabelRow lr = new LabelRow();
                        lr.chapter = chapter;
                        lr.word = word;
                        lr.id = id;
                        _labelRows.Add(lr);
                    }
                }

            }
            catch (Exception ex)
            {
                App.LogMessage("DEBUG: WordCacheFile.LoadFromDisc: exception:",ex);
            }
            finally
            {
                // Closes whichever files were opened, even when reading stopped partway, and
                // disposes the reader before its stream.
                if (wordIndexFile != null)
                {
                    wordIndexFile.Dispose();
                }
                if (wordStringFile != null)
                {
                    wordStringFile.Dispose();
                }
                if (wordLabelFileBinaryReader != null)
                {
                    wordLabelFileBinaryReader.Dispose();
                }
                if (wordLabelFile != null)
                {
                    wordLabelFile.Dispose();
                }
            }
        }
        /// <summary>
        /// Writes only when the cache is not known to be on disc. After a successful save, or when
        /// the files existed at construction, this method does nothing until ClearRowsAndDeleteFile
        /// resets _existsOnDisc.
        /// </summary>
        public void SaveToDisc()
        {
            // Never write a cache file with nothing in it.

            if (NumWordRows() == 0)
            {
                App.LogMessage("DEBUG: WordCacheFile.SaveToDisc is refusing to write an empty word file.");
                return;
            }

            if (!_existsOnDisc)
            {
                String wordIndexFilenameShort = "WdCh5_" + _key + "_" + _chapter + "_I.dat";
                String wordStringFilenameShort = "WdCh5_" + _key + "_" + _chapter + "_S.dat";
                String wordLabelFilenameShort = "WdCh5_" + _key + "_" + _chapter + "_L.dat";

                String wordIndexFilename = Path.Combine(App.BookTempFolder(_id), wordIndexFilenameShort);
                String wordStringFilename = Path.Combine(App.BookTempFolder(_id), wordStringFilenameShort);
                String wordLabelFilename = Path.Combine(App.BookTempFolder(_id), wordLabelFilenameShort);

                Stream wordIndexFile = null;
                Stream wordStringFile = null;
                Stream wordLabelFileStream = null;
                BinaryWriter wordLabelFile = null;

                // The Guid suffix gives each save its own temporary names, so saves of the same
                // chapter running at once do not write into each other's files before the rename.
                string guidSuffix = "-" + Guid.NewGuid().ToString("N");
                bool failed = false;

                try
                {
                    wordIndexFile = FredaModel.OpenFileForWrite(wordIndexFilename + guidSuffix);
                    wordIndexFile.Seek(0, SeekOrigin.Begin);
                    WriteByteBuffer idxbuf = new WriteByteBuffer(wordIndexFile);

                    wordStringFile = FredaModel.OpenFileForWrite(wordStringFilename + guidSuffix);
                    wordStringFile.Seek(0, SeekOrigin.Begin);
                    WriteByteBuffer strbuf = new WriteByteBuffer(wordStringFile);

                    // Running byte offset into the string file. WriteWordRow stores it in the
                    // index and then advances it past each text it writes.
                    UInt32 strseekpos = 0;

                    foreach (WordRow wr in _wordRows)
                    {
                        WriteWordRow(ref strseekpos, wr, idxbuf, strbuf);
                    }

                    // Close pushes the bytes still held in each buffer out to its stream. It must
                    // run before the streams are disposed in finally, or the tail of each file
                    // would never be written.
                    idxbuf.Close();
                    strbuf.Close();

                    wordLabelFileStream = FredaModel.OpenFileForWrite(wordLabelFilename + guidSuffix);
                    wordLabelFileStream.Seek(0, SeekOrigin.Begin);
                    wordLabelFile = new BinaryWriter(wordLabelFileStream, Encoding.Unicode);
                    // The label file holds a count, then chapter, word and id for each label,
                    // written with a UTF-16 BinaryWriter.
                    int numLabelRows = _labelRows.Count();
                    wordLabelFile.Write(numLabelRows);
                    foreach (LabelRow lr in _labelRows)
                    {
                        wordLabelFile.Write(lr.chapter);
                        wordLabelFile.Write(lr.word);
                        wordLabelFile.Write(lr.id);
                    }

                }
                catch (Exception ex)
                {
                    App.LogMessage("DEBUG: WordCacheFile.SaveToDisc: exception:", ex);
                    failed = true;
                }
                finally
                {
                    if (wordIndexFile != null)
                    {
                        wordIndexFile.Dispose();
                    }
                    if (wordStringFile != null)
                    {
                        wordStringFile.Dispose();
                    }
                    if (wordLabelFile != null)
                    {
                        wordLabelFile.Dispose();
                    }
                    if (wordLabelFileStream != null)
                    {
                        wordLabelFileStream.Dispose();
                    }
                }

                // Files written only partway are not put in place: they are deleted, and nothing is
                // recorded as on disc.
                if (failed)
                {
                    FredaModel.FileDeleteIfExists(wordIndexFilename + guidSuffix);
                    FredaModel.FileDeleteIfExists(wordStringFilename + guidSuffix);
                    FredaModel.FileDeleteIfExists(wordLabelFilename + guidSuffix);
                    return;
                }


                // At this point we've written new files with a Guid suffix. next step is to acquire a lock
                // and then rename the files removing the Guid suffix. The lock is so that only one instance
                // of Freda_Android is doing these renames at a time; otherwise I was getting cases where one instance
                // would delete the file of another instance that had just renamed it to be the correct, non-Guid
                // file name.

                if (Monitor.TryEnter(_Lock, 1000))
                {
                    try
                    {
                        // A file is not replaced if this process last recorded more rows for it
                        // than this cache holds. With 120 recorded and 80 rows here, the temporary
                        // file is deleted and the larger file stays. A recorded count of 0, from a
                        // file only found by Exists, never blocks the rename.
                        int numRowsInWordFileOnDisc = 0;
                        if (_ExistsList.ContainsKey(wordIndexFilename))
                        {
                            numRowsInWordFileOnDisc = _ExistsList[wordIndexFilename];
                        }

                        if (numRowsInWordFileOnDisc > _wordRows.Count)
                        {
                            App.LogMessage("DEBUG: WordCacheFile.SaveToDisc: Index file " + wordIndexFilename + " will not be written because it only contains "
                                + _wordRows.Count + " rows, whereas we have a file on disc already with " + numRowsInWordFileOnDisc + " rows.");
                            FredaModel.FileDeleteIfExists(wordIndexFilename + guidSuffix);
                        }
                        else
                        {
                            // After the rename, the path is recorded as existing with this row
                            // count, and every occurrence of it is removed from the absent list.
                            // Later Exists and NumRowsInWordsFile calls then answer from the
                            // caches.
                            FredaModel.FileMove(wordIndexFilename + guidSuffix, wordIndexFilename);
                            if (!_ExistsList.ContainsKey(wordIndexFilename))
                            {
                                _ExistsList.Add(wordIndexFilename, _wordRows.Count);
                            }
                            else
                            {
                                _ExistsList[wordIndexFilename] = _wordRows.Count;
                            }
                            while (_DoesntExistList.Remove(wordIndexFilename)) { }
                        }

                        numRowsInWordFileOnDisc = 0;
                        if (_ExistsList.ContainsKey(wordStringFilename))
                        {
                            numRowsInWordFileOnDisc = _ExistsList[wordStringFilename];
                        }

                        if (numRowsInWordFileOnDisc > _wordRows.Count)
                        {
                            App.LogMessage("DEBUG: WordCacheFile.SaveToDisc: String file " + wordStringFilename + " will not be written because it only contains "
                                + _wordRows.Count + " rows, whereas we have a file on disc already with " + numRowsInWordFileOnDisc + " rows.");
                            FredaModel.FileDeleteIfExists(wordStringFilename + guidSuffix);
                        }
                        else
                        {
                            FredaModel.FileMove(wordStringFilename + guidSuffix, wordStringFilename);
                            if (!_ExistsList.ContainsKey(wordStringFilename))
                            {
                                _ExistsList.Add(wordStringFilename, _wordRows.Count);
                            }
                            else
                            {
                                _ExistsList[wordStringFilename] = _wordRows.Count;
                            }
                            while (_DoesntExistList.Remove(wordStringFilename)) { }
                        }

                        // The label file is compared by its label count rather than by word rows.
                        int numLabelsInFileOnDisc = 0;
                        if (_ExistsList.ContainsKey(wordLabelFilename))
                        {
                            numLabelsInFileOnDisc = _ExistsList[wordLabelFilename];
                        }

                        if (numLabelsInFileOnDisc > _labelRows.Count)
                        {
                            App.LogMessage("DEBUG: WordCacheFile.SaveToDisc: Label file " + wordLabelFilename + " will not be written because it only contains "
                                + _labelRows.Count + " rows, whereas we have a file on disc already with " + numLabelsInFileOnDisc + " rows.");
                            FredaModel.FileDeleteIfExists(wordLabelFilename + guidSuffix);
                        }
                        else
                        {
                            FredaModel.FileMove(wordLabelFilename + guidSuffix, wordLabelFilename);
                            if (!_ExistsList.ContainsKey(wordLabelFilename))
                            {
                                _ExistsList.Add(wordLabelFilename, _labelRows.Count);
                            }
                            else
                            {
                                _ExistsList[wordLabelFilename] = _labelRows.Count;
                            }
                            while (_DoesntExistList.Remove(wordLabelFilename)) { }
                        }

                        // This is set even when one of the files was kept instead of replaced. If
                        // a rename throws, the exception is logged and _existsOnDisc stays false.
                        // If the lock is not obtained within a second, nothing is renamed and
                        // _existsOnDisc also stays false, so a later call writes again.
                        _existsOnDisc = true;
                    }
                    catch (Exception ex)
                    {
                        App.LogMessage("DEBUG: WordCacheFile.SaveToDisc: exception:", ex);
                    }
                    finally
                    {
                        Monitor.Exit(_Lock);
                    }
                }
                else
                {
                    App.LogMessage("DEBUG: WordCacheFile.SaveToDisc: failed to obtain lock");
                }
            }
        }
        /// <summary>
        /// Deletes the three files, records each as absent in the static caches and empties this
        /// cache. It uses a blocking lock here, where Exists and SaveToDisc give up after a second.
        /// </summary>
        public void ClearRowsAndDeleteFile()
        {
            String wordIndexFilename = Path.Combine(App.BookTempFolder(_id), "WdCh5_" + _key + "_" + _chapter + "_I.dat");
            String wordStringFilename = Path.Combine(App.BookTempFolder(_id), "WdCh5_" + _key + "_" + _chapter + "_S.dat");
            String wordLabelFilename = Path.Combine(App.BookTempFolder(_id), "WdCh5_" + _key + "_" + _chapter + "_L.dat");

            // Under the lock, so that a save or lookup running meanwhile sees the files and the caches agree.
            lock (_Lock)
            {
                // A failed delete is ignored, but the path is still recorded as absent. Exists
                // therefore reports false for it until ForgetCachedFileInfo clears the caches.
                try
                {
                    FredaModel.FileDeleteIfExists(wordIndexFilename);
                }
                catch { }
                if (!_DoesntExistList.Contains(wordIndexFilename))
                {
                    _DoesntExistList.Add(wordIndexFilename);
                }
                if (_ExistsList.ContainsKey(wordIndexFilename))
                {
                    _ExistsList.Remove(wordIndexFilename);
                }
                try
                {
                    FredaModel.FileDeleteIfExists(wordStringFilename);
                }
                catch { }
                if (!_DoesntExistList.Contains(wordStringFilename))
                {
                    _DoesntExistList.Add(wordStringFilename);
                }
                if (_ExistsList.ContainsKey(wordStringFilename))
                {
                    _ExistsList.Remove(wordStringFilename);
                }
                try
                {
                    FredaModel.FileDeleteIfExists(wordLabelFilename);
                }
                catch { }
                if (!_DoesntExistList.Contains(wordLabelFilename))
                {
                    _DoesntExistList.Add(wordLabelFilename);
                }
                if (_ExistsList.ContainsKey(wordLabelFilename))
                {
                    _ExistsList.Remove(wordLabelFilename);
                }
            }

            // whether or not we deleted the file, we want to empty out the rows even if exception is thrown...
            _wordRows = new List<WordRow>();
            _labelRows = new List<LabelRow>();
            _existsOnDisc = false;
        }
        public WordRow GetWordRow(int r)
        {
            // The indexInList is NOT part of a WordRow's persisted data
            // and is therefore not stored on disc.
            // To make sure we always know where a particular WordRow is
            // in a list, we set indexInList when reading it back from disc.
            _wordRows[r].indexInList = r;
            return _wordRows[r];
        }
        /// <summary>
        /// Returns null for an empty cache instead of throwing.
        /// </summary>
        public WordRow LastWordRow()
        {
            if (_wordRows == null || _wordRows.Count == 0)
            {
                return null;
            }
            else
            {
                return _wordRows.Last();
            }
        }
        public int NumWordRows()
        {
            return _wordRows.Count;
        }
        /// <summary>
        /// Sets indexInList to the row's new position and returns that same position; adding to a
        /// cache of 10 rows gives 10.
        /// </summary>
        public int AddWordRow(WordRow r)
        {
            r.indexInList = _wordRows.Count;
            _wordRows.Add(r);
            return _wordRows.Count - 1;
        }
        public LabelRow GetLabelRow(int r)
        {
            return _labelRows[r];
        }
        public int NumLabelRows()
        {
            return _labelRows.Count;
        }
        /// <summary>
        /// Linear search that returns the first label with this id, or null when none matches.
        /// </summary>
        public LabelRow GetLabelRowForId(String id)
        {
            foreach (LabelRow a in _labelRows)
            {
                if (a.id == id)
                {
                    return a;
                }
            }
            return null;
        }
        /// <summary>
        /// Appends without checking for an existing label with the same id.
        /// </summary>
        public void AddLabelRow(LabelRow r)
        {
            _labelRows.Add(r);
        }

        /// <summary>
        /// Identifies this cache by book id, chapter and settings key, the same three values that
        /// form its file names.
        /// </summary>
        public bool Matches(string id, int chapter, string key)
        {
            if (_id == id && _chapter == chapter && _key == key)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends one row. The text's offset goes to the index, and the text with a two-byte
        /// big-endian length goes to the string file. Next come the alt text's offset (or four 0xFF
        /// bytes when there is none) and the alt text, then the two flag bytes. For example, a
        /// first row "cat" with no alt text writes index bytes 00 00 00 00, FF FF FF FF and the
        /// flags, plus string bytes 00 03 c a t, leaving stringFilePosition at 5 for the next row.
        /// </summary>
        private void WriteWordRow(ref UInt32 stringFilePosition,
            WordRow wr, WriteByteBuffer indexFileByteBuffer, WriteByteBuffer stringFileByteBuffer)
        {
            UInt32 thisWordRowSeekPos = stringFilePosition;
            byte b0 = (byte)((thisWordRowSeekPos >> 0) & 0xff);
            byte b1 = (byte)((thisWordRowSeekPos >> 8) & 0xff);
            byte b2 = (byte)((thisWordRowSeekPos >> 16) & 0xff);
            byte b3 = (byte)((thisWordRowSeekPos >> 24) & 0xff);
            indexFileByteBuffer.WriteByte(b3);
            indexFileByteBuffer.WriteByte(b2);
            indexFileByteBuffer.WriteByte(b1);
            indexFileByteBuffer.WriteByte(b0);

            byte[] s = wr.GetByteArrayFromS();
            // A null byte array, meaning the text was null or "", is written as a zero length with
            // no bytes after it. LoadFromDisc reads that back as null.
            if (s == null)
            {
                stringFileByteBuffer.WriteByte((byte)0);
                stringFileByteBuffer.WriteByte((byte)0);
                stringFilePosition += 2;
            }
            else
            {
                UInt16 sl = (UInt16)(s.Length);
                b0 = (byte)(sl & 0xff);
                b1 = (byte)((sl >> 8) & 0xff);
                stringFileByteBuffer.WriteByte(b1);
                stringFileByteBuffer.WriteByte(b0);

                for (int i = 0; i < s.Length; i++)
                {
                    stringFileByteBuffer.WriteByte(s[i]);
                }
                stringFilePosition += (uint)(s.Length + 2);
            }

            // Both "" and null count as no alt text, matching the a setter, which stores null for
            // both.
            if (wr.a == null || wr.a == "")
            {
                indexFileByteBuffer.WriteByte((byte)255);
                indexFileByteBuffer.WriteByte((byte)255);
                indexFileByteBuffer.WriteByte((byte)255);
                indexFileByteBuffer.WriteByte((byte)255);
            }
            else
            {
                // The alt text starts right after this row's text, so with "cat" at offset 0 its
                // offset is 5.
                thisWordRowSeekPos = stringFilePosition;
                b0 = (byte)((thisWordRowSeekPos >> 0) & 0xff);
                b1 = (byte)((thisWordRowSeekPos >> 8) & 0xff);
                b2 = (byte)((thisWordRowSeekPos >> 16) & 0xff);
                b3 = (byte)((thisWordRowSeekPos >> 24) & 0xff);
                indexFileByteBuffer.WriteByte(b3);
                indexFileByteBuffer.WriteByte(b2);
                indexFileByteBuffer.WriteByte(b1);
                indexFileByteBuffer.WriteByte(b0);

                byte[] a = wr.GetByteArrayFromA();

                UInt16 sl = (UInt16)(a.Length);
                b0 = (byte)(sl & 0xff);
                b1 = (byte)((sl >> 8) & 0xff);
                stringFileByteBuffer.WriteByte(b1);
                stringFileByteBuffer.WriteByte(b0);

                for (int i = 0; i < a.Length; i++)
                {
                    stringFileByteBuffer.WriteByte(a[i]);
                }
                stringFilePosition += (UInt32)(a.Length + 2);
            }

            UInt16 flags = wr.flags;
            b0 = (byte)((flags >> 0) & 0xff);
            b1 = (byte)((flags >> 8) & 0xff);
            indexFileByteBuffer.WriteByte(b1);
            indexFileByteBuffer.WriteByte(b0);
        }
        /// <summary>
        /// Only the index and string files are required. A chapter with no label file still counts
        /// as having words.
        /// </summary>
        public static Boolean WordsExist(string bookId, int chapter, String settingsKey)
        {
            String wordIndexFilename = Path.Combine(App.BookTempFolder(bookId), "WdCh5_" + settingsKey + "_" + chapter + "_I.dat");
            String wordStringFilename = Path.Combine(App.BookTempFolder(bookId), "WdCh5_" + settingsKey + "_" + chapter + "_S.dat");
            return (Exists(wordIndexFilename) && Exists(wordStringFilename));
        }
        /// <summary>
        /// Goes through the cached Exists, unlike LoadFromDisc's own label check.
        /// </summary>
        public static Boolean LabelsExist(string bookId, int chapter, String settingsKey)
        {
            String wordLabelFilename = Path.Combine(App.BookTempFolder(bookId), "WdCh5_" + settingsKey + "_" + chapter + "_L.dat");
            return (Exists(wordLabelFilename));
        }
        /// <summary>
        /// Checks the absent list first, then the existing map, and only then the file system,
        /// caching the answer. A path in both lists reports false. Answers do not follow changes
        /// made on disc outside this class until ForgetCachedFileInfo clears the caches. If the
        /// lock is not obtained within one second, this returns false as if the file were missing.
        /// </summary>
        public static Boolean Exists(String datFileName)
        {
            if (Monitor.TryEnter(_Lock, 1000))
            {
                try
                {
                    if (_DoesntExistList.Contains(datFileName))
                    {
                        return false;
                    }
                    if (_ExistsList.ContainsKey(datFileName))
                    {
                        return true;
                    }
                    if (!FredaModel.FileExists(datFileName))
                    {
                        _DoesntExistList.Add(datFileName);
                        return false;
                    }
                    if (!_ExistsList.ContainsKey(datFileName))
                    {
                        // The file was found on disc, but its row count is unknown here, so it is
                        // recorded as 0.
                        _ExistsList.Add(datFileName, 0);
                    }
                    return true;
                }
                finally
                { Monitor.Exit(_Lock); }
            }
            else
            {
                App.LogMessage("ERROR: WordCacheFile.Exists: Failed to obtain lock.");
                return false;
            }
        }
        /// <summary>
        /// Empties both caches, so the next Exists or NumRowsInWordsFile call asks the file system
        /// again.
        /// </summary>
        public static void ForgetCachedFileInfo()
        {
            lock (_Lock)
            {
                _ExistsList.Clear();
                _DoesntExistList.Clear();
            }
        }
        /// <summary>
        /// Returns the row count from the existing map. That count is known only for index files
        /// saved by this process. An index found only on disc, an absent one, or a lock timeout all
        /// give 0.
        /// </summary>
        public static int NumRowsInWordsFile(string bookId, int chapter, string settingsKey)
        {
            String wordIndexFilename = Path.Combine(App.BookTempFolder(bookId), "WdCh5_" + settingsKey + "_" + chapter + "_I.dat");

            if (Monitor.TryEnter(_Lock, 1000))
            {
                try
                {
                    if (_DoesntExistList.Contains(wordIndexFilename))
                    {
                        return 0;
                    }
                    if (_ExistsList.ContainsKey(wordIndexFilename))
                    {
                        return _ExistsList[wordIndexFilename];
                    }
                    if (!FredaModel.FileExists(wordIndexFilename))
                    {
                        _DoesntExistList.Add(wordIndexFilename);
                        return 0;
                    }
                    if (!_ExistsList.ContainsKey(wordIndexFilename))
                    {
                        _ExistsList.Add(wordIndexFilename, 0);
                    }
                    return 0;
                }
                finally
                { Monitor.Exit(_Lock); }
            }
            else
            {
                App.LogMessage("ERROR: WordCacheFile.NumRowsInWordsFile: Failed to obtain lock.");
                return 0;
            }
        }
    }

    /// <summary>
    /// Ties a label id to a chapter and word position. The defaults are an empty id and -1 for both
    /// positions.
    /// </summary>
    public class LabelRow
    {
        public LabelRow()
        {
            id = "";
            chapter = -1;
            word = -1;
        }
        public string id { get; set; }
        public int chapter { get; set; }
        public int word { get; set; }
    }
    /// <summary>
    /// One word of a chapter: its text, its alt text for images, and a 16-bit flag set. Texts are
    /// held as UTF-8 bytes, so LoadFromDisc and WriteWordRow can move raw bytes without re-encoding
    /// them.
    /// </summary>
    public class WordRow
    {
        /*
         ******************************
         * Attributes
         ******************************
         */

        private byte[] _sBytes;
        private byte[] _aBytes;
        public int _seekPosS; // in string file, used during storing and at load-time, should always equal the seek pos we would get when writing with the current List<WordRow.s>
        public int _seekPosA; // Similarly
        public int indexInList; // indicates position in List<WordRow>
        public WordRow()
        {
            s = null;
            a = null;
            flags = 0;
            // -1 marks offsets not yet known and a row not yet placed in a list.
            _seekPosS = -1;
            _seekPosA = -1;
            indexInList = -1;
        }

        /// <summary>
        /// Copies through the s and a properties, so the texts are encoded again into new byte
        /// arrays instead of sharing the source's.
        /// </summary>
        public WordRow(WordRow that)
        {
            s = that.s;
            a = that.a;
            flags = that.flags;
            _seekPosS = that._seekPosS;
            _seekPosA = that._seekPosA;
            indexInList = that.indexInList;
        }

        /*
         ******************************
         * Properties
         ******************************
         */

        public string s // Note - no hyphenation points in s
        {
            // Both a null and an empty byte array read as "".
            get
            {
                if (_sBytes == null)
                {
                    return "";
                }
                if (_sBytes.Length == 0)
                {
                    return "";
                }
                return Encoding.UTF8.GetString(_sBytes);
            }
            set
            {
                // Null and "" both store null, so an empty text is never held as an empty array.
                if (String.IsNullOrEmpty(value))
                {
                    _sBytes = null;
                    return;
                }

                _sBytes = Encoding.UTF8.GetBytes(value);
            }
        }
        public byte[] GetByteArrayFromS()
        {
            return _sBytes;
        }
        /// <summary>
        /// Stores the array as given, with no copy and no check.
        /// </summary>
        public void SetSFromByteArray(byte[] s)
        {
            _sBytes = s;
        }
        public string a // For images, we put the alt-text here
        {
            get
            {
                if (_aBytes == null)
                {
                    return "";
                }
                if (_aBytes.Length == 0)
                {
                    return "";
                }
                return Encoding.UTF8.GetString(_aBytes);
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    _aBytes = null;
                    return;
                }

                _aBytes = Encoding.UTF8.GetBytes(value);
            }
        }
        public byte[] GetByteArrayFromA()
        {
            return _aBytes;
        }
        public void SetAFromByteArray(byte[] a)
        {
            _aBytes = a;
        }
        /// <summary>
        /// Holds the ten bit flags defined further down, ITALIC 0x0001 up to PRESERVEWHITESPACE
        /// 0x0200, each read and written by its own property. The upper six bits are not touched by
        /// those properties.
        /// </summary>
        public UInt16 flags { get; set; }

        /// <summary>
        /// Each flag setter ORs its bit in, or clears it by ANDing with the complement, leaving the
        /// other bits alone; for example, flags 0x0003 with italic set to false becomes 0x0002.
        /// </summary>
        public bool italic
        {
            get
            {
                return (flags & ITALIC) == ITALIC;
            }
            set
            {
                if (value)
                {
                    flags |= ITALIC;
                }
                else
                {
                    flags &= (UInt16)(~ITALIC);
                }
            }
        }

        public bool bold
        {
            get
            {
                return (flags & BOLD) == BOLD;
            }
            set
            {
                if (value)
                {
                    flags |= BOLD;
                }
                else
                {
                    flags &= (UInt16)(~BOLD);
                }
            }
        }

        public bool large
        {
            get
            {
                return (flags & LARGE) == LARGE;
            }
            set
            {
                if (value)
                {
                    flags |= LARGE;
                }
                else
                {
                    flags &= (UInt16)(~LARGE);
                }
            }
        }

        public bool lineBreakAfter
        {
            get
            {
                return (flags & LINEBREAKAFTER) == LINEBREAKAFTER;
            }
            set
            {
                if (value)
                {
                    flags |= LINEBREAKAFTER;
                }
                else
                {
                    flags &= (UInt16)(~LINEBREAKAFTER);
                }
            }
        }

        public bool isImage
        {
            get
            {
                return (flags & ISIMAGE) != 0;
            }
            set
            {
                if (value)
                {
                    flags |= ISIMAGE;
                }
                else
                {
                    flags &= (UInt16)(~ISIMAGE);
                }
            }
        }
        /// <summary>
        /// An image whose text is one of three markers counts as formatting rather than a picture.
        /// For any non-image this is false.
        /// </summary>
        public bool isFormattingImage
        {
            get
            {
                if (!isImage)
                {
                    return false;
                }
                if (s == "parabreak" || s == "direction-rtl" || s == "direction-ltr")
                {
                    return true;
                }
                return false;
            }
        }

        public bool hyphenationPointAfter
        {
            get
            {
                return (flags & HYPHENATIONPOINTAFTER) == HYPHENATIONPOINTAFTER;
            }
            set
            {
                if (value)
                {
                    flags |= HYPHENATIONPOINTAFTER;
                }
                else
                {
                    flags &= (UInt16)(~HYPHENATIONPOINTAFTER);
                }
            }
        }

        public bool pageBreakAfter
        {
            get
            {
                return (flags & PAGEBREAKAFTER) == PAGEBREAKAFTER;
            }
            set
            {
                if (value)
                {
                    flags |= PAGEBREAKAFTER;
                }
                else
                {
                    flags &= (UInt16)(~PAGEBREAKAFTER);
                }
            }
        }

        public bool preserveWhitespace
        {
            get
            {
                return (flags & PRESERVEWHITESPACE) == PRESERVEWHITESPACE;
            }
            set
            {
                if (value)
                {
                    flags |= PRESERVEWHITESPACE;
                }
                else
                {
                    flags &= (UInt16)(~PRESERVEWHITESPACE);
                }
            }
        }

        public bool startOfPara
        {
            get
            {
                return (flags & STARTOFPARA) == STARTOFPARA;
            }
            set
            {
                if (value)
                {
                    flags |= STARTOFPARA;
                }
                else
                {
                    flags &= (UInt16)(~STARTOFPARA);
                }
            }
        }

        public bool noSpaceBefore
        {
            get
            {
                return (flags & NOSPACEBEFORE) == NOSPACEBEFORE;
            }
            set
            {
                if (value)
                {
                    flags |= NOSPACEBEFORE;
                }
                else
                {
                    flags &= (UInt16)(~NOSPACEBEFORE);
                }
            }
        }
        static UInt16 ITALIC = 0x0001;
        static UInt16 BOLD = 0x0002;
        static UInt16 LARGE = 0x0004;
        static UInt16 LINEBREAKAFTER = 0x0008;
        static UInt16 ISIMAGE = 0x0010;
        static UInt16 HYPHENATIONPOINTAFTER = 0x0020;
        static UInt16 PAGEBREAKAFTER = 0x0040;
        static UInt16 STARTOFPARA = 0x0080;
        static UInt16 NOSPACEBEFORE = 0x0100;
        static UInt16 PRESERVEWHITESPACE = 0x0200;

        public enum Alignment
        {
            Left,
            Right,
            Justify,
            Center
        };

        public enum Direction
        {
            LTR, RTL
        };

    }
    /// <summary>
    /// Collects single bytes in a 1000-byte array and passes them to the stream in blocks. It does
    /// not own the stream: Close flushes and drops the reference but does not dispose it, so the
    /// caller must dispose it.
    /// </summary>
    public class WriteByteBuffer
    {
        System.IO.Stream fs;
        int bufferSize;
        int numBytes;
        byte[] buffer;
        static int WRITEBYTEBUFFERSIZE = 1000;
        public WriteByteBuffer(System.IO.Stream _fs)
        {
            fs = _fs;
            bufferSize = WRITEBYTEBUFFERSIZE;
            numBytes = 0;
            buffer = new byte[WRITEBYTEBUFFERSIZE];
        }
        /// <summary>
        /// Flushes as soon as 999 bytes are held, so each block written holds at most 999 bytes.
        /// Storing the 999th byte triggers the write, and the count restarts at 0.
        /// </summary>
        public void WriteByte(byte b)
        {
            if (numBytes == bufferSize - 1)
            {
                Flush();
                numBytes = 0;
            }
            buffer[numBytes++] = b;
            if (numBytes == bufferSize - 1)
            {
                Flush();
                numBytes = 0;
            }
        }
        public void Close()
        {
            Flush();
            fs = null;
        }
        /// <summary>
        /// Writes the held bytes without resetting the count; WriteByte resets it after each of its
        /// flushes.
        /// </summary>
        private void Flush()
        {
            if (numBytes != 0 && buffer != null)
            {
                fs.Write(buffer, 0, numBytes);
            }
        }
    }
}
