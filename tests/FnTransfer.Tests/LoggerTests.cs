/*
 * Checks Logger output captured by Log.During. A level-2 message is dropped, while a level-1
 * message appears with a [1] prefix. The first logging of an exception prints a #number# tag and
 * the full exception text. Logging the same exception object again prints that number followed by
 * ref and the exception's type and message.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace FnTransfer.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesUpToLoggingLevelAndReferencesRepeatedException()
        {
            var logger = new Logger();
            var ex = new InvalidOperationException("сбой порта");
            var text = Log.During(() =>
            {
                logger.Write("подробное сообщение", 2);
                logger.Write("базовое сообщение", 1);
                logger.Write("первая ошибка", 1, ex);
                logger.Write("повтор ошибки", 1, ex);
            });

            Assert.DoesNotContain("подробное сообщение", text);
            Assert.Contains("[1] базовое сообщение", text);
            var first = Regex.Match(text, @"первая ошибка\s+#(\d+)#\r?\n" + Regex.Escape(ex.ToString()));
            Assert.True(first.Success, text);
            Assert.Matches(@"повтор ошибки\s+#" + first.Groups[1].Value + @"# ref\r?\nSystem.InvalidOperationException: сбой порта", text);
        }
    }
}
