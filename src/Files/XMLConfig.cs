/*
 * Saves and loads a settings object as XML using the object's runtime type, so the public
 * read/write properties of a derived class are written and read along with ConfigVersion. Loading
 * first deserializes a temporary copy, then hands it to the virtual CopyData so the derived class
 * moves its values into the live instance, and ends by calling the virtual CheckValidConfiguration
 * hook. When loading from a file, XML elements the serializer does not recognize are routed to the
 * overridable HandleUnknownElements. Loads return 0 on success and -1 on failure; writing lets
 * exceptions escape.
 */
using System.Xml.Serialization;
using System.IO;

namespace VELSATO.Files
{
    public class XMLConfig
    {
       
        protected int _ConfigVersion;        
        protected int _ClassVersion;
        protected bool _FileConverted;

        public int ConfigVersion
        {
            get { return (_ConfigVersion); }
            set { _ConfigVersion = value; }
        }

        /// <summary>
        /// Has no setter, so XmlSerializer neither writes nor reads it; only derived classes can
        /// change the backing field.
        /// </summary>
        public int ClassVersion
        {
            get { return (_ClassVersion); }
        }

        public bool FileConverted
        {
            get { return (_FileConverted); }
        }

        public XMLConfig()
        {
           
            _ConfigVersion = 0;
            _ClassVersion = 0;
            _FileConverted = false;

        }

        public virtual int WriteToFile(string file)
        {
            XmlSerializer xs;
            StreamWriter sw1;

            // Building the serializer from GetType() rather than XMLConfig includes every public
            // read/write property of the derived class; File.CreateText replaces any existing
            // file.
            xs = new XmlSerializer(this.GetType());
            using (sw1 = File.CreateText(file))
            {
                xs.Serialize(sw1, this);

                sw1.Flush();
                sw1.Close();
            }

            xs = null;

            return 0;
           
        }

        public virtual int ReadFromFile(string file)
        {
            XmlSerializer xs;
            StreamReader sr = null;

            try
            {
                xs = new XmlSerializer(this.GetType());
                xs.UnknownElement += new XmlElementEventHandler(this.xs_UnknownElement);
                sr = File.OpenText(file);
                // The cast holds because the serializer was built for this instance's own type,
                // which derives from XMLConfig.
                XMLConfig xc = (XMLConfig)xs.Deserialize(sr);

                this.CopyData(xc);

                // The reader is reopened at the start of the file and deserialized a second time;
                // the resulting object is not kept, so this pass has effect only through the
                // UnknownElement handler.
                if (sr != null)
                {
                    sr.Close();     
                    sr = File.OpenText(file);
                }

                xs.Deserialize(sr);
            }
            catch
            {
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                }

                // A missing file or malformed XML returns -1 and skips CheckValidConfiguration; if
                // the failure comes after CopyData, the copied values stay in this instance.
                return-1;
            }

            if (sr != null)
            {
                sr.Close();
                sr.Dispose();
            }

            if (xs != null)
            {
                xs = null;
            }

            CheckValidConfiguration();

            return 0;
        }

        /// <summary>
        /// Copies only ConfigVersion; derived fields reach this instance only through overrides.
        /// </summary>
        public virtual void CopyData(XMLConfig c)
        {            
            this.ConfigVersion = c.ConfigVersion;
        }

        public virtual bool  ConfigDifferent(XMLConfig c)
        {
            return (ConfigVersion != c.ConfigVersion);
        }

        private void xs_UnknownElement(object sender, XmlElementEventArgs e)
        {
            HandleUnknownElements(sender, e);               
        }

        protected virtual void HandleUnknownElements(object sender, XmlElementEventArgs e)
        {
        }

        public virtual int ReadFromStream(ref MemoryStream sStream)
        {
            XmlSerializer xs;

            try
            {
                xs = new XmlSerializer(this.GetType());
                XMLConfig xc = (XMLConfig)xs.Deserialize(sStream);

                this.CopyData(xc);

                // Rewinding to 0 makes the second pass read from the start even if the first began
                // mid-stream; no UnknownElement handler is attached on this path.
                sStream.Position = 0;

                xs.Deserialize(sStream);
            }
            catch
            {
                return -1;
            }

        


            if (xs != null)
            {
                xs = null;
            }

            CheckValidConfiguration();

            return 0;
        }

        protected virtual void CheckValidConfiguration()
        {
        }
}
}
