/*
 * Lets the user pick a reader from the COM devices that UsbCom.GetSupportedComDevices reports, and
 * hands the chosen port name on as the step's parameter. The list box shows device captions, and
 * the devices field keeps the matching DeviceInfo objects in the same order, so a list index maps
 * straight to a device. Reload runs on Initialize and on each press of the refresh button, and it
 * re-selects the previous choice by port name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows.Forms;

namespace FnTransfer
{
    /// <summary>
    /// Шаг 1: выбор считывателя ФН.
    /// </summary>
    public sealed class DeviceStep : StepControl
    {
        private readonly ListBox deviceList = new ListBox { Width = 350 };

        private List<UsbCom.DeviceInfo> devices = new List<UsbCom.DeviceInfo>();

        public DeviceStep()
            : base("Выбор устройства", "Подключите считыватель ФН (USB-SERIAL CH340) и выберите его в списке.", false, true, false)
        {
            var refreshButton = new Button { Text = "Обновить", AutoSize = true };
            refreshButton.Click += (s, e) => this.Reload();
            this.AddRow("Считыватель:", this.deviceList, refreshButton);
        }

        public override void Initialize(AppEnvironment env)
        {
            base.Initialize(env);
            this.Reload();
        }

        /// <summary>
        /// Returns the COM name of the selected device, or null when nothing is selected; this one
        /// value serves as both the saved state and the parameter.
        /// </summary>
        public override object GetStateToSave() =>
            this.deviceList.SelectedIndex < 0 ? null : this.devices[this.deviceList.SelectedIndex].ComName;

        public override void RestoreSavedState(object savedState)
        {
            // FindIndex returns -1 when the saved port is no longer listed or savedState is null,
            // and an index of -1 clears the selection.
            this.deviceList.SelectedIndex = this.devices.FindIndex(d => d.ComName == (string)savedState);
        }

        public override object GetParameter() =>
            this.GetStateToSave() ?? throw new FnTransferException("Выберите считыватель ФН в списке.");

        /// <summary>
        /// Заново находит считыватели, сохраняя выбор.
        /// </summary>
        private void Reload()
        {
            // Read before devices is replaced, because the current index only has meaning against
            // the old list.
            var selected = this.GetStateToSave();
            try
            {
                this.devices = UsbCom.GetSupportedComDevices(this.Env.Logger);
            }
            catch (ManagementException ex)
            {
                // On failure, devices keeps its previous contents, and the list below is rebuilt
                // from those.
                this.Env.Logger.Write("Ошибка поиска COM-устройств", 1, ex);
                MessageBox.Show(this, ex.Message, "Ошибка поиска COM-устройств", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            this.deviceList.Items.Clear();
            this.deviceList.Items.AddRange(this.devices.Select(d => (object)d.Caption).ToArray());
            this.RestoreSavedState(selected);
        }
    }
}
