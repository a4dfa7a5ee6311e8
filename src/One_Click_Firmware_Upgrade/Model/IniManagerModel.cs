using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows;

namespace One_Click_Firmware_Upgrade.Model
{
    /// <summary>
    /// Thin wrapper over the Win32 private profile calls; each call reads or writes the file at
    /// iniPath directly, with no caching.
    /// </summary>
    public class IniManagerModel
    {
        #region Components

        //declare the Win32 API function
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        /// <summary>
        /// Declared without a CharSet, so strings are marshalled as ANSI.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

        #endregion

        // store the path of ini file
        private string iniPath;

        /// <summary>
        /// create an instance of IniManagerModel to open an ini file
        /// </summary>
        /// <param name="iniPath">param of ini file</param>
        public IniManagerModel(string iniPath)
        {
            this.iniPath = iniPath;
        }

        /// <summary>
        /// write the string to ini file
        /// </summary>
        /// <param name="section">section of the ini file</param>
        /// <param name="key">keyword of the ini file</param>
        /// <param name="value">value that you want to write to the ini file</param>
        public void IniWriteValue(string section, string key, string value)
        {
            // The return value is ignored, so a failed write is not reported to the caller.
            WritePrivateProfileString(section, key, value, this.iniPath);
        }


        /// <summary>
        /// read the string of the ini file
        /// </summary>
        /// <param name="section">section of the ini file</param>
        /// <param name="key">keyword of the ini file</param>
        /// <returns></returns>
        public string IniReadValue(string section, string key)
        {
            // Values longer than 499 characters come back cut off, because the buffer holds 500
            // characters including the terminator.
            StringBuilder temp = new StringBuilder(500);
            // A missing section or key yields the empty string default, which cannot be told apart
            // from a key stored with an empty value.
            GetPrivateProfileString(section, key, "", temp, 500, this.iniPath);
            return temp.ToString();
        }

        /// <summary>
        /// get if the ini file exist
        /// </summary>
        /// <returns>bool</returns>
        public bool ExistINIFile()
        {
            return File.Exists(this.iniPath);
        }
    }
}
