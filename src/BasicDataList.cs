/*
 * Stores name/value string pairs in insertion order and finds them by name with a linear scan. Add
 * either updates the first entry with a matching name or appends a new one. With overwriting
 * turned off, the list can hold several entries with one name, and every lookup then sees only the
 * first. ImportRecordList feeds RecordItem objects through Add, using each record's text form as
 * the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELSATO
{
    /// <summary>
    /// A mutable name/value pair whose fields start as "" rather than null, so a fresh entry
    /// compares and concatenates without null checks.
    /// </summary>
    public class BasicListEntry
    {
        private String _Name;
        private String _Value;

        public BasicListEntry()
        {
            _Name = "";
            _Value = "";
        }

        #region "Properties"
        public String Name
        {
            set { _Name = value; }
            get { return _Name; }
        }
        public String Value
        {
            set { _Value = value; }
            get { return _Value; }
        }
        #endregion
    }

    public class BasicDataList
    {
        private List<BasicListEntry> _List;
        #region "Properties"
        public BasicListEntry[] Items
        {
            // Each call returns a new array, but its entries are the same objects the list holds,
            // so setting Value on one of them changes the stored value.
            get { return _List.ToArray(); }
        }
        public int Count
        {
            get
            {
                return _List.Count;
            }
        }
        #endregion
        #region "Public Methods"
        public BasicDataList()
        {
            _List = new List<BasicListEntry>();
            Clear();
        }
        public void Clear()
        {
            for (int i = 0; i < _List.Count; i++)
            {
                _List[i] = null;
            }
            _List.Clear();
        }
        /// <summary>
        /// Returns false only if an exception is raised while adding. With OverwriteExisting false
        /// the lookup result is ignored, so adding "Speed" twice leaves two "Speed" entries.
        /// </summary>
        public bool Add(String Name, String Value, bool OverwriteExisting=true)
        {
            bool bfRC = true;
            try
            {
                int idx = CheckEntyExists(Name);
                if (OverwriteExisting && (idx >= 0))
                {
                    // overwrite existing entries (with the same name)
                    _List[idx].Value = Value;
                }
                else
                {
                    BasicListEntry newitem = new BasicListEntry();
                    newitem.Name = Name;
                    newitem.Value = Value;
                    _List.Add(newitem);
                }
            }
            catch
            {
                bfRC = false;
            }
            return bfRC;
        }
        /// <summary>
        /// Check for an existing entry with a given name
        /// </summary>
        /// <param name="Name"></param>
        /// <returns>-1 ... no entry found</returns>
        private int CheckEntyExists(string Name)
        {
            int idx = -1;

            for(int i=0; i<_List.Count;i++)
            {
                if (_List[i].Name == Name)
                {
                    idx = i;
                    break;
                }
            }
            return idx;
        }
        /// <summary>
        /// Returns "" both when no entry has the name and when the entry's value is "", so the two
        /// cases look the same to the caller.
        /// </summary>
        public String ValueByName(String Name)
        {
            String ret = "";
            foreach (BasicListEntry item in _List)
            {
                if (item.Name == Name)
                {
                    ret = item.Value;
                    break;
                }
            }
            return ret;
        }
        /// <summary>
        /// Int32.MaxValue stands for both a missing name and a value that Convert.ToInt32 rejects:
        /// "42" gives 42, while "4.2" or "abc" gives Int32.MaxValue. Only the first matching entry
        /// is tried.
        /// </summary>
        public int IntValueByName(String Name)
        {
            int ret = Int32.MaxValue;
            foreach (BasicListEntry item in _List)
            {
                if (item.Name == Name)
                {
                    try { 
                        ret = Convert.ToInt32(item.Value);   
                        break;
                    }
                    catch 
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Help function to map the XML Records to the BasicDataList
        /// </summary>
        /// <param name="ImportData"></param>
        public void ImportRecordList(List<RecordItem> ImportData)
        {
            foreach (RecordItem item in ImportData)
            {
                if (item != null)
                {
                    // Overwrite is on, so a later record with the same name replaces the earlier
                    // value instead of adding a second entry.
                    this.Add(item.Name, item.ToTextString(), true);
                }
            }
        }
        #endregion
    }
}
