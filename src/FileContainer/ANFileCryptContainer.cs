/*
 * Keeps a list of named byte blobs in memory, fills it from single files or whole directory trees,
 * and saves or loads it as one encrypted file or stream. Saving serializes the list and two
 * timestamp strings through a virtual hook, encrypts the result with the given password and writes
 * it out. Loading reverses these steps, with a binder limiting which types the formatter may
 * build. Derived containers add stored fields by overriding both hooks together, and can change
 * per-file filtering by overriding ImportFile. Failures are logged and reported as -1 rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;

namespace FileContainer
{
    public class ANFileCryptContainer
    {
        public enum IncludeFilter
        {
            None = 0,
            Images,
            Text,
            Xml
        }

        /// <summary>
        /// Each entry is keyed by RelativePath plus Filename, which for imported files is the full
        /// path they were read from.
        /// </summary>
        protected List<FileEntry> _Files;
        /// <summary>
        /// Both stamps are a local short date and a short time joined by " - ", so their format
        /// follows the current culture.
        /// </summary>
        protected string _CreatedOn;
        protected string _ChangedOn;
        protected VELSATO.Logger _Log;

        public string CreatedOn
        {
            get { return _CreatedOn; }
        }
        public string ChangedOn
        {
            get { return _ChangedOn; }
        }

        public ANFileCryptContainer()
        {
            _Files = new List<FileEntry>();
        }
        
        ~ANFileCryptContainer()
        {
            if (_Files != null)
            {
                for (int i = 0; i < _Files.Count; i++)
                {
                    _Files[i] = null;
                }
            }
            _Files = null;
        }

        public virtual string GetExtension()
        {
            return "*.ctx";
        }

        /// <summary>
        /// adds a single file to the container
        /// </summary>
        /// <param name="filename">fully qualified path with file name</param>
        /// <param name="type">file type, used internally for download type</param>
        /// <param name="data">file read as byte array</param>
        /// <param name="desc">description of file</param>
        /// <returns>0 when added, 1 when already contained, -1 on error</returns>
        public int AddFile(string filename, FileType type, byte[] data, string desc)
        {
            int ret = 0;
            try
            {
                // This uses the fuzzy lookup, so a path that is a case-insensitive substring of an
                // existing key also counts as present. For example, with C:\d\a.txt.bak stored,
                // adding C:\d\a.txt returns 1 and adds nothing.
                FileEntry entry = GetFileData(filename, true);
                if (entry != null)
                {
                    ret = 1;
                }
                else
                {
                    // The entry copies the bytes, so later changes to data do not reach the
                    // container. A null data array throws inside the constructor and yields -1.
                    FileEntry file = new FileEntry(filename, type, data, desc);
                    _Files.Add(file);
                }
            }
            catch (Exception ex)
            {
                ret = -1;
                Logg("Exception on AddFile: " + ex.Message, true);
            }
            return ret;
        }

        /// <summary>
        /// Writes the encrypted container to a file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="password"></param>
        /// <returns>0 on success, -1 on error</returns>
        public int WriteToFile(string filename, string password)
        {
            int state = 0;
            try
            {
                // The creation stamp is reset when the target file does not exist yet or the
                // container has no creation stamp. Otherwise only the change stamp moves.
                if (!File.Exists(filename) || _CreatedOn == null)
                {
                    _CreatedOn = DateTime.Now.ToShortDateString() + " - " + DateTime.Now.ToShortTimeString();
                    _ChangedOn = _CreatedOn;
                }
                else
                {
                    _ChangedOn = DateTime.Now.ToShortDateString() + " - " + DateTime.Now.ToShortTimeString();
                }
                BinaryFormatter ser = new BinaryFormatter();

                byte[] serializedData = SerializeMe(ser);


                // An empty or null password is replaced by a fixed fallback. ReadFromFile does the
                // same, so it can still decrypt the result.
                if (password == null || password == "")
                {
                    password = "DEFAULT_PASSWORD_PLACEHOLDER";
                }

                // encrypt data
                byte[] dataEnc = VELSATO.Crypto.Encryption.EncryptByteArray(serializedData, password);

                MemoryStream ms = new MemoryStream(dataEnc);
                // The whole encrypted buffer is built before the file is opened, so a failure in
                // serialization or encryption leaves an existing file as it was.
                using (FileStream fs = File.Create(filename))
                {
                    ms.CopyTo(fs);
                }
            }
            catch (Exception ex)
            {
                state = -1;
                Logg("Exception on WriteToFile: " + ex.Message, true);
            }

            return state;
        }

        /// <summary>
        /// Returns a filestream in ref to be used as download through WCF or something else 
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="password"></param>
        /// <returns>0 on success, -1 on error</returns>
        public int WriteToStream(ref MemoryStream stream, string password)
        {
            int state = 0;
            // The stream is cleared first, so the caller sees null whenever -1 is returned.
            stream = null;
            try
            {
                // Unlike WriteToFile, both stamps are always reset here, so the streamed copy
                // shows the current time as both its creation and change time.
                _CreatedOn = DateTime.Now.ToShortDateString() + " - " + DateTime.Now.ToShortTimeString();
                _ChangedOn = _CreatedOn;

                BinaryFormatter ser = new BinaryFormatter();

                byte[] serializedData = SerializeMe(ser);


                if (password == null || password == "")
                {
                    password = "DEFAULT_PASSWORD_PLACEHOLDER";
                }

                // encrypt data
                byte[] dataEnc = VELSATO.Crypto.Encryption.EncryptByteArray(serializedData, password);

                // The stream wraps the encrypted bytes with its position at 0, ready to be read
                // from the start.
                stream = new MemoryStream(dataEnc);
            }
            catch (Exception ex)
            {
                stream = null;
                state = -1;
                Logg("Exception on WriteToFile: " + ex.Message, true);
            }

            return state;
        }

        /// <summary>
        /// Serializes data in container to binary data
        /// </summary>
        /// <param name="ser">serializer instance used</param>
        /// <returns>serialized data as byte array</returns>
        protected virtual byte[] SerializeMe(BinaryFormatter ser)
        {
            // The three objects are written back to back into one stream, and DeserializeMe reads
            // them in the same order. Overrides must keep both sides in step.
            MemoryStream ms = new MemoryStream();

            ser.Serialize(ms, _Files);
            ser.Serialize(ms, _CreatedOn);
            ser.Serialize(ms, _ChangedOn);

            return ms.ToArray();
        }

        public int ReadFromFile(string filename, string password)
        {
            int state = 0;
            try
            {   // read encrypted binary data
                MemoryStream msCryp = new MemoryStream();
                using (FileStream fs = File.OpenRead(filename))
                {
                    fs.CopyTo(msCryp);
                }

                if (password == null || password == "")
                {
                    password = "DEFAULT_PASSWORD_PLACEHOLDER";
                }

                // If decryption throws, DeserializeMe never runs, so -1 is returned and the
                // current contents stay as they were.
                Byte[] decData = VELSATO.Crypto.Encryption.DecryptByteArray(msCryp.ToArray(), password);

                MemoryStream ms = new MemoryStream(decData);

                BinaryFormatter ser = new BinaryFormatter();
                // The binder is attached before the first Deserialize call, so every type named in
                // the data passes through it.
                ser.Binder = new ContainerBinder();

                DeserializeMe(ms, ser);
            }
            catch (Exception ex)
            {
                state = -1;
                Logg("Exception on WriteToFile: " + ex.Message, true);
            }
            return state;
        }

        protected virtual void DeserializeMe(MemoryStream ms, BinaryFormatter ser)
        {
            // A value of an unexpected type becomes null through the as casts rather than
            // throwing, so _Files can be null after a load.
            _Files = ser.Deserialize(ms) as List<FileEntry>;
            _CreatedOn = ser.Deserialize(ms) as string;
            _ChangedOn = ser.Deserialize(ms) as string;
        }

        /// <summary>
        /// Lets the formatter build only the types the container itself writes (the file list, its
        /// entries and their file type), so a container file cannot create any other object.
        /// </summary>
        protected class ContainerBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError false, an unknown type name yields null. Null matches none of
                // the allowed types, so it is rejected as well.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != typeof(List<FileEntry>) && type != typeof(FileEntry[]) && type != typeof(FileEntry) && type != typeof(FileType))
                {
                    throw new SerializationException("Type not allowed in container: " + typeName);
                }
                return type;
            }
        }

        public List<string> GetFileList()
        {
            List<string> retLst = new List<string>();

            // Null entries are skipped. Each returned string is the same key that GetFileData
            // compares against.
            for (int i = 0; i < _Files.Count; i++)
            {
                if (_Files[i] != null)
                {
                    retLst.Add(_Files[i].RelativePath + _Files[i].Filename);
                }
            }


            return retLst;
        }

        public FileEntry GetFileData(string filename, bool tryContain = true)
        {
            FileEntry entry = null;
            try
            {
                // First throws when nothing matches, and the catch turns that into null. This pass
                // compares the full key exactly and case-sensitively.
                entry = _Files.First(x => (x.RelativePath + x.Filename) == filename);
            }
            catch
            {
                entry = null;
            }
            if (entry == null)
            {
                if(tryContain)
                {
                    try
                    {
                        // The fallback returns the first key, in insertion order, that contains
                        // the search text ignoring case. For example, searching for a.txt also
                        // matches C:\x\data.txt.
                        entry = _Files.First(x => (x.RelativePath + x.Filename).ToUpper().Contains(filename.ToUpper()));
                    }
                    catch
                    {
                        entry = null;
                    }
                }
            }

            return entry;
        }

        /// <summary>
        /// Imports the files directly in BaseDir first, then walks subdirectories depth first. A
        /// directory that cannot be listed stops the walk and returns -1, but files added so far
        /// stay in the container.
        /// </summary>
        public int ImportBaseDirectory(string BaseDir, IncludeFilter filter = IncludeFilter.None)
        {
            int ret = 0;
            try
            {
                AddFiles(BaseDir, filter);
                AddDirectory(BaseDir, filter);
            }
            catch (Exception ex)
            {
                ret = -1;
                Logg("Exception on ImportBaseDirectory: " + ex.Message, true);
            }
            return ret;
        }

        /// <summary>
        /// Recurses one level per subdirectory. It always returns 0, because listing errors
        /// propagate up to ImportBaseDirectory.
        /// </summary>
        private int AddDirectory(string directory, IncludeFilter filter = IncludeFilter.None)
        {
            int ret = 0;
            foreach (string subDir in Directory.GetDirectories(directory))
            {
                AddFiles(subDir, filter);
                AddDirectory(subDir, filter);
            }
            return ret;
        }

        private int AddFiles(string directory, IncludeFilter filter = IncludeFilter.None)
        {
            int ret = 0;
            foreach (string fileName in Directory.GetFiles(directory))
            {
                // ImportFile catches its own errors, so one unreadable file does not end the
                // import.
                ImportFile(filter, fileName);
            }
            return ret;
        }

        protected virtual void ImportFile(IncludeFilter filter, string fileName)
        {
            try
            {
                // Extensions are compared after upper-casing, so .Txt and .TXT both pass. None
                // imports every file regardless of extension.
                if ((filter == IncludeFilter.Text && fileName.ToUpper().EndsWith(".TXT")) ||
                    (filter == IncludeFilter.Xml && fileName.ToUpper().EndsWith(".XML")) ||
                    (filter == IncludeFilter.Images && (fileName.ToUpper().EndsWith(".BMP") ||
                        fileName.ToUpper().EndsWith(".JPG") || fileName.ToUpper().EndsWith(".JPEG") || fileName.ToUpper().EndsWith(".PNG"))) ||
                        filter == IncludeFilter.None)
                {
                    byte[] data = File.ReadAllBytes(fileName);
                    // The AddFile result is ignored, so files already present are skipped without
                    // notice.
                    AddFile(fileName, FileType.Unknown, data, "");
                }
            }
            catch (Exception ex)
            {
                Logg("Exception on ImportFile: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Writes to the trace output when asked to. It appends to a file log only when a ..\Logs
        /// directory exists relative to the current working directory.
        /// </summary>
        protected void Logg(string Data, bool bfLogToDebugView = true)
        {
            if (bfLogToDebugView)
                Trace.WriteLine(GetType().FullName + " :: " + Data);

            if (_Log == null && System.IO.Directory.Exists("..\\Logs"))
            {
                _Log = new VELSATO.Logger();
                // The log file is named after the runtime type, so a derived container logs to its
                // own file.
                _Log.FileName = "..\\Logs\\" + this.GetType().FullName + ".log";
                _Log.KeepLogFileOpen = false;
                _Log.AppendToLogFile = true;
            }
            if (_Log != null)
            {
                _Log.LogToFile_Date(Data);
                // The logger is stopped and dropped after each message, so a new one is built on
                // the next call and no file stays open in between.
                _Log.StopLogging();
            }
            _Log = null;
        }

    }
}
