/*
 * Maps a source file to a slot in a working folder, keyed by a fingerprint of its contents, and
 * stores or finds .mes and .mom files there. GetHashFileName builds the fingerprint from sampled
 * file bytes plus optional sidecar files. GetFileName and AssignMOM both turn that fingerprint
 * into TempDir\xx\hash.ext, so lookups find stored files only while both build the path the same
 * way.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace MESManager
{
    public static class MESManager
    {

        /// <summary>
        /// Builds the default working folder under the user's roaming application data and creates
        /// it on each read if it is absent, so callers can write into it straight away.
        /// </summary>
        private static string MyAppDataFolder
        {
            get
            {
                String AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                AppDataFolder += "\\AldaRex\\Muxer";
                if (!Directory.Exists(AppDataFolder))
                {
                    Directory.CreateDirectory(AppDataFolder);
                }
                return AppDataFolder;
            } // getter
        }

        /// <summary>
        /// Read once when the type initialises, so the default folder is created the first time the
        /// class is used.
        /// </summary>
        private static string m_TempDir = MyAppDataFolder;

        public static String TempDir
        {
            get { return m_TempDir; }
            // Assigning null restores the default folder; any other value is used as given and is
            // not created here.
            set
            {
                if (value == null)
                {
                    m_TempDir = MyAppDataFolder;
                }
                else
                {
                    m_TempDir = value;
                }
            }
        }

        /// <summary>
        /// The result is 32 lowercase hex digits of the MD5, one flag digit, then the size padded
        /// to twelve digits; e.g. a 5000-byte file without .spi gives the hex followed by
        /// 0000000005000.
        /// </summary>
        private static String GetArrayHash(byte[] arr, long fileSize, bool spi)
        {
            byte[] hash = MD5.Create().ComputeHash(arr);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString() + (spi ? "1" : "0") + fileSize.ToString("000000000000");
        }

        /// <summary>
        /// Opens the file for shared reading and closes it in the finally block, whichever branch
        /// returns.
        /// </summary>
        public static string GetHashFileName(string File)
        {
            FileStream f = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read);
            bool spi = System.IO.File.Exists(File + ".spi");
            bool has_mui = false;
            bool has_mom = false;
            // Only .pes files pick up .mui and .mom sidecars, while .spi counts for every
            // extension.
            if (Path.GetExtension(File).ToLower() == ".pes")
            {
                has_mui = System.IO.File.Exists(File + ".mui");
                has_mom = System.IO.File.Exists(File + ".mom");
            }
            try
            {
                // Files up to 1 MiB are read into this fixed buffer, so the trailing zero bytes
                // are hashed too; the size suffix still tells different lengths apart.
                byte[] arr = new byte[1048576];
                long fileSize = f.Length;
                if (fileSize <= 1048576)
                {
                    f.Read(arr, 0, (int)fileSize);
                }
                else
                {
                    // Large .ies files are hashed whole and return early, so their .spi content is
                    // never appended, though the flag still sets the suffix digit.
                    if (Path.GetExtension(File).ToLower() == ".ies")
                    {
                        arr = new byte[fileSize];
                        f.Read(arr, 0, (int)fileSize);
                        return GetArrayHash(arr, fileSize, spi);
                    }
                    // Other large files are sampled: 31 chunks of 32 KiB taken at each 1/32 of the
                    // length fill bytes 0 to 1015807, then the last 32 KiB fills 1015808 onward,
                    // exactly 1 MiB in all.
                    for (int i = 0; i < 31; i++)
                    {
                        f.Seek(fileSize / 32 * i, SeekOrigin.Begin);
                        f.Read(arr, i * 32 * 1024, 32 * 1024);
                    }
                    f.Seek(-32 * 1024, SeekOrigin.End);
                    f.Read(arr, 1015808, 32 * 1024);
                }

                // Sidecars are appended in the fixed order .spi, .mui, .mom; changing that order
                // changes every fingerprint and leaves existing cache entries unreachable.
                if (spi)
                {
                    byte[] tmpArr1 = System.IO.File.ReadAllBytes(File + ".spi");
                    Array.Resize<byte>(ref arr, arr.Length + tmpArr1.Length);
                    Array.Copy(tmpArr1, 0, arr, arr.Length - tmpArr1.Length, tmpArr1.Length);
                }
                if (has_mui)
                {
                    byte[] tmpArr1 = System.IO.File.ReadAllBytes(File + ".mui");
                    Array.Resize<byte>(ref arr, arr.Length + tmpArr1.Length);
                    Array.Copy(tmpArr1, 0, arr, arr.Length - tmpArr1.Length, tmpArr1.Length);
                }
                if (has_mom)
                {
                    byte[] tmpArr1 = System.IO.File.ReadAllBytes(File + ".mom");
                    Array.Resize<byte>(ref arr, arr.Length + tmpArr1.Length);
                    Array.Copy(tmpArr1, 0, arr, arr.Length - tmpArr1.Length, tmpArr1.Length);
                }
                return GetArrayHash(arr, fileSize, spi);
            }
            finally
            {
                f.Close();
            }
        }



        public static string GetFileName(string File, string ext)
        {
            if (File == null) return null;
            if (File.Trim() == "") return null;
            if (!System.IO.File.Exists(File)) return null;
            string hashFileName = GetHashFileName(File);
            // The first two hash characters pick a subfolder; AssignMOM must build the same path
            // for lookups to succeed.
            string path = m_TempDir + "\\" + hashFileName.Substring(0, 2) + "\\" + hashFileName + "." + ext;
            if (System.IO.File.Exists(path))
            {
                return path;
            }
            else
            {
                return null;
            }
        }

        public static string GetMESFileName(string File)
        {
            return GetFileName(File, "mes");
        }

        public static string GetMOMFileName(string File)
        {
            return GetFileName(File, "mom");
        }

        public static void AssignMOM(String mom, String mes, String file)
        {
            string hashFileName = GetHashFileName(file);
            // Creates the subfolder if needed, then overwrites any earlier pair stored for the
            // same fingerprint.
            System.IO.Directory.CreateDirectory(m_TempDir + "\\" + hashFileName.Substring(0, 2));
            System.IO.File.Copy(mom, m_TempDir + "\\" + hashFileName.Substring(0, 2) + "\\" + hashFileName + ".mom", true);
            System.IO.File.Copy(mes, m_TempDir + "\\" + hashFileName.Substring(0, 2) + "\\" + hashFileName + ".mes", true);
        }

    }


}
