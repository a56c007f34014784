using System;
using System.Collections.Generic;

namespace VELSATO
{
    /// <summary>
    /// Ordered list of records; derived lists (e.g. HistoryList) decide in AddRecord what is kept.
    /// </summary>
    public class RecordList
    {
        #region "Private Data"
        private List<Record> _Records;
        #endregion

        #region "Constructor"
        public RecordList()
        {
            _Records = new List<Record>();
        }
        #endregion

        #region "Property"
        /// <summary>
        /// Returns the live list, so changes made through it affect this list directly.
        /// </summary>
        public List<Record> Records
        {
            get { return _Records; }
        }
        #endregion

        #region "Methods"
        /// <summary>
        /// Appends the record at the end of the list.
        /// </summary>
        /// <param name="item">Record</param>
        /// <returns>true if added, false for a null record</returns>
        public virtual bool AddRecord(Record item)
        {
            if (item == null)
            {
                return false;
            }
            _Records.Add(item);
            return true;
        }
        #endregion
    }
}
