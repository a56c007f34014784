/*
 * Static helpers that write a string to a file, read a file back as one string or as a list of
 * lines, and split a backslash-separated path into folder and file name. The writers report
 * failure through a bool and release their streams in finally. The readers call ReadLine in a
 * do-while loop, so an empty file still yields one null read. That null becomes "" in the string
 * readers and a null entry in the list readers.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace VELSATO.Files
{
    public static class TextFile
    {
        /// <param name="strText">data to add to the file</param>
        /// <param name="strFileName">complete path (optional) and filename of the file</param>
        /// <param name="fmMode">FileMode.Append or FileMode.Create</param>
        /// <returns><value>bool</value> true - no error, false other wise</returns>
        public static bool WriteToFile(string strText, string strFileName, FileMode fmMode)
        {
            // Any exception, such as a missing folder or a locked file, is swallowed and returned
            // as false.
            bool bfReturn = true;

            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                fs = new FileStream(strFileName, fmMode);
                sw = new StreamWriter(fs);
                sw.Write(strText);
            }
            catch
            {
                bfReturn = false;
            }
            finally
            {
                if (sw != null) 
                { 
                    // Closing the StreamWriter also closes fs, so the later fs.Close and Dispose
                    // calls have no further effect.
                    sw.Close(); 
                    sw.Dispose();
                }
                if (fs != null) 
                { 
                    fs.Close();
                    fs.Dispose();
                }
            }
            return bfReturn;
        }

        /// <returns>Return true, when no error</returns>
        public static bool WriteToFile(string strText, string strFileName, FileMode fmMode, Encoding enc)
        {
            bool bfReturn = true;

            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                fs = new FileStream(strFileName, fmMode);
                // Same as the overload above, except that the text is encoded with enc instead of
                // the StreamWriter default.
                sw = new StreamWriter(fs, enc);
                sw.Write(strText);
            }
            catch
            {
                bfReturn = false;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                    sw.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
            return bfReturn;
        }

        public static void ReadFromFile(ref	string strText, string strFileName)
        {
            // The reader is opened before the try block, so a missing file throws to the caller.
            StreamReader sr = new StreamReader(strFileName);
            try
            {
                strText = "";
                do
                {
                    // Line breaks are dropped, so lines "a" and "b" come back as "ab". A read
                    // error leaves strText with the lines joined so far.
                    strText += sr.ReadLine();
                } while (sr.EndOfStream == false);
                sr.Close();
            }
            catch { }
            finally
            {
                sr.Dispose();
            }
        }
        public static void ReadFromFileByLine(ref string strText, string strFileName)
        {
            StreamReader sr = new StreamReader(strFileName);
            try
            {
                strText = "";
                do
                {
                    // Every line, including the last, gets "\r\n" appended, so a two-line file
                    // gives "a\r\nb\r\n" whatever line endings it had.
                    strText += sr.ReadLine() + "\r\n";
                } while (sr.EndOfStream == false);
                sr.Close();
            }
            catch { }
            finally
            {
                sr.Dispose();
            }
        }

        public static void ReadFromFileByLine(ref List<String> strText, string strFileName)
        {
            StreamReader sr = new StreamReader(strFileName);
            // The list passed in is reused and emptied, or created when null. A read error empties
            // it again instead of keeping a partial result.
            if (strText == null)
            {
                strText = new List<string>();
            }
            else
            {
                strText.Clear();
            }
            String line = "";
            try
            {
                do
                {
                    line = sr.ReadLine();
                    strText.Add(line);
                } while (sr.EndOfStream == false);

                sr.Close();
            }
            catch 
            {
                strText.Clear();
            }
            finally
            {
                sr.Dispose();
            }
        }

        public static void ReadFromFileByLineDownsideUp(ref List<String> strText, string strFileName, uint LineCount)
        {
            StreamReader sr = new StreamReader(strFileName);
            if (strText == null)
            {
                strText = new List<string>();
            }
            else
            {
                strText.Clear();
            }
            String line = "";
            try
            {
                do
                {
                    line = sr.ReadLine();
                    strText.Add(line);
                    if (strText.Count > LineCount)
                    {
                        strText.RemoveAt(0);
                    }
                } while (sr.EndOfStream == false);
                sr.Close();
            }
            catch
            {
                strText.Clear();
            }
            finally
            {
                sr.Dispose();
            }
        }

        public static List<string> ReadFromFile(string strFileName)
        {
            List<String> ret = new List<string>();
            StreamReader sr = null;
            try
            {
                // Here the reader is opened inside try, so a missing file gives null instead of an
                // exception. Any failure returns null, and a successful read never returns an
                // empty list.
                sr = new StreamReader(strFileName);
                do
                {
                    ret.Add(sr.ReadLine());
                } while (sr.EndOfStream == false);
                sr.Close();
            }
            catch
            {
                if (ret != null)
                {
                    ret.Clear();
                }
                ret = null;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Dispose();
                }
                sr = null;
            }
            return ret;
        }

        public static void GetPathAndFilename(ref	string strPathFilename,ref string strPath,ref string strFilename)
        {
            // split the path and extract the filename
            // filename follows the path in the string
            String[] strTmp = strPathFilename.Split(new char[] { '\\' });
            int strTmpLen = strTmp.Length;
            // build path
            strPath = "";
            for (int i = 0; i < (strTmpLen - 1); i++)
            {
                strPath = strPath + strTmp[i] + "\\";
            }
            // the rest is the filename
            strFilename = strTmp[strTmpLen - 1];
        }
    }
}
