/*
 * Gives each wizard step its Back, Next, Finish and Cancel buttons, a two-column body filled
 * through AddRow, and default no-op versions of the IStepControl members. Next and Finish raise
 * their events directly. Back and Cancel go through virtual methods, so a step can close a session
 * or abort work before the event reaches the host form. Button visibility is fixed by the
 * constructor flags; subclasses only toggle Enabled through NextButton and FinishButton.
 */
using System;
using System.Windows.Forms;

namespace FnTransfer
{
    /// <summary>
    /// Основа шага мастера: кнопки "Назад", "Далее", "Завершить", "Отмена" и их события.
    /// </summary>
    public abstract class StepControl : UserControl, IStepControl
    {
        protected readonly Button NextButton = new Button { Text = "Далее >", AutoSize = true };

        protected readonly Button FinishButton = new Button { Text = "Завершить", AutoSize = true };

        /// <summary>
        /// Содержимое шага: подписи слева, поля справа.
        /// </summary>
        private readonly TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };

        protected StepControl(string title, string description, bool back, bool next, bool finish)
        {
            this.Title = title;
            this.Description = description;
            var backButton = new Button { Text = "< Назад", AutoSize = true, Visible = back };
            var cancelButton = new Button { Text = "Отмена", AutoSize = true };
            this.NextButton.Visible = next;
            this.FinishButton.Visible = finish;
            backButton.Click += (s, e) => this.OnBackClicked();
            this.NextButton.Click += (s, e) => this.NextClicked?.Invoke(this, EventArgs.Empty);
            this.FinishButton.Click += (s, e) => this.FinishClicked?.Invoke(this, EventArgs.Empty);
            cancelButton.Click += (s, e) => this.OnCancelClicked();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(5) };
            // The flow runs right to left, so Cancel sits at the right edge and the buttons read
            // Back, Next, Finish, Cancel on screen.
            buttons.Controls.AddRange(new Control[] { cancelButton, this.FinishButton, this.NextButton, backButton });
            // The body is docked to the top and the button strip to the bottom, so rows grow
            // downward while the buttons stay at the foot of the step.
            this.Controls.Add(this.body);
            this.Controls.Add(buttons);
        }

        public string Title { get; }

        public string Description { get; }

        /// <summary>
        /// Null until Initialize runs, so Env cannot be used from step constructors.
        /// </summary>
        protected AppEnvironment Env { get; private set; }

        public event EventHandler CancelClicked;

        public event EventHandler BackClicked;

        public event EventHandler NextClicked;

        public event EventHandler FinishClicked;

        public virtual void Initialize(AppEnvironment env)
        {
            this.Env = env;
        }

        public virtual void OnClosing()
        {
        }

        public virtual object GetStateToSave() => null;

        public virtual object GetParameter() => null;

        public virtual void RestoreSavedState(object savedState)
        {
        }

        public virtual void SetParameter(object parameter)
        {
        }

        protected virtual void OnBackClicked() => this.BackClicked?.Invoke(this, EventArgs.Empty);

        protected virtual void OnCancelClicked() => this.CancelClicked?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Добавляет в содержимое шага строку: подпись и поля.
        /// </summary>
        protected void AddRow(string caption, params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            row.Controls.AddRange(controls);
            // Each call adds one auto-sized row. The table fills cells in order across its two
            // columns, so the caption lands on the left and the flow panel holding the controls
            // lands on the right.
            this.body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.body.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            this.body.Controls.Add(row);
        }
    }
}
