using System;
using System.Globalization;

namespace VELSATO
{
    /// <summary>
    /// Named value of a basic type; each subclass keeps its own value type and renders it as text
    /// for XML together with the XML Schema name of that type.
    /// </summary>
    public abstract class BasicTypeEntry
    {
        #region "Private Data"
        protected String _Name;
        #endregion

        #region "Constructor"
        protected BasicTypeEntry(String Name)
        {
            _Name = Name;
        }
        #endregion

        #region "Properties"
        public String Name
        {
            get { return _Name; }
        }
        /// <summary>
        /// The value in the subclass's type; a string is accepted by every subclass.
        /// </summary>
        public abstract Object Value
        {
            get;
            set;
        }
        #endregion

        #region "Methods"
        /// <summary>
        /// Value as text, without XML encoding.
        /// </summary>
        public abstract String GetValueString();
        /// <summary>
        /// XML Schema built-in type name of the value (e.g. string, base64Binary).
        /// </summary>
        public abstract String GetXMLTypeString();
        /// <summary>
        /// Sets the value back to empty.
        /// </summary>
        public abstract void Clear();
        #endregion
    }

    /// <summary>
    /// Text value; never null, starts as "".
    /// </summary>
    public class StringEntry : BasicTypeEntry
    {
        #region "Private Data"
        private String _Value;
        #endregion

        #region "Constructor"
        public StringEntry(String Name) : base(Name)
        {
            _Value = "";
        }
        #endregion

        #region "Properties"
        /// <summary>
        /// A non-string value is stored as its invariant-culture text; null gives "".
        /// </summary>
        public override Object Value
        {
            get { return _Value; }
            set { _Value = Convert.ToString(value, CultureInfo.InvariantCulture); }
        }
        #endregion

        #region "Methods"
        public override String GetValueString()
        {
            return _Value;
        }
        public override String GetXMLTypeString()
        {
            return "string";
        }
        public override void Clear()
        {
            _Value = "";
        }
        #endregion
    }

    /// <summary>
    /// Byte array value, written as Base64 text; never null, starts empty.
    /// </summary>
    public class ByteArrayEntry : BasicTypeEntry
    {
        #region "Private Data"
        private byte[] _Value;
        #endregion

        #region "Constructor"
        public ByteArrayEntry(String Name) : base(Name)
        {
            _Value = new byte[0];
        }
        #endregion

        #region "Properties"
        /// <summary>
        /// Takes a byte array (copied) or Base64 text; null gives an empty array. Other types, or
        /// text that is not Base64, throw.
        /// </summary>
        public override Object Value
        {
            get { return _Value; }
            set
            {
                if (value == null)
                {
                    _Value = new byte[0];
                }
                else if (value is byte[])
                {
                    _Value = (byte[])((byte[])value).Clone();
                }
                else if (value is String)
                {
                    _Value = Convert.FromBase64String((String)value);
                }
                else
                {
                    throw new ArgumentException("ByteArrayEntry takes byte[] or Base64 string, not " + value.GetType().Name);
                }
            }
        }
        #endregion

        #region "Methods"
        public override String GetValueString()
        {
            return Convert.ToBase64String(_Value);
        }
        public override String GetXMLTypeString()
        {
            return "base64Binary";
        }
        public override void Clear()
        {
            _Value = new byte[0];
        }
        #endregion
    }
}
