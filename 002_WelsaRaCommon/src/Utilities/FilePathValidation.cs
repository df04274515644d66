/*
 * Turns a string into a usable file name. It removes every character that the platform reports as
 * invalid in file names, then trims any trailing dots.
 */
using System;
using System.IO;

namespace WelsaRa.Common.Utilities
{
    public class FilePathValidation
    {
        public static string StripInvalidCharacters(string filename)
        {
            char[] invalidFilenameChars = Path.GetInvalidFileNameChars();

            // When no invalid character is present, the replace loop is skipped. A null filename
            // throws here.
            if (filename.IndexOfAny(invalidFilenameChars) != -1)
            {
                foreach (char invalidFilenameChar in invalidFilenameChars)
                {
                    filename = filename.Replace(invalidFilenameChar.ToString(), "");
                }
            }

            // Trailing dots are removed last, e.g. "report.." and "report.?" become "report".
            while (filename.EndsWith("."))
            {
                filename = filename.Remove(filename.Length - 1);
            }

            return filename;
        }
    }
}
