/*
 * Holds one named value of one of three kinds, plain text, image bytes or a BasicTypeEntry, with
 * _Type selecting which field is used. The formatters turn it into an XML element with the value
 * as content, with an added type attribute, or as a value attribute, or into plain text.
 * GetBasicTypeEntryValue converts it into a BasicTypeEntry. Every formatter branches on _Type the
 * same way, and a _Type matching none of the three gives empty content.
 */
using System;

using VELSATO;
using VELSATO.XML;

namespace VELSATO
{
    public class RecordItem
    {
        #region "Private Data"
        RecordItemType _Type;
        String _Name;      // Data Element Name or Path (e.g. MEAS.Val)
        String _Value;
        byte[] _ImageData;
        BasicTypeEntry _Entry;
        #endregion "Private Data"

        #region "Constructor"
        /// <summary>
        /// _Type keeps the enum's default value, and _ImageData stays null.
        /// </summary>
        public RecordItem()
        {
            _Name = "";
            _Value = "";
            _Entry = null;
        }
        /// <summary>
        /// The finalizer only drops the references; the Entry object can still be in use
        /// elsewhere, so it is not cleared.
        /// </summary>
        ~RecordItem()
        {
            _ImageData = null;
            _Entry = null;
        }
        public RecordItem(String Name, String Value)
        {
            _Name = Name;
            _Value = Value;
            _ImageData = null;
            _Entry = null;
            _Type = RecordItemType.Text;
        }
        public RecordItem(String Name, byte[] Image)
        {
            _Name = Name;
            _Value = "";
            _Type = RecordItemType.Base64Image;

            // The image bytes are copied, so later changes to the caller's array do not reach this
            // item. A null Image throws.
            _ImageData = new byte[Image.Length];
            _Entry = null;
            System.Buffer.BlockCopy(Image, 0, _ImageData, 0, Image.Length);
        }
        public RecordItem(BasicTypeEntry Entry)
        {
            _Name = Entry.Name;
            // Value is read once here, while the formatters call _Entry.GetValueString each time.
            // After the entry changes, Value and the XML output can therefore differ.
            _Value = Entry.GetValueString();
            _Type = RecordItemType.BasicTypeEntry;
            _ImageData = null;
            _Entry = Entry;
        }
        #endregion


        #region "Properties"
        public RecordItemType Type
        {
            get { return _Type; }
            set { _Type = value; }
        }
        public String Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        public String Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
        public byte[] ImageData
        {
            get { return _ImageData; }
            set { _ImageData = value; }
        }
        public BasicTypeEntry Entry
        {
            get { return _Entry; }
            set { _Entry = value; }
        }
        #endregion "Properties"

        #region "Methods"
        public override string ToString()
        {
            String str = "<" + _Name + ">";
            // If building the content throws, for example because _ImageData or _Entry is null,
            // str still holds only the opening tag. The result is then an empty element such as
            // "<MEAS.Val></MEAS.Val>".
            try
            {
                if (_Type == RecordItemType.Text)
                {
                    // Example: Name "A" with Value "x<y" gives "<A>x&lt;y</A>". Name itself is
                    // written without encoding.
                    str = str + XmlUtils.HtmlEncodeSpecialChars(_Value);
                }
                else if (_Type == RecordItemType.Base64Image)
                {
                    str = str + Convert.ToBase64String(_ImageData);
                }
                else if (_Type == RecordItemType.BasicTypeEntry)
                {
                    str = str + XmlUtils.HtmlEncodeSpecialChars(_Entry.GetValueString());
                }
            }
            catch
            {
                str = (str != null) ? str : "";
            }
            str = str + "</" + _Name + ">";
            return str;
        }

        /// <summary>
        /// Unlike ToString, this has no try block, so a null _ImageData or _Entry throws to the
        /// caller. Example: a Text item "A" with value "1" gives &lt;A
        /// type="string"&gt;1&lt;/A&gt;.
        /// </summary>
        public String ToTypedXmlString()
        {
            String stype = "";
            if (_Type == RecordItemType.Text)
            {
                stype = "string";
            }
            else if (_Type == RecordItemType.Base64Image)
            {
                stype = "base64image";
            }
            else if (_Type == RecordItemType.BasicTypeEntry)
            {
                stype = _Entry.GetXMLTypeString();
            }

            String str = "<" + _Name + " type=\"" + stype + "\">";

            if (_Type == RecordItemType.Text)
            {
                str = str + XmlUtils.HtmlEncodeSpecialChars(_Value);
            }
            else if (_Type == RecordItemType.Base64Image)
            {
                str = str + Convert.ToBase64String(_ImageData);
            }
            else if (_Type == RecordItemType.BasicTypeEntry)
            {
                str = str + XmlUtils.HtmlEncodeSpecialChars(_Entry.GetValueString());
            }
            str = str + "</" + _Name + ">";
            return str;
        }
        /// <summary>
        /// Quotes in the value are encoded as &amp;quot;, so they cannot end the attribute early,
        /// and Base64 text contains no quote characters.
        /// </summary>
        public String ToValueAttribXmlString()
        {
            String str = "<" + _Name + " value=\"";

            if (_Type == RecordItemType.Text)
            {
                str = str + XmlUtils.HtmlEncodeSpecialChars(_Value);
            }
            else if (_Type == RecordItemType.Base64Image)
            {
                str = str + Convert.ToBase64String(_ImageData);
            }
            else if (_Type == RecordItemType.BasicTypeEntry)
            {
                str = str + XmlUtils.HtmlEncodeSpecialChars(_Entry.GetValueString());
            }
            str = str + "\" />";
            return str;
        }
        /// <summary>
        /// Returns the raw value without escaping. A Text item whose Value is null gives "".
        /// </summary>
        public String ToTextString()
        {
            String str = "";
            if (_Type == RecordItemType.Text)
            {
                str = str + _Value;
            }
            else if (_Type == RecordItemType.Base64Image)
            {
                str = str + Convert.ToBase64String(_ImageData);
            }
            else if (_Type == RecordItemType.BasicTypeEntry)
            {
                str = str + _Entry.GetValueString();
            }
            return str;
        }

        /// <summary>
        /// For images, a ByteArrayEntry gets a copy of the image data. The BasicTypeEntry is
        /// returned as the same object, not a copy.
        /// </summary>
        public BasicTypeEntry GetBasicTypeEntryValue()
        {
            // Any exception, or a _Type outside the three handled kinds, gives null. For Text, a
            // new StringEntry named after Name receives Value.
            BasicTypeEntry cRet = null;
            try
            {
                if (Type == RecordItemType.Text)
                {
                    cRet = new StringEntry(Name);
                    cRet.Value = Value;
                }
                else if (Type == RecordItemType.Base64Image)
                {
                    cRet = new ByteArrayEntry(Name);
                    cRet.Value = ImageData;
                }
                else if (Type == RecordItemType.BasicTypeEntry)
                {
                    cRet = Entry;
                }
                else
                {
                    cRet = null;
                }
            }
            catch
            {
                cRet = null;
            }
            return cRet;
        }
        #endregion "Methods"
    }
}
