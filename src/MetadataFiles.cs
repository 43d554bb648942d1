/*
 * Opens local metadata only when its path is an absolute drive-letter path on a fixed, removable
 * or RAM drive, and when no folder from the root down to the target is a reparse point. Read adds
 * a size cap on top of Exists and a check that nothing follows the bytes read. Text decodes those
 * bytes as strict UTF-8. ReadError lets callers catch only the exception kinds these checks and
 * parsers raise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace GuardDesk
{
    /// <summary>
    /// Controls how local metadata is opened and limits untrusted local inputs.
    /// </summary>
    internal static class MetadataFiles
    {
        internal static bool Exists(string path, bool directory)
        {
            // Only a drive letter, a colon and a slash are accepted at the start, as in C:\x. UNC
            // paths, relative paths and any later colon, such as an alternate stream a.txt:s, are
            // refused.
            if (string.IsNullOrEmpty(path) || !Regex.IsMatch(path, @"^[A-Za-z]:[\\/]") || path.IndexOf(':', 2) >= 0)
                throw new IOException("Non-local path");
            string fullPath = Path.GetFullPath(path);
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(fullPath));
            if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable && drive.DriveType != DriveType.Ram)
                throw new IOException("Non-local drive");
            // Each parent is pushed up to the root, and the stack is enumerated from the top, so
            // the root is checked first: C:\a\b is checked as C:\, then C:\a, then C:\a\b.
            Stack<string> chain = new Stack<string>();
            string current = fullPath;
            while (current != null)
            {
                chain.Push(current);
                current = Path.GetDirectoryName(current);
            }
            // A missing component at any level gives false instead of an exception; every other
            // failure propagates to the caller.
            try
            {
                FileAttributes attributes = 0;
                foreach (string item in chain)
                {
                    attributes = File.GetAttributes(item);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point");
                }
                if (((attributes & FileAttributes.Directory) != 0) != directory) throw new IOException("Unexpected entry type");
                return true;
            }
            catch (DirectoryNotFoundException) { return false; }
            catch (FileNotFoundException) { return false; }
        }

        internal static byte[] Read(string path, int limit)
        {
            if (!Exists(path, false)) throw new FileNotFoundException();
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Oversized files are refused before any read. Sharing lets other writers in, so
                // the trailing ReadByte catches a file that grew after its length was taken.
                if (stream.Length > limit) throw new IOException("Size limit");
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    byte[] result = reader.ReadBytes((int)stream.Length);
                    if (stream.ReadByte() != -1) throw new IOException("File changed");
                    return result;
                }
            }
        }

        internal static string Text(string path, int limit)
        {
            // Strict UTF-8 throws on invalid bytes, and BOM detection drops a leading byte order
            // mark.
            using (MemoryStream source = new MemoryStream(Read(path, limit)))
            using (StreamReader reader = new StreamReader(source, new UTF8Encoding(false, true), true))
                return reader.ReadToEnd();
        }
        /// <summary>Classifies the expected failures without masking programming defects.</summary>
        internal static bool ReadError(Exception ex)
        {
            return ex is IOException || ex is System.UnauthorizedAccessException
                || ex is SecurityException || ex is System.FormatException || ex is System.ArgumentException
                || ex is NotSupportedException || ex is System.Runtime.Serialization.SerializationException;
        }
    }
}
