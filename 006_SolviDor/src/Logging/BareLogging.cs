using System;
using System.IO;
using System.Text;

namespace SolviDor.Logging
{
    public static class BareLogging
    {
        public static string LogName { get; set; } = "";
        static readonly object barelogginglock = new object();

        public static void Log(string component, string message)
        {
            Log(component, message, null);
        }


        private static bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
        {
            try
            {
                var filepath = Path.Combine(dirPath, Path.GetRandomFileName());

                using (FileStream fs = File.Create(
                    filepath,
                    1,
                    FileOptions.DeleteOnClose))
                { }
                return true;
            }
            catch
            {
                return false;
            }
        }


        internal static string GetLoggingPath()
        {
            string LogPath;

            LogPath = AppDomain.CurrentDomain.BaseDirectory + @"";
            if (IsDirectoryWritable(LogPath))
                return LogPath;

            LogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            return LogPath;
        }

        public static void Log(string component, string message, Exception e)
        {
            try
            {
                string logmessage;
                logmessage = string.Format("{0}: {1}: BARE: {2}", DateTime.Now, component, message);
                if (!string.IsNullOrEmpty(LogName))
                    logmessage += " " + LogName;

                string LogPath = GetLoggingPath();
                if (string.IsNullOrWhiteSpace(LogPath))
                {
                    return;
                }
                LogPath = Path.Combine(LogPath, "BareLogging.log");

                lock (barelogginglock)
                {
                    using (var sw = new StreamWriter(LogPath, true, UTF8Encoding.UTF8))
                    {
                        sw.WriteLine(logmessage);
                        if (e != null)
                        {
                            sw.WriteLine("==============================");
                            sw.WriteLine(e.Message);
                            sw.WriteLine(e.StackTrace);
                            if (e.InnerException != null)
                            {
                                sw.WriteLine("==============================");
                                sw.WriteLine(e.InnerException.Message);
                                sw.WriteLine(e.InnerException.StackTrace);
                            }
                            sw.WriteLine("==============================");
                        }
                        sw.Flush();
                        sw.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void LogDebugOnly(string component, string message)
        {
        }
        internal static void LogDebugOnly(string component, string message, Exception e)
        {
        }
    }

    public class CleanLogDir
    {
        public static bool CleanDir(string PathOrFile, int RemoveIfOlderThenXDays)
        {
            return CleanDir(PathOrFile, "", RemoveIfOlderThenXDays);
        }

        public static bool CleanDir(string PathOrFile, string FileExtension, int RemoveIfOlderThenXDays)
        {
            try
            {
                string tmpPath = PathOrFile;

                string dir = Directory.Exists(tmpPath) ? tmpPath : Path.GetDirectoryName(tmpPath);
                DirectoryInfo d = new DirectoryInfo(dir);
                FileInfo[] Files = null;
                if (d.Exists == false)
                    return false;

                if (FileExtension.Length > 0)
                    Files = d.GetFiles(FileExtension); //Getting file.extension
                else
                    Files = d.GetFiles();

                foreach (FileInfo file in Files)
                {
                    if ((DateTime.UtcNow - file.CreationTimeUtc).TotalDays > RemoveIfOlderThenXDays)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }

    public static class ExceptionToLog
    {
        // For debugging
        public static void Write(Exception ex)
        {
            DateTime dt;

            dt = DateTime.Now;

            string LogPath = BareLogging.GetLoggingPath();

            string orgFileName = string.Format("{0:yyyyMMdd-hhmmss}_exeption.log", dt);
            string newFileName = Path.Combine(LogPath, orgFileName);

            using (FileStream fs = new FileStream(newFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (StreamWriter writer = new StreamWriter(fs))
            {
                if (!string.IsNullOrWhiteSpace(BareLogging.LogName))
                    writer.WriteLine("Name: " + BareLogging.LogName);
                writer.WriteLine("Message: \n" + ex.Message);
                writer.WriteLine("Stracktrace: \n" + ex.StackTrace);
                if (ex.InnerException != null)
                {
                    writer.WriteLine("==============================");
                    writer.WriteLine(ex.InnerException.Message);
                    writer.WriteLine(ex.InnerException.StackTrace);
                }
                writer.WriteLine("==============================");
                writer.Flush();
                writer.Close();
                fs.Close();
            }
        }
    }
}
