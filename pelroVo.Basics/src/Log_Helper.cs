/*
 * Wraps one log4net logger for the library, configured from pelroVo.log.xml, and treats the
 * appender named "file" as the one whose path is read, redirected, locked or unlocked. Debug,
 * Info, Warn and Error pass messages on only after Activate(true), since the shared flag starts
 * false. Get_FilePath and LockFile configure the repository only when it is not yet configured.
 * Set_FilePath reconfigures on every call, and ReleaseFile does not configure at all.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using System;
using System.Reflection;

/* Beware : provide absolute path for logging or it will look in the default directory C:\Windows\system32
 */

namespace pelroVo.Basics
{
    public static class Log_Helper
    {
        private static Boolean mIsActive = false;
        /* log4Net log for File System logging */
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Set_FilePath(string pPath)
        {
            Console.WriteLine(log.Logger.Repository.Name);
            // The configuration file name is relative, so it resolves against the process's
            // current directory.
            XmlConfigurator.Configure(new System.IO.FileInfo("pelroVo.log.xml"));

            ILoggerRepository tRepository = LogManager.GetRepository();

            // When loading failed, log4net's own configuration messages are echoed to the console
            // to show why.
            if (!LogManager.GetRepository().Configured)
            {
                var logLogs = LogManager.GetRepository().ConfigurationMessages;
                foreach (log4net.Util.LogLog mem in logLogs)
                {
                    Console.WriteLine(mem.Message);
                }
            }

            foreach (var appender in tRepository.GetAppenders())
            {
                if ((appender.Name.CompareTo("file") == 0) && (appender is FileAppender))
                {
                    FileAppender fa = (FileAppender)appender;
                    // Path.Combine returns pPath alone when it is rooted, so an absolute path
                    // replaces the configured file, while a relative one is appended below the
                    // current file value. ActivateOptions makes the appender reopen at the new
                    // path.
                    fa.File = System.IO.Path.Combine(fa.File, pPath);
                    fa.ActivateOptions();
                }
            }
        }
        public static string Get_FilePath()
        {
            if (!LogManager.GetRepository().Configured)
                XmlConfigurator.Configure(new System.IO.FileInfo("pelroVo.log.xml"));
            ILoggerRepository tRepository = LogManager.GetRepository();
            foreach (var appender in tRepository.GetAppenders())
            {
                if ((appender.Name.CompareTo("file") == 0) && (appender is FileAppender))
                {
                    FileAppender fa = (FileAppender)appender;
                    // Returns the first matching appender's path, or an empty string when no
                    // FileAppender is named "file".
                    return fa.File;
                }
            }
            return "";
        }
        public static void ReleaseFile()
        {
            // Hands the rolling appender's file lock back through its locking model, and LockFile
            // is the matching AcquireLock call. Exceptions from either are ignored, and a plain
            // FileAppender is not touched.
            foreach (var appender in log.Logger.Repository.GetAppenders())
            {
                if ((appender.Name.CompareTo("file") == 0) && (appender is RollingFileAppender))
                {
                    RollingFileAppender rfa = (RollingFileAppender)appender;

                    try
                    {
                        rfa.LockingModel.ReleaseLock();
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }
        public static void LockFile()
        {
            if (!LogManager.GetRepository().Configured)
                XmlConfigurator.Configure(new System.IO.FileInfo("pelroVo.log.xml"));
            ILoggerRepository tRepository = LogManager.GetRepository();
            foreach (var appender in tRepository.GetAppenders())
            {
                if ((appender.Name.CompareTo("file") == 0) && (appender is RollingFileAppender))
                {
                    RollingFileAppender rfa = (RollingFileAppender)appender;
                    try
                    {
                        rfa.LockingModel.AcquireLock();
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
        }
        public static void Console_Write_Line(string pStr)
        {
            Console.WriteLine(pStr);
        }
        /// <summary>
        /// Each level method forwards the optional exception with the message, and both are dropped
        /// while inactive.
        /// </summary>
        public static void Debug(string pMessage, Exception pException = null)
        {
            if (mIsActive)
                log.Debug(pMessage, pException);
        }
        public static void Info(string pMessage, Exception pException = null)
        {
            if (mIsActive)
                log.Info(pMessage, pException);
        }
        public static void Warn(string pMessage, Exception pException = null)
        {
            if (mIsActive)
                log.Warn(pMessage, pException);
        }
        public static void Error(string pMessage, Exception pException = null)
        {
            if (mIsActive)
                log.Error(pMessage, pException);
        }
        public static void Activate(Boolean pActivate)
        {
            mIsActive = pActivate;
        }
    }
}
