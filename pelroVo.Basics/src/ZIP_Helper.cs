/*
 * Writes every file under a folder that matches any of the given search patterns into a new zip
 * archive, naming each entry by its path with the folder root removed. A file that can't be opened
 * for shared reading is retried with read-write sharing. The method returns true whenever it
 * finishes without throwing.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Specialized;
using System.IO;

namespace pelroVo.Basics
{
    public class ZIP_Helper
    {
        public static bool CompressFolder(string pZip_Filename, string pFolder_Root, SearchOption pSearchOption, StringCollection pFilePatterns)
        {

            // We needed to include code to prevent "The process cannot access the file" exception
            //collect all filenames in filePatterns
            StringCollection FileNames = new StringCollection();
            // Each pattern is searched on its own, so a file that matches two patterns is listed
            // twice and gets two entries.
            foreach (string filePattern in pFilePatterns)
            {
                FileNames.AddRange(Directory.GetFiles(pFolder_Root, filePattern, pSearchOption));
            }

            using (ZipOutputStream s = new ZipOutputStream(File.Open(pZip_Filename, FileMode.Create)))
            {
                s.SetLevel(5); // 0-9, 9 being the highest level of compression

                foreach (string file in FileNames)
                {
                    // Replace removes every occurrence of the root: for example, root C:\data and
                    // file C:\data\sub\a.txt give the entry name \sub\a.txt.
                    string trofile = file.Replace(pFolder_Root, "");
                    // The entry is opened before the file is, so if reading fails the archive
                    // still holds the entry with whatever bytes were copied.
                    s.PutNextEntry(new ZipEntry(trofile));

                    try
                    {
                        using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            int sourceBytes2;
                            byte[] buffer = new byte[4096];
                            do
                            {
                                sourceBytes2 = fs.Read(buffer, 0, buffer.Length);
                                // The final read returns 0 and writes nothing, which ends the
                                // loop.
                                s.Write(buffer, 0, sourceBytes2);
                            } while (sourceBytes2 > 0);
                        }
                    }
                    catch (Exception)
                    {
                        // Reached when the shared-read attempt throws, for example when another
                        // process holds the file open for writing; ReadWrite sharing lets this
                        // open coexist with that writer, and if it also fails, the exception
                        // leaves the method.
                        FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        int sourceBytes;
                        byte[] buffer = new byte[4096];
                        do
                        {
                            try
                            {
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                s.Write(buffer, 0, sourceBytes);
                            }
                            catch (Exception)
                            {
                                // A read error is treated as end of file, so the copy stops for
                                // this entry instead of the whole archive being aborted.
                                sourceBytes = 0;
                            }
                        } while (sourceBytes > 0);
                        fs.Close();
                    }
                }
                // Finish writes the archive's closing directory; the using block then closes the
                // stream.
                s.Finish();
            }
            return true;
        }

    }
}
