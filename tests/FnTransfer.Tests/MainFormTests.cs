/*
 * Runs the whole wizard in a shown MainForm, pumping messages with Application.DoEvents and
 * finding controls by type and text rather than by name. The constructor selects the first reader
 * and moves to the parameters step, so each test starts with a session open on COM3. One test
 * covers the missing-file error, inputs surviving a Back and Next round trip, a full download of
 * three documents, and Finish closing the form and session. The other checks that Cancel during a
 * download logs the abort and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FnTransfer.Tests
{
    public class MainFormTests : IDisposable
    {
        private readonly string file = Path.GetTempFileName();

        private readonly MainForm form;

        public MainFormTests()
        {
            Environment.SetEnvironmentVariable("FN_DEVICES", Log.Devices);
            this.form = new MainForm(new AppEnvironment(new Logger()));
            this.form.Show();
            Application.DoEvents();
            this.Find<ListBox>().SelectedIndex = 0;
            this.Click("Далее >");
        }

        public void Dispose()
        {
            if (!this.form.IsDisposed)
                this.form.Close();
            File.Delete(this.file);
        }

        [Fact]
        public void ExportsChosenDocumentsKeepingEachStepState()
        {
            Assert.NotNull(this.Find<Label>(l => l.Text.Contains("Номер ФН: 9999078900012345")));
            this.Find<TextBox>().Text = "";
            this.Click("Далее >");
            Assert.NotNull(this.Find<Label>(l => l.Text == "Укажите файл выгрузки."));

            this.Find<NumericUpDown>().Value = 2;
            // The first NumericUpDown now holds 2, so the one still at 0 is the count field.
            this.Find<NumericUpDown>(n => n.Value == 0).Value = 3;
            this.Find<TextBox>().Text = this.file;
            this.Click("< Назад");
            Assert.Equal("USB-SERIAL CH340 (COM3)", this.Find<ListBox>().SelectedItem);
            this.Click("Далее >");
            Assert.NotNull(this.Find<Label>(l => l.Text.Contains("Номер ФН: 9999078900012345")));
            Assert.Equal(new[] { 2m, 3m }, this.All<NumericUpDown>().Select(n => n.Value));
            Assert.Equal(this.file, this.Find<TextBox>().Text);

            this.Click("Далее >");
            var finish = this.Find<Button>(b => b.Text == "Завершить");
            var watch = Stopwatch.StartNew();
            while (!finish.Enabled && watch.Elapsed.TotalSeconds < 10)
                Application.DoEvents();
            Assert.NotNull(this.Find<Label>(l => l.Text == "Выгружено 3 из 3"));
            Assert.Equal(File.ReadAllLines(Path.Combine(Log.Devices, "COM3.txt")).Skip(2).Take(3), File.ReadAllLines(this.file));
            this.Click("Завершить");
            Assert.True(this.form.IsDisposed);
            // CloseSession throwing shows that closing the form has already ended the session.
            Assert.Throws<FnInterop.FnaException>(() => FnInterop.CloseSession());
        }

        [Fact]
        public void CancelAbortsExport()
        {
            this.Find<TextBox>().Text = this.file;
            this.Click("Далее >");
            var log = Log.During(() => this.Click("Отмена"));
            Assert.Contains("Выгрузка прервана", log);
            Assert.True(this.form.IsDisposed);
            // Fewer lines than the FN's 20 documents means the download stopped before it
            // finished.
            Assert.True(File.ReadAllLines(this.file).Length < 20);
        }

        private void Click(string text)
        {
            this.Find<Button>(b => b.Text == text).PerformClick();
            Application.DoEvents();
        }

        private T Find<T>(Func<T, bool> match = null) where T : Control =>
            this.All<T>().FirstOrDefault(c => match == null || match(c));

        /// <summary>
        /// Only visible controls of exactly type T match, so the hidden buttons of the shown step
        /// are skipped.
        /// </summary>
        private IEnumerable<T> All<T>() where T : Control => Descendants(this.form).OfType<T>().Where(c => c.Visible && c.GetType() == typeof(T));

        private static IEnumerable<Control> Descendants(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }
}
