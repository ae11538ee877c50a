using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Unique.Macro.Util.Compress
{
    public class ZipManager
    {
        /// <summary>
        /// Extracts every entry, folders included, into outputFolder, overwriting what is there.
        /// A blank password means none. Any failure gives false.
        /// </summary>
        public static bool UnZipFiles(string zipPathAndFile, string outputFolder, string password, bool deleteZipFile)
        {
            try
            {
                FastZip fastZip = new FastZip();
                fastZip.CreateEmptyDirectories = true;
                if (!string.IsNullOrWhiteSpace(password))
                    fastZip.Password = password;
                fastZip.ExtractZip(zipPathAndFile, outputFolder, FastZip.Overwrite.Always, null, null, null, true);

                if (deleteZipFile)
                    File.Delete(zipPathAndFile);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
