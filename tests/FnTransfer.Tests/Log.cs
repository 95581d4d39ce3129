using System;
using System.IO;
using System.Text;
using Xunit;

// Все тесты пишут в один файл журнала ФН/Лог/log.txt и делят сессию FNArch: по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FnTransfer.Tests
{
    internal static class Log
    {
        /// <summary>
        /// Folder of emulated device files, copied next to the test binaries.
        /// </summary>
        public static readonly string Devices = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices");

        private static readonly string FileName =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ФН", "Лог", "log.txt");

        /// <summary>
        /// Выполняет action и возвращает то, что за это время дописано в журнал.
        /// </summary>
        public static string During(Action action)
        {
            // Offset is taken before the action; FileInfo.Length throws if the log file does not
            // exist yet.
            var start = new FileInfo(FileName).Length;
            action();
            var bytes = File.ReadAllBytes(FileName);
            // Decodes only the bytes appended by the action; the int casts limit the log to 2 GB.
            return Encoding.UTF8.GetString(bytes, (int)start, bytes.Length - (int)start);
        }
    }
}
