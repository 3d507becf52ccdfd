/*
 * File-system helpers for removing folders, probing write access with a test file, reading a site
 * library's assembly version and appending errors to a file beside the executable. Most methods
 * catch their own errors, so callers learn of failure only through bool or empty-string results.
 */
using System;
using System.IO;
using System.Reflection;

namespace SkylinePurge
{
    public class FileHelper
    {
        /// <summary>
        /// Files are deleted first, then subfolders recursively, so that the final non-recursive
        /// Directory.Delete finds the folder empty. A missing folder is ignored, and any failure
        /// stops silently, leaving the deletion partial.
        /// </summary>
        public static void DeleteFolder(string folderPath)
        {
            try
            {
                var dir = new DirectoryInfo(folderPath);
                if (!dir.Exists) return;

                foreach (var f in dir.GetFiles())
                    f.Delete();
                
                foreach (var d in dir.GetDirectories())
                    d.Delete(true);

                Directory.Delete(folderPath);
            }
            catch (Exception)
            {
            }
        }

        public static bool DoesFileExist(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Writes a one-line file to check that the path is writable. Every exception yields false,
        /// so all three catches give the same result.
        /// </summary>
        public static bool CreateTestFile(string path)
        {
            try
            {
                using (var sw = File.CreateText(path))
                    sw.WriteLine("Skyline");

            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false on any error. File.Delete does not throw when the file is already absent,
        /// so a missing file still returns true.
        /// </summary>
        public static bool DeleteTestFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns an empty string when the library is absent or its version cannot be read.
        /// </summary>
        public static string GetAssemblyVersion(ObjectHelper.WebSite site)
        {
            if (File.Exists(site.Path + @"\bin\Zalrivex.Skyline.Library.dll"))
            {
                try
                {
                    // Only the name is read: nothing is loaded into the process, and no lock is
                    // left on the site's file, so the folder can still be deleted afterwards.
                    return AssemblyName.GetAssemblyName(site.Path + @"\bin\Zalrivex.Skyline.Library.dll").Version.ToString();
                }
                catch (Exception exc)
                {
                    // This error goes to Error.txt beside the executable, not to the log file
                    // LogHelper writes.
                    LogErrorMessage(DateTime.Now + " " + exc.Message);
                    return string.Empty;
                }
            }
            return string.Empty;
        }

        public static void LogErrorMessage(string message)
        {
            try
            {
                // BaseDirectory ties the file to the application folder, whatever the current
                // working directory is.
                using (var w = File.AppendText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error.txt")))
                {
                    Log(message, w);
                    w.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Log(string logMessage, TextWriter w)
        {
            w.WriteLine(logMessage);
            w.Flush();
        }

        /// <summary>
        /// Works depth-first: subfolders are removed before this folder's files. The read-only flag
        /// is toggled off with XOR so that File.Delete does not refuse those files. With recursive
        /// false, a folder that has subfolders fails at Directory.Delete and the error is logged.
        /// </summary>
        public static void DeleteDirectory(string path, bool recursive)
        {
		try 
		  {	        
            if (!Directory.Exists(path)) return;
				
            if (recursive)
                foreach (var subfolder in Directory.GetDirectories(path))
                    DeleteDirectory(subfolder, recursive);
            

            foreach (var file in Directory.GetFiles(path))
            {
                var attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    File.SetAttributes(file, attributes ^ FileAttributes.ReadOnly);
                File.Delete(file);
            }
            

            Directory.Delete(path);			
		  }
		 catch(Exception ex) 
		  {
		  LogHelper.LogToFile(ex.Message);
		  }	
        }
    }
}
