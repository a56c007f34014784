/*
 * Reads an Intel HEX file line by line into IntelHexFileLine records and notes whether any line
 * used an extended linear address. Each line's parser relies on a static base address, so lines
 * must be parsed in file order, as LoadFile does.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Threading;

namespace VELSATO.Printer
{
    public class IntelHexFile
    {
        #region internal types
        public enum eRecordType
        {
            DataRecord = 0,
            EndOfFileRecord = 1,
            ExtendedSegmentAddressRecord = 2,
            StartSegmentAddressRecord = 3,
            ExtendedLinearAddressRecord = 4,
            StartLinearAddressRecord = 5
        }
        #endregion

        #region Members
        private bool _Is32BitAdress = false;
        private string _Filename = "";
        private List<IntelHexFileLine> _HexFileLines;
        #endregion

        #region Properties
        public bool Is32BitAddress
        { get { return _Is32BitAdress; } }

        public string Filename
        { get { return _Filename; } }

        public List<IntelHexFileLine> HexFileLines
        { get {return _HexFileLines; } }
        #endregion

        public IntelHexFile()
        {
            _HexFileLines = new List<IntelHexFileLine>();
        }

        /// <summary>
        /// Throws ArgumentException for a missing file, and a plain Exception naming the file if it
        /// cannot be opened. A malformed line throws from the IntelHexFileLine constructor, and the
        /// reader and stream are closed in either case. Parsed lines are appended to HexFileLines,
        /// which is never cleared here, so a second load adds to the first.
        /// </summary>
        public void LoadFile(string vsFilename)
        {
            if (!System.IO.File.Exists(vsFilename))
                throw new System.ArgumentException(string.Format("Die Datei '{0}' existiert nicht", vsFilename));

            _Filename = vsFilename;

            string line;
            System.IO.FileStream fs;
            System.IO.StreamReader sr;

            try
            {
                fs = new FileStream(vsFilename, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(fs);
            }
            catch
            {
                throw new System.Exception(string.Format("Fehler beim Öffnen der Datei '{0}'", vsFilename));
            }

            try
            {
                while (!sr.EndOfStream)
                {
                    line = sr.ReadLine();
                    IntelHexFileLine newLine = new IntelHexFileLine(line);
                    _Is32BitAdress |= newLine.Is32BitAddress;
                    _HexFileLines.Add(newLine);
                    // Yields the rest of the time slice after each line.
                    Thread.Sleep(0);
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                sr.Close();
                fs.Close();
            }
        }


    }
}
