/*
 * Adds a school identifier to the encrypted file container, returns the first XML entry as text,
 * and shrinks images before storing them. The school identifier is written after the base fields.
 * Reading and writing still run through the base class, which calls the two overridden
 * serialization hooks in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;


namespace FileContainer
{
    public class ANEduCardContainer : ANFileCryptContainer
    {
        protected string _SchoolID;

        public string SchoolID
        {
            get { return _SchoolID; }
            set { _SchoolID = value; }
        }

        public ANEduCardContainer()
        {
            _SchoolID = "";
        }

        /// <summary>
        /// Writes the base fields in the base order and then adds the school identifier as a fourth
        /// object. DeserializeMe must read them back in exactly this order.
        /// </summary>
        protected override byte[] SerializeMe(BinaryFormatter ser)
        {
            MemoryStream ms = new MemoryStream();

            ser.Serialize(ms, _Files);
            ser.Serialize(ms, _CreatedOn);
            ser.Serialize(ms, _ChangedOn);
            ser.Serialize(ms, _SchoolID);

            return ms.ToArray();
        }

        /// <summary>
        /// A file written by the base container holds only three objects, so the fourth Deserialize
        /// reaches the end of the stream and throws. ReadFromFile then returns -1, with the first
        /// three fields already replaced.
        /// </summary>
        protected override void DeserializeMe(MemoryStream ms, BinaryFormatter ser)
        {
            _Files = ser.Deserialize(ms) as List<FileEntry>;
            _CreatedOn = ser.Deserialize(ms) as string;
            _ChangedOn = ser.Deserialize(ms) as string;
            _SchoolID = ser.Deserialize(ms) as string;
        }

        public string GetXmlData()
        {
            string xml = "";
            try
            {
                // Only the stored file name is tested, ignoring case, and the first match in list
                // order wins. If no entry matches, the result stays empty.
                FileEntry entry = _Files.Find(x => x.Filename.ToUpper().EndsWith(".XML"));
                if (entry != null)
                {
                    UTF8Encoding enc = new UTF8Encoding();
                    // The bytes are decoded as UTF-8 without stripping a byte order mark, so a
                    // leading mark stays as U+FEFF at the start of the string.
                    xml = enc.GetString(entry.Data);
                }
            }
            catch (Exception ex)
            {
                Logg("Exception on GetXmlData: " + ex.Message, true);
                xml = "";
            }
            return xml;
        }

        protected override void ImportFile(IncludeFilter filter, string fileName)
        {
            try
            {
                if ((filter == IncludeFilter.Text && fileName.ToUpper().EndsWith(".TXT")) ||
                    (filter == IncludeFilter.Xml && fileName.ToUpper().EndsWith(".XML")) ||
                    (filter == IncludeFilter.None))
                {
                    byte[] data = File.ReadAllBytes(fileName);
                    AddFile(fileName, FileType.Unknown, data, "");
                }
                else if (filter == IncludeFilter.Images)
                {
                    if (fileName.ToUpper().EndsWith(".BMP") ||
                        fileName.ToUpper().EndsWith(".JPG") || fileName.ToUpper().EndsWith(".JPEG") || fileName.ToUpper().EndsWith(".PNG"))
                    {
                        // Images are decoded, passed to the scaler with a 300 by 300 size and
                        // re-encoded as JPEG. A file such as logo.png is therefore stored under
                        // its original name but with JPEG bytes.
                        using (System.Drawing.Bitmap newImg = (System.Drawing.Bitmap)System.Drawing.Image.FromFile(fileName))
                        using (System.Drawing.Bitmap scaledImg = VELSATO.Imaging.ImageSizer.ZoomImageBySize(newImg, 300, 300))
                        {
                            byte[] data = VELSATO.Imaging.ImageConversion.ImageToByteArray(scaledImg, "JPEG");
                            AddFile(fileName, FileType.Unknown, data, "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logg("Exception on ImportFile: " + ex.Message, true);
            }
        }

    }
}
