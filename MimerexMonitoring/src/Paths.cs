/*
 * Supplies the shared data folder path under the common application-data folder and creates new
 * files with GUID-based names. DataPath only builds a path and does not create the folder.
 * CreateUniqueFileStream requires its target folder to exist already.
 */
using System;
using System.IO;
using Mimerex.Monitoring.Resources;


namespace Mimerex.Monitoring
{
    public class Paths
    {
        public static string DataPath
        {
            get
            {
                string path = Environment.GetFolderPath( System.Environment.SpecialFolder.CommonApplicationData );
                // The subfolder is joined with a literal backslash, giving two nested folder
                // levels beneath the common data folder.
                path = Path.Combine(path, @"RALLAREX" + "\\" + @"MIMEREX Monitoring Server");




                return path;
            }
        }


        public static FileStream CreateUniqueFileStream(string folderPath, string filenamePrefix, string filenameSuffix)
        {
            if (!Directory.Exists(folderPath))
                 throw new DirectoryNotFoundException(string.Format(Localization.NoFolder, folderPath));

            // CreateNew throws if the name exists, so the loop retries with a fresh GUID. Any
            // other IOException goes to the caller.
            while (true)
            {
                // The file name is the prefix, then the GUID in its default hyphenated
                // 36-character form, then the suffix.
                string path = Path.Combine(folderPath, filenamePrefix + Guid.NewGuid().ToString() + filenameSuffix);
                try
                {
                    // The stream is opened for read and write, and the caller owns it and must
                    // dispose it.
                    return new FileStream(path, FileMode.CreateNew);
                }
                catch (IOException) when (File.Exists(path)) { }
            }

        }

    }
}
