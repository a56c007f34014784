using System;
using System.Collections.Generic;

namespace VELSATO
{
    public enum RecordItemType { Text, Base64Image, BasicTypeEntry }

    public enum RecordOutputType { XML, XMLwithType, XMLwithValueAttribute }

    /// <summary>
    /// Ordered list of named items; names are not checked for uniqueness, so duplicates are kept
    /// and every lookup below returns the first match.
    /// </summary>
    public class Record
    {
        List<RecordItem> _RecordItems;

        #region Constructors

        public Record()
        {
            _RecordItems = new List<RecordItem>();
        }

        public Record(RecordItem item)
        {
            _RecordItems = new List<RecordItem>();
            AddRecordItem(item);
        }

        /// <summary>
        /// Copies the item references of the source into a new list, so both records share the same
        /// item objects but not the list.
        /// </summary>
        public Record(Record item)
        {
            _RecordItems = new List<RecordItem>();
            foreach (RecordItem r in item.RecordItems)
            {
                AddRecordItem(r);
            }
        }

        ~Record()
        {
            // The items are not deleted: a caller can still hold the list from RecordItems.
            _RecordItems = null;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the live list, so changes made through it affect this record directly.
        /// </summary>
        public List<RecordItem> RecordItems
        {
            get { return _RecordItems; }
        }

        #endregion

        #region Methods

        public void DeleteRecordItems()
        {
            if (_RecordItems != null)
            {
                for (int i = 0; i < _RecordItems.Count; i++)
                {
                    _RecordItems[i] = null;
                }
                _RecordItems.Clear();
            }
        }

        /// <summary>
        /// Add record item to collection
        /// </summary>
        /// <param name="item">Record item</param>
        /// <returns>true if all is ok else false</returns>
        public bool AddRecordItem(RecordItem item)
        {
            // Always returns true; a null item or a repeated name is stored as given.
            _RecordItems.Add(item);

            return true;
        }

        /// <summary>
        /// Check if record item with given name is available in collection
        /// </summary>
        /// <param name="Name">Name of record item</param>
        /// <returns>true if is available else false</returns>
        public bool IsValueAvailable(string Name)
        {
            bool result = false;

            foreach (RecordItem item in _RecordItems)
            {
                if (item.Name == Name)
                {
                    result = true; break;
                }
            }

            return result;
        }

        /// <summary>
        /// Get string value of record item by given name, if record item not available return empty or "null" string
        /// </summary>
        /// <param name="Name">Name of record item</param>
        /// <returns>value of record item or empty or "null" string</returns>
        public string GetItemValueStringByName(string Name)
        {
            string result = "";

            // A missing name leaves the result as an empty string, the same as an item whose value
            // is empty.
            foreach (RecordItem item in _RecordItems)
            {
                if (item.Name == Name)
                {
                    result = item.Value; break;
                }
            }

            return result;
        }

        /// <summary>
        /// Get int value of record item by given name, if record item not available return 0
        /// </summary>
        /// <param name="Name">Name of record item</param>
        /// <returns>value of record item or 0</returns>
        public int GetItemValueInt32ByName(string Name)
        {
            int result = 0;

            foreach (RecordItem item in _RecordItems)
            {
                if (item.Name == Name)
                {
                    // Parsing uses the current culture, and any failure gives 0; "12.5", "abc" or
                    // "3000000000" all return 0, the same as a missing name.
                    try { result = Convert.ToInt32(item.Value); break; }
                    catch { result = 0; break; }
                }
            }

            return result;
        }

        /// <summary>
        /// Get DateTime value of record item by given name, if record item not available return DateTime.MinValue
        /// </summary>
        /// <param name="Name">Name of record item</param>
        /// <returns>value of record item or DateTime.MinValue</returns>
        public DateTime GetItemValueDateByName(string Name)
        {
            DateTime result = DateTime.MinValue;

            foreach (RecordItem item in _RecordItems)
            {
                if (item.Name == Name)
                {
                    // Parsing uses the current culture, so "03/04/2020" can mean March or April;
                    // unparseable text gives DateTime.MinValue, the same as a missing name.
                    try { result = Convert.ToDateTime(item.Value); break; }
                    catch { result = DateTime.MinValue; break; }
                }
            }

            return result;
        }

        /// <summary>
        /// Get xml data collected in this record
        /// </summary>
        /// <param name="type">Output format type: xml, xml with value atribute, xml with type</param>
        /// <returns>xml string with all values at gived format</returns>
        public string GetXmlData(RecordOutputType type = RecordOutputType.XML)
        {
            // Items are joined in insertion order with no root element or separator, so the result
            // is an XML fragment; an empty record gives "".
            string result = "";

            foreach (RecordItem item in _RecordItems)
            {
                // Any type other than the two named ones falls back to the item's ToString output.
                if (type == RecordOutputType.XMLwithType)
                    result += item.ToTypedXmlString();
                else if (type == RecordOutputType.XMLwithValueAttribute)
                    result += item.ToValueAttribXmlString();
                else result += item.ToString();
            }
            return result;
        }

        /// <summary>
        /// Get text data collected in this record
        /// </summary>
        public string GetTextData()
        {
            // Items are joined in insertion order with no separator added, so any spacing must
            // come from ToTextString.
            string result = "";

            foreach (RecordItem item in _RecordItems)
            {
                result += item.ToTextString();
            }
            return result;
        }

        #endregion
    }
}
