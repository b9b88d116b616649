/*
 * Writes tagged log lines to the console and to a per-day file. Each public level method calls
 * both writers, and each writer returns at once unless its private flag is set. Both flags start
 * false and nothing in this class changes them, so as shown no output is produced.
 */
using System;
using System.Linq;
using System.Runtime;
using System.IO;

namespace TenetSDK.tenet.log
{
    /**
     * @TITLE 系统调试日志
     */
    internal class Logcat
    {
        // 是否后台输出
        private static Boolean FLAG_CONSOL = false;
        // 是否输出日志文件
        private static Boolean FLAG_FILE = false;

        /**
         * INFO日志
         * @param tag
         * @param msg
         */
        public static void i(string tag, string msg)
        {
            ConsolLog(tag, "INFO", msg);
            WriteLog(tag, "INFO", msg);
        }

        /**
         * DEBUG日志
         * @param tag
         * @param msg
         */
        public static void d(string tag, string msg)
        {
            ConsolLog(tag, "DEBUG", msg);
            WriteLog(tag, "DEBUG", msg);
        }

        /**
         * WARN日志
         * @param tag
         * @param msg
         */
        public static void w(string tag, string msg)
        {
            ConsolLog(tag, "WARN", msg);
            WriteLog(tag, "WARN", msg);
        }

        /**
         * ERROR日志
         * @param tag
         * @param msg
         */
        public static void e(string tag, string msg)
        {
            ConsolLog(tag, "EROOR", msg);
            WriteLog(tag, "EROOR", msg);
        }

        /**
         * 后台调试
         * @param tag
         * @param level
         * @param strLog
         */
        private static void ConsolLog(string tag, string level, string strLog)
        {
            if (!FLAG_CONSOL)
            {
                return;
            }
            // The line format is the timestamp, the level in 【】 brackets, then the tag and the
            // message, separated by spaces.
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                 " 【" + level + "】 " + tag + " " + strLog);
        }

        /**
         * 写入调试日志
         * @param tag
         * @param level
         * @param strLog
         */
        private static void WriteLog(string tag, string level, string strLog)
        {
            if (!FLAG_FILE)
            {
                return;
            }
            // The folder is a rooted path named by year and month on the current drive, and each
            // day of the month gets its own log_dd.log file inside it.
            String folder = @"\" + DateTime.Now.ToString("yyyyMM");
            String fileName = "log_" + DateTime.Now.ToString("dd") + ".log";
            fileName = folder + @"\" + fileName;
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            FileStream fs;
            // The code appends to an existing file or creates a new one; the file is opened and
            // closed on every call, so no handle is held between lines.
            if (File.Exists(fileName))
            {
                fs = new FileStream(fileName, FileMode.Append, FileAccess.Write);
            }
            else
            {
                fs = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            }
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
            " 【" + level + "】 " + tag + " " + strLog);
            // Closing the writer flushes the line before the stream is closed.
            sw.Close();
            fs.Close();
        }
    }
}
