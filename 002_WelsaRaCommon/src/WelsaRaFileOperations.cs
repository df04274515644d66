/*
 * Stores WelsaRaItem objects in files and reads them back, turning each item into text and back
 * with WelsaRaItemConvertor. Plain writes put one item per line; the encrypted form writes one
 * item's content, encrypted with a password and salt, as raw bytes. Every write first makes sure
 * the directory exists and recreates the file empty. Every public method catches exceptions:
 * writes report failure as false, and reads return whatever they had gathered, which is an empty
 * list or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.Utilities;

namespace WelsaRa.Common
{
    public class WelsaRaFileOperations<TItem> where TItem : WelsaRaItem, new()
    {
        /// <summary>
        /// One converter per instance is shared by all reads and writes.
        /// </summary>
        private WelsaRaItemConvertor<TItem> m_welsaRaConvertor = new WelsaRaItemConvertor<TItem>();

        /// <summary>
        /// The current user name serves as the salt, so ReadFromFile must be given that same name,
        /// along with the password, to decrypt the file.
        /// </summary>
        public bool WriteToFile(TItem item, string filePath, string password)
        {
            return WriteToFile(item, filePath, password, Environment.UserName);
        }

        public bool WriteToFile(List<TItem> items, string filePath)
        {
            try
            {
                // CreateFilePath also creates any missing directory before the writer opens the
                // file.
                CreateFilePath(filePath, true);
                using (StreamWriter fileStream = new StreamWriter(filePath))
                {
                    // Each item becomes one line, which ReadItemsFromFile turns back into one item
                    // per line.
                    items.ForEach((item) =>
                    {
                        string line = m_welsaRaConvertor.CreateContentFromWelsaRaItem(item);
                        fileStream.WriteLine(line);
                    });

                    fileStream.Close();
                }

            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool WriteToFile(TItem item, string filePath)
        {
            try
            {
                CreateFilePath(filePath, true);
                using (StreamWriter fileStream = new StreamWriter(filePath))
                {
                    string line = m_welsaRaConvertor.CreateContentFromWelsaRaItem(item);
                    fileStream.WriteLine(line);
                    fileStream.Close();
                }

            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool WriteToFile(TItem item, string filePath, string password, string salt)
        {
            try
            {
                // The returned FileInfo is reused to open the file, and FileMode.Create truncates
                // it.
                FileInfo fileInfo = CreateFilePath(filePath, true);

                using (FileStream fs = fileInfo.Open(FileMode.Create))
                {
                    string content = m_welsaRaConvertor.CreateContentFromWelsaRaItem(item);

                    // The content's UTF-8 bytes are encrypted with the password and salt;
                    // ReadFromFile given the same pair reverses this.
                    byte[] bytes = Encryption.Encrypt(Encoding.UTF8.GetBytes(content), password, salt);
                    fs.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing file gives an empty list; if reading or converting a line throws, the items
        /// read so far are returned and the error is discarded.
        /// </summary>
        public List<TItem> ReadItemsFromFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            List<TItem> items = new List<TItem>();

            try
            {
                if (fileInfo.Exists)
                {
                    using (StreamReader fileStream = new StreamReader(filePath))
                    {
                        string line = fileStream.ReadLine();
                        while (line != null)
                        {
                            TItem item = m_welsaRaConvertor.CreateWelsaRaItemFromContent(line);
                            items.Add(item);
                            line = fileStream.ReadLine();
                        }

                        fileStream.Close();
                    }
                }
            }
            catch (Exception)
            {
            }

            return items;
        }

        /// <summary>
        /// Reads only the first line, which matches the single-item WriteToFile; an empty file
        /// hands null to the converter, and any exception leaves the result null.
        /// </summary>
        public TItem ReadFromFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            TItem item = null;

            try
            {
                if (fileInfo.Exists)
                {
                    using (StreamReader fileStream = new StreamReader(filePath))
                    {
                        string line = fileStream.ReadLine();
                        item = m_welsaRaConvertor.CreateWelsaRaItemFromContent(line);
                        fileStream.Close();
                    }
                }
            }
            catch (Exception)
            {
            }

            return item;
        }

        /// <summary>
        /// Reads the whole file, decrypts it with the password and salt, and converts the text as
        /// one item; any exception, including one from decryption, gives null.
        /// </summary>
        public TItem ReadFromFile(string filePath, string password, string salt)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            TItem item = null;

            try
            {
                if (fileInfo.Exists)
                {
                    using (FileStream fs = fileInfo.OpenRead())
                    {
                        // The buffer is sized to the whole file, which is read in a single call.
                        byte[] bytes = new byte[fs.Length];
                        fs.Read(bytes, 0, (int)fs.Length);
                        string content = Encoding.UTF8.GetString(Encryption.Decrypt(bytes, password, salt));
                        item = m_welsaRaConvertor.CreateWelsaRaItemFromContent(content);
                    }
                }
            }
            catch (Exception)
            {
            }
            return item;
        }

        /// <summary>
        /// Makes sure the directory exists and the file exists, recreating it empty when overwrite
        /// is true; with overwrite false, an existing file is left as it is.
        /// </summary>
        private FileInfo CreateFilePath(string filePath, bool overwrite)
        {
            // GetFullPath resolves a relative path against the current directory, so a bare name
            // such as "x.cfg" yields that directory.
            string dirPath = Path.GetDirectoryName(Path.GetFullPath(filePath));
            DirectoryInfo dir = new DirectoryInfo(dirPath);
            if (!dir.Exists)
            {
                dir.Create();
            }

            FileInfo fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
            {
                // Create returns an open stream, which is closed at once so the caller's writer
                // can open the file.
                fileInfo.Create().Close();
            }
            else if (overwrite)
            {
                fileInfo.Delete();
                fileInfo.Create().Close();
            }

            return fileInfo;
        }
    }
}
