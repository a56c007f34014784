using System.IO;
using System.Collections.Generic;

namespace VELSATO.Files
{
    /// <summary>
    /// Lists file paths in a folder, with or without its subfolders.
    /// </summary>
    public static class FileList
    {
        /// <summary>
        /// Recursively get the file names from a given directory and found subdirectories using a 
        /// specific filter.
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static List<string> AddDirectory(string directory, string filter)
        {
            List<string> files = new List<string>();

            //Add the files found directly in the root.
            files.AddRange(AddFiles(directory, filter));

            //Do the same recursively for all subdirectories.
            foreach (string subDir in Directory.GetDirectories(directory))
            {
                files.AddRange(AddDirectory(subDir, filter));
            }

            return files;
        }

        /// <summary>
        /// Add files from a specific directory.
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static List<string> AddFiles(string directory, string filter)
        {
            List<string> files = new List<string>();

            foreach (string file in Directory.GetFiles(directory,filter))
            {
                files.Add(file);
            }

            return files;
        }

    }
}
