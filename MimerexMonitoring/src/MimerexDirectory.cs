/*
 * Copies a directory tree file by file into a target folder, creating target folders as they are
 * needed, and counts the files it copies. The two shorter Copy overloads pass down to the
 * recursive overload, which shares one counter by reference across every level of the tree.
 * CopyLegacyData runs that copy with the Ignore option for each existing legacy folder into one
 * data folder, then traces how many files arrived.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Mimerex.Monitoring
{
    public class MimerexDirectory
    {
        /// <summary>
        /// Overwrite replaces existing target files, Exception lets CopyTo throw when a target file
        /// already exists, and Ignore skips such files.
        /// </summary>
        public enum CopyOption
        {
            Overwrite,
            Exception,
            Ignore
        }

        public static void Copy(DirectoryInfo source, DirectoryInfo target)
        {
            Copy(source, target, CopyOption.Exception);
        }

        public static void Copy(
            DirectoryInfo source, DirectoryInfo target,
            CopyOption option)
        {
            int fileCount = 0;
            Copy(source, target, option, ref fileCount);
        }

        public static void Copy(
            DirectoryInfo source, DirectoryInfo target,
            CopyOption option, ref int fileCount)
        {
            if (!target.Exists)
                target.Create();

            foreach (FileInfo fi in source.GetFiles())
            {
                string targetPath = Path.Combine(target.FullName, fi.Name);

                // Only Ignore checks for an existing file; the other options always attempt the
                // copy, and CopyTo's overwrite flag decides whether an existing file is replaced
                // or raises an exception.
                if (option != CopyOption.Ignore || !File.Exists(targetPath))
                {
                    fi.CopyTo(targetPath, (option == CopyOption.Overwrite) );
                    // Counted only after CopyTo returns, so skipped files and failed copies add
                    // nothing to the total.
                    ++fileCount;
                }
            }

            foreach (DirectoryInfo sourceSubDir in source.GetDirectories())
            {
                DirectoryInfo targetSubDir = new DirectoryInfo(Path.Combine(target.FullName, sourceSubDir.Name));
                // The recursive call creates the target subfolder first, so empty source
                // subfolders still appear in the target.
                Copy(sourceSubDir, targetSubDir, option, ref fileCount);
            }
        }

        public static void CopyLegacyData(DirectoryInfo[] legacyPaths, DirectoryInfo dataPath, 
            TraceSwitch traceSwitch)
        {
            foreach (DirectoryInfo legacyData in legacyPaths)
            {
                if (legacyData.Exists)
                {
                    Trace.WriteLineIf(traceSwitch.TraceInfo,
                        String.Format("Copying legacy data found in '{0}' into '{1}'.", legacyData, dataPath));

                    int fileCount = 0;
                    // Because Ignore keeps files already in dataPath, a file from an earlier entry
                    // of legacyPaths wins over the same relative path in a later one.
                    Copy(legacyData, dataPath, CopyOption.Ignore, ref fileCount);

                    // Picks the wording by count; for example, 3 files give "3 files were copied".
                    switch (fileCount)
                    {
                        case 0:
                            Trace.WriteLineIf(traceSwitch.TraceInfo,
                                String.Format("none file was copied from legacy data folder '{1}' into '{2}'.",
                                    fileCount, legacyData, dataPath));
                            break;
                        case 1:
                            Trace.WriteLineIf(traceSwitch.TraceInfo, 
                                string.Format("1 file was copied from legacy data folder '{1}' into '{2}'.", 
                                    fileCount, legacyData, dataPath));
                            break;
                        default:
                            Trace.WriteLineIf(traceSwitch.TraceInfo, 
                                String.Format("{0} files were copied from legacy data folder '{1}' into '{2}'.", 
                                    fileCount, legacyData, dataPath)); 
                            break;
                    }
                }
            }
        }
    }
}
