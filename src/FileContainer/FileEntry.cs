/*
 * Holds one stored file: its name, the directory prefix it came from, a private copy of its bytes,
 * a type and a description. It is marked serializable so the container can write it with
 * BinaryFormatter.
 */
using System;
using System.IO;

namespace FileContainer
{
    [Serializable]
    public class FileEntry
    {
        private string _Filename;
        private string _RelativePath;
        private string _Description;
        private byte[] _Data;
        private FileType _Type;

        public string Filename
        {
            get { return _Filename; }
        }
        public string RelativePath
        {
            get { return _RelativePath; }
        }
        public byte[] Data
        {
            get { return _Data; }
        }

        public FileEntry()
        {
            _Filename = "FileEntry.txt";
            _RelativePath = ".\\";
            _Description = "This is a generic FileEntry without data!";
            _Data = null;
            _Type = FileType.Unknown;
        }
        public FileEntry(string filename, FileType type, byte[] data)
        {
            SetFileData(filename, type, data);
            _Description = "";
        }
        public FileEntry(string filename, FileType type, byte[] data, string description)
        {
            SetFileData(filename, type, data);
            _Description = description;
        }

        private void SetFileData(string filename, FileType type, byte[] data)
        {
            // Splits the path into name and prefix. For example, C:\docs\a.txt gives Filename
            // a.txt and RelativePath C:\docs\, and joining the two restores the input string.
            _Filename = Path.GetFileName(filename);
            _RelativePath = filename.Substring(0, filename.Length - _Filename.Length);

            // The bytes are copied into a new array, so the caller's buffer can change afterwards
            // without affecting the entry. Null data throws here.
            _Data = new byte[data.Length];
            Buffer.BlockCopy(data, 0, _Data, 0, data.Length);

            _Type = type;

        }

        ~FileEntry()
        {
        }
    }
}
