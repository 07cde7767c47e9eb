/*
 * Plain data holder for one OneDrive listing item, filled entirely through its constructor and
 * exposed as public mutable fields.
 */
using System;

namespace Freda_Maui.Model
{
    public class OneDriveDirEntry
    {
        public string id;
        public bool isFolder;
        public string name;
        public string parentId;
        public DateTime lastUpdated;
        public long size;

        /// <summary>
        /// Copies each argument into its matching field without any checks, so null ids or names
        /// are stored as given.
        /// </summary>
        public OneDriveDirEntry(string _id, bool _isFolder, string _name, string _parentId, DateTime _lastUpdated, long _size)
        {
            id = _id;
            isFolder = _isFolder;
            name = _name;
            parentId = _parentId;
            lastUpdated = _lastUpdated;
            size = _size;
        }
    }
}
