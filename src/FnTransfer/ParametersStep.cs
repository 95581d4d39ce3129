/*
 * Opens an FN session on the port chosen in the previous step, shows the FN state it returns, and
 * collects the document range and output file for the download. The session stays open while the
 * wizard moves forward. It is closed when the user goes back to device choice or the window
 * closes, and fnState doubles as the flag that it is open. Once the session opens, the range
 * inputs are capped at the FN's total document count, and saved values are trimmed to those caps
 * on restore.
 */
using System;
using System.Windows.Forms;

namespace FnTransfer
{
    /// <summary>
    /// Шаг 2: сессия с ФН, его состояние и параметры выгрузки.
    /// </summary>
    public sealed class ParametersStep : StepControl
    {
        private readonly Label stateLabel = new Label { AutoSize = true };

        private readonly NumericUpDown firstDoc = new NumericUpDown { Minimum = 1 };

        private readonly NumericUpDown docCount = new NumericUpDown();

        private readonly TextBox fileBox = new TextBox { Width = 300 };

        /// <summary>
        /// Состояние ФН открытой сессии; null, если сессия не открыта.
        /// </summary>
        private FnInterop.FnState fnState;

        public ParametersStep()
            : base("Параметры выгрузки", "Проверьте состояние ФН и укажите, какие документы и в какой файл выгрузить.", true, true, false)
        {
            var browseButton = new Button { Text = "Обзор...", AutoSize = true };
            browseButton.Click += (s, e) => this.Browse();
            this.AddRow("Состояние ФН:", this.stateLabel);
            this.AddRow("Первый документ:", this.firstDoc);
            this.AddRow("Количество (0 - все):", this.docCount);
            this.AddRow("Файл выгрузки:", this.fileBox, browseButton);
        }

        public override void SetParameter(object parameter)
        {
            var port = (string)parameter;
            try
            {
                this.fnState = FnInterop.OpenSession(port);
                this.Env.Logger.Write($"Открыта сессия с ФН {this.fnState.FnNum} на порту {port}");
                this.stateLabel.Text = $"{this.fnState.StateString}\nНомер ФН: {this.fnState.FnNum}\nРН ККТ: {this.fnState.RegNumKkt}\n" +
                    $"ИНН: {this.fnState.Inn}\nВсего документов: {this.fnState.TotalDocsCount}\nПервый неотправленный: {this.fnState.FirstUnsentDoc}";
                // Caps both inputs at the total count. With 20 documents, firstDoc ranges from 1
                // to 20 and docCount from 0 to 20.
                this.firstDoc.Maximum = this.fnState.TotalDocsCount;
                this.docCount.Maximum = this.fnState.TotalDocsCount;
                this.NextButton.Enabled = true;
            }
            catch (FnInterop.FnaException ex)
            {
                // Shows the exception message together with the text from FnInterop.GetLastError,
                // and Next is disabled so the wizard cannot go on without a session.
                this.stateLabel.Text = $"{ex.Message}\n{FnInterop.GetLastError()}";
                this.Env.Logger.Write($"Не удалось открыть сессию с ФН на порту {port}", 1, ex);
                this.NextButton.Enabled = false;
            }
        }

        public override object GetParameter()
        {
            if (string.IsNullOrWhiteSpace(this.fileBox.Text))
                throw new FnTransferException("Укажите файл выгрузки.");
            var first = (uint)this.firstDoc.Value;
            var count = (uint)this.docCount.Value;
            // The last item is the number of documents the download step waits for. With count 0
            // it covers first through the last document: for example, 20 documents and first 18
            // give 20 - 18 + 1 = 3.
            return (first, count, this.fileBox.Text, count == 0 ? this.fnState.TotalDocsCount - first + 1 : count);
        }

        /// <summary>
        /// The values are decimal because NumericUpDown.Value is decimal, and RestoreSavedState
        /// casts back to exactly this tuple type.
        /// </summary>
        public override object GetStateToSave() => (this.firstDoc.Value, this.docCount.Value, this.fileBox.Text);

        public override void RestoreSavedState(object savedState)
        {
            var (first, count, file) = ((decimal, decimal, string))savedState;
            // Clamped because setting Value above Maximum throws, and the maximums can be lower
            // when a different FN was opened.
            this.firstDoc.Value = Math.Min(first, this.firstDoc.Maximum);
            this.docCount.Value = Math.Min(count, this.docCount.Maximum);
            this.fileBox.Text = file;
        }

        public override void OnClosing() => this.CloseSession();

        protected override void OnBackClicked()
        {
            this.CloseSession();
            base.OnBackClicked();
        }

        private void CloseSession()
        {
            if (this.fnState == null)
                return;
            // Cleared before the call so that a failing close is not attempted again on the next
            // Back or on closing.
            this.fnState = null;
            try
            {
                FnInterop.CloseSession();
            }
            catch (FnInterop.FnaException ex)
            {
                this.Env.Logger.Write("Не удалось закрыть сессию с ФН", 1, ex);
            }
        }

        private void Browse()
        {
            using (var dialog = new SaveFileDialog { FileName = this.fileBox.Text })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    this.fileBox.Text = dialog.FileName;
            }
        }
    }
}
