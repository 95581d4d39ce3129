/*
 * Drives FnInterop directly against the device description files in Log.Devices, which FN_DEVICES
 * points to for each test. One test opens a session on COM3, checks the reported FN state,
 * downloads three documents starting at number 2, and compares the file with lines of COM3.txt.
 * The other checks the exception messages for a bad port, a second open, invalid download
 * arguments and an aborted download. Dispose closes any session a test left open and ignores the
 * error when none is open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FnTransfer.Tests
{
    public class FnInteropTests : IDisposable
    {
        private readonly string file = Path.GetTempFileName();

        public FnInteropTests()
        {
            Environment.SetEnvironmentVariable("FN_DEVICES", Log.Devices);
        }

        public void Dispose()
        {
            try { FnInterop.CloseSession(); } catch (FnInterop.FnaException) { }
            File.Delete(this.file);
        }

        [Fact]
        public void OpensSessionExportsRangeAndCloses()
        {
            var state = FnInterop.OpenSession("COM3");
            Assert.Equal(3, state.State);
            Assert.Equal("Фискальный режим", state.StateString);
            Assert.Equal("9999078900012345", state.FnNum);
            Assert.Equal("0001234567012345", state.RegNumKkt);
            Assert.Equal("7701234567", state.Inn);
            Assert.Equal(20u, state.TotalDocsCount);
            Assert.Equal(18u, state.FirstUnsentDoc);

            FnInterop.StartDownloading(2, 3, this.file);
            var watch = Stopwatch.StartNew();
            // Waits up to 10 seconds, polling every 50 ms, for the download to report all three
            // documents.
            while (FnInterop.GetState() < 3 && watch.Elapsed.TotalSeconds < 10)
                Thread.Sleep(50);
            Assert.Equal(3u, FnInterop.GetState());
            var documents = File.ReadAllLines(Path.Combine(Log.Devices, "COM3.txt")).Skip(2).Take(3);
            Assert.Equal(documents, File.ReadAllLines(this.file));

            FnInterop.CloseSession();
            Assert.Equal("Сессия закрыта", Assert.Throws<FnInterop.FnaException>(() => FnInterop.GetState()).Message);
        }

        [Fact]
        public void ReportsDeviceErrors()
        {
            Assert.Equal("Ошибка открытия коммуникационного порта", Assert.Throws<FnInterop.FnaException>(() => FnInterop.OpenSession("COM9")).Message);
            Assert.NotEmpty(FnInterop.GetLastError());
            FnInterop.OpenSession("COM3");
            Assert.Equal("Сессия уже открыта", Assert.Throws<FnInterop.FnaException>(() => FnInterop.OpenSession("COM3")).Message);
            Assert.Equal("Неверные входные параметры", Assert.Throws<FnInterop.FnaException>(() => FnInterop.StartDownloading(0, 1, this.file)).Message);

            // Count 0 asks for all documents, which gives a download that can be aborted midway;
            // fewer than 20 written lines shows it stopped early.
            FnInterop.StartDownloading(1, 0, this.file);
            FnInterop.AbortDownloading();
            Assert.Equal("Процесс был прерван принудительно", Assert.Throws<FnInterop.FnaException>(() => FnInterop.GetState()).Message);
            Assert.True(File.ReadAllLines(this.file).Length < 20);
        }
    }
}
