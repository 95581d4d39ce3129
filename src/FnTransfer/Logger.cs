using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.IO;

namespace FnTransfer
{
    /// <summary>
    /// Appends to a log file in the user's documents folder. Writes are serialized by a lock, and
    /// an oversized file is rotated into one backup file.
    /// </summary>
    public sealed class Logger
    {
        /// <summary>
        /// Уровень логгирования: от 1 (базовый, по умолчанию) до 3 (наиболее подробный).
        /// </summary>
        private readonly int logLevel;

        private readonly string logFileName;
        private readonly string logFileName2;
        private readonly string version;

        private readonly HashAlgorithm md5 = MD5.Create();

        private readonly object logLock = new object();

        private readonly Dictionary<string, int> hashToExceptionIndex = new Dictionary<string, int>();
        private int nextExceptionIndex = 0;

        /// <summary>
        /// максимальный размер файла лога.
        /// </summary>
        private const long MaxLogSize = 50000000L; // 48 Mb

        public Logger()
        {
            // Higher levels are more detailed. A LoggingLevel that is not a number throws
            // FormatException here, outside the try block below.
            this.logLevel = string.IsNullOrEmpty(ConfigurationManager.AppSettings["LoggingLevel"])
                ? 1 : int.Parse(ConfigurationManager.AppSettings["LoggingLevel"]);

            // Восстанавливаем заведомо некорректные значения параметра
            if (this.logLevel < 1) this.logLevel = 1;
            if (this.logLevel > 3) this.logLevel = 3;

            try
            {
                // Если указанный каталог не существует - создаем его
                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ФН", "Лог");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                this.logFileName = Path.Combine(logDir, "log.txt");
                this.logFileName2 = Path.Combine(logDir, "log2.txt");

                // Requires AssemblyFileVersionAttribute on the assembly. Indexing [0] throws
                // without it, and the error is reported as a failure to open the log.
                var versionProperties = (AssemblyFileVersionAttribute)GetType()
                    .Assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)[0];
                this.version = versionProperties.Version;

                var beginMessage = $"==================== FnTransfer {this.version} - начало сеанса ===================";
                // The first write creates the file, so any failure here is reported as being
                // unable to open the log file.
                this.Write(beginMessage, 1);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Не удалось открыть файл {0} для записи лога: {1}",
                    this.logFileName, e.Message));
            }
        }

        #region Public members

        /// <summary>
        /// Записывает сообщение уровня 1 в журнал.
        /// </summary>
        /// <param name="message">Сообщение записываемое в журнал</param>
        public void Write(string message)
        {
            this.Write(message, 1);
        }

        /// <summary>
        /// Записывает сообщение уровня 3 в журнал
        /// вместе с ассоциированным объектом исключения.
        /// </summary>
        /// <param name="message">Сообщение записываемое в журнал</param>
        /// <param name="ex">Экземпляр исключения, ассоциированный с записью журнала</param>
        public void Write(string message, Exception ex)
        {
            this.Write(message, 3, ex);
        }

        /// <summary>
        /// Записывает сообщение в журнал. 
        /// Сообщение может снабжаться ассоциированным объектом исключения.
        /// </summary>
        /// <param name="message">Сообщение записываемое в журнал</param>
        /// <param name="messageLogLevel">Уровень сообщения</param>
        /// <param name="ex">Экземпляр исключения, ассоциированный с записью журнала</param>
        public void Write(string message, int messageLogLevel, Exception ex = null)
        {
            // A message is written only if its level does not exceed the configured level.
            if (messageLogLevel > this.logLevel)
            {
                return;
            }

            // Защищает от одновременной записи в файл лога
            lock (logLock)
            {
                // The file is opened and closed for each message, so nothing stays buffered and
                // the file can be moved during rotation.
                using (var writer = new StreamWriter(this.logFileName, true, Encoding.UTF8))
                {
                    writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, messageLogLevel, message);
                    writer.WriteLine();
                    if (ex != null)
                    {
                        var exceptionText = ex.ToString();
                        // The hash covers the full text, including the stack trace, so only
                        // identical exceptions share an index. It runs under the lock, so the
                        // shared MD5 instance is never used concurrently.
                        string hash = GetExceptionHash(exceptionText);

                        // Для совершенно одинаковых исключений выводим в журнал не полный текст сообщения,
                        // а только ссылку на соответствующий номер идентификатора исключения (#100#).
                        // Для новых исключений выводим текст с новым идентификатором (#100#).
                        // Нумерация ведется отдельно для каждого файла журнала.
                        int exceptionIndex;
                        if (hashToExceptionIndex.TryGetValue(hash, out exceptionIndex))
                        {
                            writer.WriteLine(string.Format("#{0}# ref", exceptionIndex));
                            writer.WriteLine(string.Format("{0}: {1}", ex.GetType().FullName, ex.Message));
                        }
                        else
                        {
                            exceptionIndex = nextExceptionIndex++;
                            hashToExceptionIndex[hash] = exceptionIndex;

                            writer.WriteLine(string.Format("#{0}#", exceptionIndex));
                            writer.WriteLine(exceptionText);
                        }

                        writer.WriteLine();
                    }
                }

                // Test log file size, and replace it when it's too big
                var logFile = new FileInfo(this.logFileName);
                // Size is checked after writing, so the file can exceed the limit by one entry
                // before it is rotated.
                if (logFile.Length >= MaxLogSize)
                {
                    // Delete temporary file
                    if (File.Exists(this.logFileName2))
                    {
                        // The read-only attribute is cleared first because File.Delete fails on
                        // read-only files.
                        var attrs = File.GetAttributes(this.logFileName2);
                        if ((attrs & FileAttributes.ReadOnly) != 0)
                        {
                            File.SetAttributes(this.logFileName2, FileAttributes.Normal);
                        }

                        File.Delete(this.logFileName2);
                    }

                    // rename current log file to temporary
                    File.Move(this.logFileName, this.logFileName2);

                    // Restart exception indexing
                    hashToExceptionIndex.Clear();
                    // Indexes restart because earlier references would point into the backup file,
                    // not the new one.
                    nextExceptionIndex = 0;

                    // and write header to new file
                    var beginMessage = $"==================== FnTransfer {this.version} - продолжение сеанса ===================";
                    // Written directly rather than through Write, so the header appears at any
                    // logging level.
                    this.WriteHeader(beginMessage);
                }
            }
        }

        private void WriteHeader(string header)
        {
            using (var writer = new StreamWriter(this.logFileName, true, Encoding.UTF8))
            {
                writer.WriteLine(header);
            }
        }

        #endregion

        #region Helpers

        private string GetExceptionHash(string exceptionText)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(exceptionText);
            return BitConverter.ToString(md5.ComputeHash(bytes));
        }

        #endregion
    }
}
