/*
 * Encrypts files named on the command line with DES and writes each as a .dpkg file, either beside
 * its source or in a chosen destination directory. Main parses the arguments into a destination
 * (-d), a remove-sources flag and file patterns. It splits each pattern into a directory and a
 * wildcard name, then lists the matches in that directory only. For each match it stores a fresh
 * encryptor in the shared desencrypt field and calls WriteFile, which streams the file's bytes
 * through a CryptoStream. The shared writtenFiles set makes a second source that maps to an
 * existing output name fail instead of overwriting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace WelviRo
{
    class Program
    {
        /// <summary>
        /// Main assigns this just before each WriteFile call, and WriteFile uses it as the stream's
        /// transform, so each output file starts from a new encryptor.
        /// </summary>
        private static ICryptoTransform desencrypt;

        private static string _KeyCoded = "KEY_HERE";
        private static string Key
        {
            get
            {
                return _KeyCoded;
            }
        }

        private static bool deleteSources = false;
        /// <summary>
        /// Ignores case, so with no -d, C:\a\Test.xml and C:\a\test.txt both map to C:\a\test.dpkg,
        /// and the second one is rejected.
        /// </summary>
        private static HashSet<string> writtenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static void Main(string[] args)
        {
            string Key_ = Key;
            GCHandle pinnedKey = GCHandle.Alloc(Key_, GCHandleType.Pinned);
            string destDir = null;

            List<string> filesToProcess = new List<string>();
            if (args.Count() < 1)
            {
                Console.WriteLine("Usages WelviRo.exe: (relative path is not supported)");
                Console.WriteLine("    WelviRo.exe   \"<DestinationDirFullpath>\\<files>\"");
                Console.WriteLine("    WelviRo.exe   -d\"<DestinationDirFullPath>\"  \"<SourceDirFullpath>\\<files>\"");
                Console.WriteLine("        <files> may be a filename with extension or a part of it and wildcard characters. Ex: test.xml, test*.xml, *t.*");
                return;
            }

            foreach (string arg in args)
            {
                if (arg.StartsWith("-"))
                {
                    // PadRight(2) keeps Substring from throwing on a one-character argument such
                    // as "-". For "-dC:\out" the prefix is "-d" and the rest is the path.
                    // "-remove-sources" gives "-r", which matches nothing here and is handled by
                    // the exact match below.
                    switch (arg.PadRight(2).Substring(0, 2))
                    {
                        case "-d":
                            string tempDest = arg.Substring(2);
                            // The DirectoryInfo constructor only checks the path's form; the
                            // directory need not exist, because it is created later for each file.
                            try { DirectoryInfo test = new DirectoryInfo(tempDest); }
                            catch (Exception) { Console.WriteLine("Invalid destination directory specified."); return; }
                            destDir = tempDest;
                            break;
                    }
                    switch (arg)
                    {
                        case "-remove-sources":
                            deleteSources = true;
                            break;
                    }
                }
                else
                {
                    filesToProcess.Add(arg);
                }
            }

            if (filesToProcess.Count < 1)
            {
                Console.WriteLine("No file(s) was(were) specified.");
                return;
            }

            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                // The key and IV come from the same string. DES takes only an 8-byte key and an
                // 8-byte IV, so the string must encode to exactly 8 ASCII bytes or these setters
                // throw.
                des.Key = Encoding.ASCII.GetBytes(Key_);
                des.IV = Encoding.ASCII.GetBytes(Key_);

                foreach (string s in filesToProcess)
                {
                    Console.WriteLine("File: " + s);

                    DirectoryInfo sourceDirInfo = null;
                    string sourceDir = null;
                    string destDirLocal = destDir;
                    string sourceFileName = null;

                    // Splits on the last backslash: "C:\data\test*.xml" gives directory "C:\data"
                    // and pattern "test*.xml". A bare name has no directory, so it needs -d, which
                    // then serves as both source and destination.
                    int cutOfPos = s.LastIndexOf("\\");
                    if (cutOfPos < 0)
                    {
                        if (destDirLocal == null)
                        {
                            Console.WriteLine("File {0} has not a full path specified and no destination directory was provided. File will be skipped.", s);
                            continue;
                        }
                        sourceDir = destDirLocal;
                        sourceFileName = s;
                    }
                    else
                    {
                        sourceDir = s.Substring(0, cutOfPos);
                        sourceFileName = s.Substring(cutOfPos + 1);
                    }

                    // test source dir existance
                    sourceDirInfo = new DirectoryInfo(sourceDir);
                    if (!sourceDirInfo.Exists)
                    {
                        Console.WriteLine("Invalid source directory specified: {0}. File will be skipped.", sourceDir);
                        continue;
                    }

                    // Without -d, the output goes into the source directory.
                    destDirLocal = destDirLocal ?? sourceDir;

                    DirectoryInfo destDirInfo = new DirectoryInfo(destDirLocal);
                    if (! destDirInfo.Exists)
                    {
                        try
                        {
                            Directory.CreateDirectory(destDirLocal);
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Invalid destination directory specified: {0}. File will be skipped.", destDirLocal);
                            continue;
                        }
                    }

                    foreach (FileInfo fInfo in sourceDirInfo.GetFiles(sourceFileName, SearchOption.TopDirectoryOnly))
                    {
                        desencrypt = des.CreateEncryptor();
                        try
                        {
                            WriteFile(fInfo, destDirLocal);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("File {0} could not be encrypted: {1} File will be skipped.", fInfo.FullName, e.Message);
                            // Skipping here also skips the deletion below, so a source is removed
                            // only after its output was written.
                            continue;
                        }

                        if (deleteSources)
                            try
                            {
                                File.Delete(fInfo.FullName);
                            }
                            catch (Exception)
                            {
                                Console.WriteLine("Source file {0} could not be removed.", fInfo.FullName);
                            }
                    }
                }
                pinnedKey.Free();
            }


        }

        private static void WriteFile(FileInfo sourceFile, string outDir)
        {
            // Drops the extension and adds .dpkg: "C:\data\report.xml" with output directory
            // "D:\out" gives "D:\out\report.dpkg".
            string dpkgFileName = outDir + "\\" + sourceFile.Name.Substring(0, sourceFile.Name.Length - sourceFile.Extension.Length) + ".dpkg";
            byte[] filebytes = null;

            Console.WriteLine("{0} ==> {1}", sourceFile.FullName, dpkgFileName);
            // Add returns false when this run already produced the name. The throw makes Main
            // report the file and skip it, leaving the earlier output intact.
            if (!writtenFiles.Add(dpkgFileName))
                throw new IOException(dpkgFileName + " is the output of another file in this run.");

            using (FileStream infile = new FileStream(sourceFile.FullName, FileMode.Open, FileAccess.Read))
            using (FileStream ofile = new FileStream(dpkgFileName, FileMode.Create, FileAccess.Write))
            using (CryptoStream cs = new CryptoStream(ofile, desencrypt, CryptoStreamMode.Write))
            {
                // Reads the whole file into one buffer. Disposing the CryptoStream at the end of
                // the using block writes the final padded block before ofile closes.
                filebytes = new byte[infile.Length];
                infile.Read(filebytes, 0, filebytes.Length);
                cs.Write(filebytes, 0, filebytes.Length);
            }
        }

    }
}
