/*
 * Hosts the three wizard steps in one window, shows one at a time under a header with its title,
 * description and error line, and routes their button events. Moving forward asks the current step
 * for a parameter and passes it to the next step's SetParameter; moving back passes none. Before
 * each switch, the leaving step's state is stored in savedStates by index. It is restored when
 * that step is shown again, after SetParameter, so restored values meet limits the parameter has
 * just set. Steps are initialized on load and told to close in reverse order when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FnTransfer
{
    /// <summary>
    /// Окно мастера: заголовок и описание текущего шага, под ними сам шаг.
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly AppEnvironment env;

        /// <summary>
        /// The array order is the wizard order, and savedStates is indexed the same way.
        /// </summary>
        private readonly IStepControl[] steps = { new DeviceStep(), new ParametersStep(), new DownloadStep() };

        /// <summary>
        /// Сохраненные состояния шагов, по номеру шага.
        /// </summary>
        private readonly object[] savedStates = new object[3];

        private readonly Label titleLabel = new Label { Dock = DockStyle.Top, Height = 25 };

        private readonly Label descriptionLabel = new Label { Dock = DockStyle.Top, Height = 35 };

        private readonly Label errorLabel = new Label { Dock = DockStyle.Top, ForeColor = Color.Red };

        private readonly Panel stepPanel = new Panel { Dock = DockStyle.Fill };

        private int current = -1;

        public MainForm(AppEnvironment env)
        {
            this.env = env;
            this.Text = "FnTransfer - выгрузка архива ФН";
            this.ClientSize = new Size(640, 440);
            this.titleLabel.Font = new Font(this.Font.FontFamily, 12, FontStyle.Bold);
            var header = new Panel { Dock = DockStyle.Top, Height = 95, BackColor = Color.White, Padding = new Padding(10, 5, 10, 0) };
            // Top-docked controls are laid out starting from the last one added, so the title sits
            // above the description, which sits above the error line.
            header.Controls.AddRange(new Control[] { this.errorLabel, this.descriptionLabel, this.titleLabel });
            // The fill panel is added before the header, so the header docks first and takes the
            // top 95 pixels.
            this.Controls.Add(this.stepPanel);
            this.Controls.Add(header);
            foreach (var step in this.steps)
            {
                step.NextClicked += (s, e) => this.GoNext();
                step.BackClicked += (s, e) => this.ShowStep(this.current - 1, null);
                step.CancelClicked += (s, e) => this.Close();
                step.FinishClicked += (s, e) => this.Close();
                ((Control)step).Dock = DockStyle.Fill;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            foreach (var step in this.steps)
                step.Initialize(this.env);
            this.ShowStep(0, null);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Reverse order lets the download step abort its download before the parameters step
            // closes the FN session.
            for (var i = this.steps.Length - 1; i >= 0; i--)
                this.steps[i].OnClosing();
            base.OnFormClosed(e);
        }

        private void GoNext()
        {
            object parameter;
            try
            {
                // A FnTransferException means the step's input is incomplete, so its message is
                // shown and the wizard stays on the current step.
                parameter = this.steps[this.current].GetParameter();
            }
            catch (FnTransferException ex)
            {
                this.errorLabel.Text = ex.Message;
                return;
            }
            this.ShowStep(this.current + 1, parameter);
        }

        /// <summary>
        /// Сохраняет состояние текущего шага и показывает шаг index, передав ему parameter (если он есть).
        /// </summary>
        private void ShowStep(int index, object parameter)
        {
            if (this.current >= 0)
                this.savedStates[this.current] = this.steps[this.current].GetStateToSave();
            this.current = index;
            var step = this.steps[index];
            this.stepPanel.Controls.Clear();
            this.stepPanel.Controls.Add((Control)step);
            this.titleLabel.Text = step.Title;
            this.descriptionLabel.Text = step.Description;
            this.errorLabel.Text = "";
            // Only forward moves carry a parameter. Going back re-shows a step with just its saved
            // state, so ParametersStep does not open a new session on return from the download
            // step.
            if (parameter != null)
                step.SetParameter(parameter);
            // A null state is skipped, so a step whose saved state was null keeps what it
            // currently shows.
            if (this.savedStates[index] != null)
                step.RestoreSavedState(this.savedStates[index]);
        }
    }
}
