/*
 * Extends RecordList with an upper bound on the number of records and an optional check that skips
 * a record whose text data matches one already stored. Each AddRecord call adds through the base
 * class and then removes at most one record from index 0. Lowering MaxHistoryItems by several
 * therefore shrinks the list by only one per later call.
 */
namespace VELSATO
{
    public class HistoryList : RecordList
    {
        #region "Private Data"
        private int _MaxHistoryItems = 10;
        private bool _NoTwins = false;
        #endregion

        #region "Property"
        public bool NoTwins
        {
            set { _NoTwins = value;  }
            get { return _NoTwins; }
        }
        public int MaxHistoryItems
        {
            set { _MaxHistoryItems = value; }
            get { return _MaxHistoryItems; }
        }
        #endregion

        #region "Methods"
        public override bool AddRecord(Record item)
        {
            if (_NoTwins)
            {
                bool bfIsTwin = CheckForEqualItem(item);
                // add only if it is not already in the list
                if (!bfIsTwin)
                {
                    base.AddRecord(item);
                }
            }
            else
            {
                base.AddRecord(item);
            }

            // check maximal history item
            if (this.Records.Count > _MaxHistoryItems)
            {
                this.Records.RemoveAt(0);
            }

            // Returns true even when a twin was skipped.
            return true;
        }
        #endregion

        #region "Private Methods"
        private bool CheckForEqualItem(Record NewItem)
        {
            bool bfRC = false;
            foreach (Record item in this.Records)
            {
                // Records are compared only by their GetTextData text.
                if (item.GetTextData() == NewItem.GetTextData())
                {
                    bfRC = true;
                    break;
                }
            }
            return bfRC;
        }
        #endregion
    }
}
