/*
 * Starts an FnInterop download with the range chosen on the previous step, then polls its progress
 * on a 200 ms UI timer until the count of written documents reaches the expected total. The timer
 * doubles as the flag that a download is running. Abort only calls FnInterop.AbortDownloading
 * while the timer is enabled, so leaving by Back, Cancel or closing the window stops an unfinished
 * download but leaves a finished or failed one alone. Errors are shown in the progress label and
 * logged, not thrown.
 */
using System;
using System.Windows.Forms;

namespace FnTransfer
{
    /// <summary>
    /// Шаг 3: выгрузка документов ФН в файл с ходом выполнения.
    /// </summary>
    public sealed class DownloadStep : StepControl
    {
        private readonly ProgressBar progressBar = new ProgressBar { Width = 350 };

        private readonly Label progressLabel = new Label { AutoSize = true };

        /// <summary>
        /// Опрашивает ход выгрузки; включен, пока выгрузка идет.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 200 };

        private uint docs;

        public DownloadStep()
            : base("Выгрузка", "Документы ФН выгружаются в файл. Дождитесь окончания выгрузки.", true, false, true)
        {
            this.timer.Tick += (s, e) => this.Poll();
            this.AddRow("Ход выгрузки:", this.progressBar);
            this.AddRow("", this.progressLabel);
        }

        public override void SetParameter(object parameter)
        {
            // The parameter is the tuple built by ParametersStep.GetParameter: the first document
            // number, the requested count (0 meaning all), the file path, and the number of
            // documents expected.
            var (first, count, file, docs) = ((uint, uint, string, uint))parameter;
            this.docs = docs;
            this.progressBar.Maximum = (int)docs;
            this.progressBar.Value = 0;
            // Finish stays disabled until Poll sees every expected document, so a failed start
            // leaves only Back and Cancel usable.
            this.FinishButton.Enabled = false;
            try
            {
                FnInterop.StartDownloading(first, count, file);
                this.Env.Logger.Write($"Начата выгрузка {docs} документов с № {first} в файл {file}");
                this.progressLabel.Text = $"Выгружено 0 из {docs}";
                this.timer.Start();
            }
            catch (FnInterop.FnaException ex)
            {
                this.ShowError("Не удалось начать выгрузку", ex);
            }
        }

        public override void OnClosing() => this.Abort();

        protected override void OnBackClicked()
        {
            this.Abort();
            base.OnBackClicked();
        }

        protected override void OnCancelClicked()
        {
            this.Abort();
            base.OnCancelClicked();
        }

        private void Poll()
        {
            try
            {
                var done = FnInterop.GetState();
                // Clamped because ProgressBar.Value may not exceed Maximum. For example, with docs
                // 3 and done 4 the bar is set to 3, while the label still shows 4.
                this.progressBar.Value = (int)Math.Min(done, this.docs);
                this.progressLabel.Text = $"Выгружено {done} из {this.docs}";
                if (done < this.docs)
                    return;
                this.timer.Stop();
                this.FinishButton.Enabled = true;
                this.Env.Logger.Write($"Выгрузка завершена: {done} документов");
            }
            catch (FnInterop.FnaException ex)
            {
                this.timer.Stop();
                this.ShowError("Ошибка выгрузки", ex);
            }
        }

        private void Abort()
        {
            // Makes Abort a no-op once Poll has stopped the timer, so a completed or failed
            // download is never aborted.
            if (!this.timer.Enabled)
                return;
            this.timer.Stop();
            try
            {
                FnInterop.AbortDownloading();
                this.Env.Logger.Write("Выгрузка прервана");
            }
            catch (FnInterop.FnaException ex)
            {
                this.ShowError("Не удалось прервать выгрузку", ex);
            }
        }

        private void ShowError(string message, Exception ex)
        {
            this.progressLabel.Text = $"{message}: {ex.Message}";
            this.Env.Logger.Write(message, 1, ex);
        }
    }
}
