using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.IO;
using VELSATO.Interface;

namespace VELSATO.XML
{
    public static class XmlUtils
    {
        #region "XML Helper Functions"
        /// <summary>
        /// &amp;amp; is decoded last so that &amp;amp;gt; turns into &amp;gt; and not into &gt;.
        /// </summary>
        public static String HtmlDecodeSpecialChars(String strValue)
        {
            strValue = strValue.Replace("&gt;", ">");
            strValue = strValue.Replace("&lt;", "<");
            strValue = strValue.Replace("&quot;", "\"");
            strValue = strValue.Replace("&#92;", "\\");
            strValue = strValue.Replace("&amp;", "&");

            return strValue;
        }
        /// <summary>
        /// &amp; is encoded first; done later, it would double-encode the &amp;s produced by the
        /// other replacements.
        /// </summary>
        public static String HtmlEncodeSpecialChars(String strValue)
        {
            strValue = strValue.Replace("&", "&amp;");
            strValue = strValue.Replace(">", "&gt;");
            strValue = strValue.Replace("<", "&lt;");
            strValue = strValue.Replace("\"", "&quot;");
            strValue = strValue.Replace("\\", "&#92;");

            return strValue;
        }
        /// <summary>
        /// Every character outside 0-9, A-Z and a-z (plus characters between 'Z' and 'a' excluded
        /// too) is written as a character reference &amp;#code; with its decimal number.
        /// </summary>
        public static String HtmlEncodeSpecialCharEx(String strValue)
        {
            StringBuilder cSB = new StringBuilder();
            for (int i = 0; i < strValue.Length; i++)
            {
                char ch;
                ch = strValue[i];
                if ((ch < '0') || (ch > 'z') || ((ch > 'Z') && (ch < 'a')))
                    cSB.Append("&#" + System.Convert.ToString((int)ch)).Append(';');
                else
                    cSB.Append(System.Convert.ToString(ch));
            }
            return cSB.ToString();
        }

        /// <summary>
        /// Help Function
        /// </summary>
        /// <param name="XsdSchemFileName"></param>
        /// <returns>XML String with one element value - to overtake the attributes; "" when the
        /// schema gives no element names</returns>
        public static String CreateXmlFromXsdSchemaFile(String XsdSchemFileName)
        {
            // Create an XML data stream using the
            // classes in System.Xml.Linq.
            String[] _XSDSchemaElementList = XmlUtils.CreateElementNameListFromXSDSchema(XsdSchemFileName);
            if ((_XSDSchemaElementList == null) || (_XSDSchemaElementList.Length == 0)) return "";

            XDocument _XmlDoc = new XDocument();
            XmlWriter xmlwriter = _XmlDoc.CreateWriter();
            
            xmlwriter.WriteStartDocument();

            // use the first element for the xml root element
            xmlwriter.WriteStartElement(_XSDSchemaElementList[0]);

            // add rest elements to the xml file
            int i = 0;
            foreach (string item in _XSDSchemaElementList)
            {
                if (i++ > 0)
                {
                    xmlwriter.WriteStartElement(item);
                    xmlwriter.WriteAttributeString("value", "");
                    xmlwriter.WriteEndElement();
                }
            }
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndDocument();
            xmlwriter.Close();

            string XmlString = _XmlDoc.ToString();
            _XmlDoc = null;
            return XmlString;
        }

        /// <returns>False ... Validation Error
        ///          True  ... Validated and data are accepted</returns>
        public static bool ValidateData(ref String strDaten, String ValidateSchemaFileName, bool bfExtend = true)
        {
            bool bfReturn = true;
            int ValidateState = 0;
            bool bfExtended = false;

            if (ValidateSchemaFileName.Length > 0)
            {
                try
                {
                    XmlSchemaSet schemas = new XmlSchemaSet();
                    schemas.Add("", ValidateSchemaFileName);
                    XDocument doc = XDocument.Parse(strDaten);

                    // Get the Element List, to add as default the missing items
                    String[] ElementNames = XmlUtils.CreateElementNameListFromXSDSchema(ValidateSchemaFileName);

                    // attach validation schema
                    ValidationEventHandler eventHandler = null;

                    try
                    {
                        int loop = 0;
                        // Validation runs again after each added element, at most about 256 times,
                        // so one missing element is fixed per pass.
                        do
                        {
                            bfReturn = true;
                            ValidateState = 0;
                            if (eventHandler == null)
                            {
                                // The handler is built once and shares the locals bfReturn,
                                // ValidateState and bfExtended with every pass.
                                eventHandler =
                               (sender, args) =>
                               {
                                   bfReturn = false;

                                   if (sender is XElement)
                                   {
                                       // try simple fix for wrong data,
                                       // missing elements - correct it, if possible with XSD-Schema file
                                       if ((bfExtend) && (ElementNames != null))
                                       {
                                           XElement sEle = (XElement)sender;

                                           // missing element count ...
                                           int idx = 0;
                                           bool bfFound = false;
                                           // idx ends at the position of the failing element in
                                           // the schema list
                                           foreach (String elemname in ElementNames)
                                           {
                                               if ((XName)elemname == sEle.Name)
                                               {
                                                   bfFound = true;
                                                   break;
                                               }
                                               else
                                               {
                                                   idx++;
                                               }
                                           }
                                           // only an element that is not already before it can be the missing one
                                           if ((bfFound == true) && (idx > 0) && !sEle.ElementsBeforeSelf(ElementNames[idx - 1]).Any())
                                           {
                                               // try to add missing Item one position before the elemant where it was found
                                               sEle.AddBeforeSelf(new XElement(ElementNames[idx - 1]));
                                               ValidateState = 1;  // set to retry validation with corrected data
                                               bfExtended = true;
                                           }
                                       
                                           // if there are more errors in the xml file, the message interupts here
                                           // so do not care about all errors at the moment only the
                                           // ones which can be fixed by the preceding.
                                           return;
                                       }                                    
                                   }
                                   else
                                   {
                                       ValidateState = -1; // Validation error from inside the validation process
                                   }
                               };
                            }

                            // The last argument makes Validate also add schema information to the
                            // nodes.
                            doc.Validate(schemas, eventHandler, true);

                        } while ((ValidateState == 1) && (loop++ < 255));
                        // A pass that ended with ValidateState 1 means the loop limit was reached,
                        // so the data counts as failed.
                        if(ValidateState != 0) bfReturn = false;
                        schemas = null; // remove it from memory
                    }
                    catch
                    {
                        bfReturn = false;
                    }

                    if (bfExtended == true)
                    {
                        strDaten = doc.ToString();
                    }
                }
                catch
                {
                    bfReturn = false;
                }
            }
            return bfReturn;
        }
        /// <summary>
        /// Returns the values of all name attributes of xsd:element nodes, in document order, or
        /// null when the file cannot be loaded. Only the prefix xsd is recognised.
        /// </summary>
        public static String[] CreateElementNameListFromXSDSchema(String XsdSchemaFilePath)
        {
            String[] TAGS = null;

            try
            {
                XmlDocument doc = new XmlDocument();
                // The schema is loaded without resolving external references.
                doc.XmlResolver = null;
                doc.Load(XsdSchemaFilePath);
                XmlElement root = doc.DocumentElement;

                List<string> stringList = new List<string>();
                foreach (XmlNode child in root.ChildNodes)
                {
                    AddChilElementNames(ref stringList, child);
                }

                TAGS = new string[stringList.Count];
                stringList.CopyTo(TAGS);
                stringList.Clear();
                stringList = null;
            }
            catch
            {
                TAGS = null;
            }

            return TAGS;
        }
        /// <summary>
        /// Names and values are comma separated lists kept at the same positions. Sets Data for
        /// ElementName in both the list and the XML. Returns 0, -2 when XMLData is not valid XML
        /// (the lists are still updated).
        /// </summary>
        public static int Data2Datenfeld(String Data, String ElementName,
                                    ref String XMLData,
                                    ref String strDatenfeldNamen,
                                    ref String strDatenfeldWerte)
        {
            int iRC = 0;
            int idx = -1;

            // make string arrays
            String[] strDN;
            String[] strDaten;

            strDN = StringUtils.ReplaceKommaInQuotedString(strDatenfeldNamen).Split(new char[] { ',' });
            strDaten = StringUtils.ReplaceKommaInQuotedString(strDatenfeldWerte).Split(new char[] { ',' });

            // insert data element
            for (int _loop = 0; _loop < strDN.Length; _loop++)
            {
                if (strDN[_loop] == ElementName)
                {
                    idx = _loop;
                    break;
                }
            }
            if (idx == -1)
            {
                // element not in the list, so add this
                Array.Resize(ref strDN, strDN.Length + 1); ;
                // A new name is added to both arrays, so a values list shorter than the names list
                // puts the value at a position that does not match the name.
                Array.Resize(ref strDaten, strDaten.Length + 1); ;
                strDN[strDN.Length - 1] = ElementName;
                idx = strDaten.Length - 1;
            }

            if (idx >= 0)
            {
                strDaten[idx] = Data;

                // also in the XMLData insert at the right position - if its a real XML Document
                try
                {
                    XDocument doc = XDocument.Parse(XMLData);
                    // look for the root element
                    bool bfFound = false;
                    // Every matching child gets the value, not just the first.
                    foreach (XElement childElement in doc.Root.Elements())
                    {
                        string name = childElement.Name.LocalName;
                        if (name == ElementName)
                        {
                            bfFound = true;
                            if (childElement.Attribute("value") == null)
                            {
                                childElement.SetAttributeValue("value", Data);
                            }
                            else
                            {
                                childElement.Attribute("value").Value = Data;
                            }
                        }
                    }
                    // Element not found in the entire defined XML - Scheme, so add it at the
                    // end of the List. It could get a striped display with this element
                    if (!bfFound)
                    {
                        // A missing element is added at the end of the root with the value in a
                        // value attribute.
                        doc.Root.SetElementValue(ElementName, "");
                        doc.Root.Element(ElementName).SetAttributeValue("value", Data);
                    }
                    XMLData = GetXmlString(ref doc);
                }
                catch
                {
                    iRC = -2;
                }
            }
            else
            {
                iRC = -1;
            }
            strDatenfeldWerte = "";
            for (int n = 0; n < strDaten.Length; n++)
            {
                // Restore commas
                strDaten[n] = strDaten[n].Replace('\u001B', ',');
                // Trailing spaces are removed from every value.
                strDaten[n] = strDaten[n].TrimEnd(new char[] { ' ' });  // nothing may have the value ""
                if (n < (strDaten.Length - 1))
                    strDatenfeldWerte = strDatenfeldWerte + strDaten[n] + ",";
                else
                    strDatenfeldWerte = strDatenfeldWerte + strDaten[n];

            }
            strDatenfeldNamen = "";
            for (int n = 0; n < strDN.Length; n++)
            {
                // Restore commas
                strDN[n] = strDN[n].Replace('\u001B', ',');
                strDN[n] = strDN[n].TrimEnd(new char[] { ' ' });  // nothing may have the value ""
                if (n < (strDN.Length - 1))
                    strDatenfeldNamen = strDatenfeldNamen + strDN[n] + ",";
                else
                    strDatenfeldNamen = strDatenfeldNamen + strDN[n];
            }
            return iRC;
        }
        /// <summary>
        /// Writes through XmlTextWriter without formatting; the writer is not flushed before
        /// reading, so its output depends on it writing straight through to the StringWriter.
        /// </summary>
        public static String GetXmlString(ref XDocument cDocument)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter tx = new XmlTextWriter(sw);
            cDocument.WriteTo(tx);
            return sw.ToString();
        }
        /// <summary>
        /// Same as the overload above, without XML data; always returns 0 because idx is never
        /// negative here.
        /// </summary>
        public static int Data2Datenfeld(String Data, String ElementName,
                                    ref String strDatenfeldNamen,
                                    ref String strDatenfeldWerte)
        {
            int iRC = 0;
            int idx = -1;

            // make string arrays
            String[] strDN;
            String[] strDaten;

            strDN = StringUtils.ReplaceKommaInQuotedString(strDatenfeldNamen).Split(new char[] { ',' });
            strDaten = StringUtils.ReplaceKommaInQuotedString(strDatenfeldWerte).Split(new char[] { ',' });

            // insert data element
            for (int _loop = 0; _loop < strDN.Length; _loop++)
            {
                if (strDN[_loop] == ElementName)
                {
                    idx = _loop;
                    break;
                }
            }
            if (idx == -1)
            {
                // element not in the list, so add this
                Array.Resize(ref strDN, strDN.Length + 1); ;
                Array.Resize(ref strDaten, strDaten.Length + 1); ;
                strDN[strDN.Length - 1] = ElementName;
                idx = strDaten.Length - 1;
            }

            if (idx >= 0)
            {
                strDaten[idx] = Data;
            }
            else
            {
                iRC = -1;
            }
            strDatenfeldWerte = "";
            for (int n = 0; n < strDaten.Length; n++)
            {
                // Restore commas
                strDaten[n] = strDaten[n].Replace('\u001B', ',');

                strDaten[n] = strDaten[n].TrimEnd(new char[] { ' ' });// nothing may have the value ""

                if (n < (strDaten.Length - 1))
                {
                    strDatenfeldWerte = strDatenfeldWerte + strDaten[n] + ",";
                }
                else
                {
                    strDatenfeldWerte = strDatenfeldWerte + strDaten[n];
                }
            }
            strDatenfeldNamen = String.Join(",", strDN).Replace('\u001B', ',');
            return iRC;
        }
        #endregion "XML Helper Functions"

        #region "Private Methods"

        /// <summary>
        /// Adds the name of an xsd:element node, and also the names of its direct children, which
        /// the recursive call then adds again for child elements, so names can appear twice.
        /// </summary>
        private static void AddChilElementNames(ref List<String> lstStrings, XmlNode ele)
        {
            if (ele.Name.Contains("xsd:element"))
            {
                // get the attributes
                foreach (XmlAttribute attrib in ele.Attributes)
                {
                    if (attrib.Name == "name")
                    {
                        lstStrings.Add(attrib.Value);
                    }
                }
            }

            foreach (XmlNode child in ele.ChildNodes)
            {
                // get also the description now
                // comments and text nodes have no attributes
                if (ele.Name.Contains("xsd:element") && (child.Attributes != null))
                {
                    // get the attributes
                    foreach (XmlAttribute attrib in child.Attributes)
                    {
                        if (attrib.Name == "name")
                        {
                            lstStrings.Add(attrib.Value);
                        }
                    }
                }
                AddChilElementNames(ref lstStrings, child);
            }
        }
        #endregion "Private Methods"
    }
}
