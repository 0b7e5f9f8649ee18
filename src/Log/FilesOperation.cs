/*
 * Appends text to log files: SaveFile makes sure the directory exists, then opens the file in
 * append mode and writes the content with the named encoding. A static lock serializes writes from
 * every instance in the process, and both methods report failure as false instead of throwing.
 */
using System;
using System.IO;
using System.Text;

namespace OPCDeviceService.Log
{
    class FilesOperation
    {
        /// <summary>
        /// Static, so the new instance Log creates for each write still shares one lock.
        /// </summary>
        private static object lockHelper = new object();

        public bool SaveFile(string path, string fileName,string content, string encoding = "UTF-8")
        {
            try
            {
                bool bol = false;
                lock (lockHelper)
                {
                    // Its result is ignored because it returns false both for an existing folder
                    // and for a failure.
                    CreateDirectory(path);
                    // path and fileName are joined by plain concatenation, so path must already
                    // end with a separator, as the paths built by Log do.
                    using (FileStream fs = new FileStream(path + fileName, System.IO.FileMode.Append, System.IO.FileAccess.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(fs, Encoding.GetEncoding(encoding)))
                        {
                            sw.Write(content);
                        }
                    }
                    bol = true;
                }
                return bol;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        /// <summary >
        /// 创建文件夹
        /// < /summary >
        /// < param name="path">路径</param >
        /// < returns ></returns >
        public bool CreateDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

    }
}
