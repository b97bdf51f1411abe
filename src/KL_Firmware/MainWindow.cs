using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common;
using KL;
using KL_Firmware.Common;
using KL_Firmware.Enums;
using KL_Firmware.Models;
using Modbus.Device;
using static Common.Logger;

namespace KL_Firmware
{
    public class MainWindow : Form
    {
        private const string LoaderKlNode = "Загрузчик КЛ";
        private const string LoaderBkuNode = "Загрузчик БКУ";

        private SerialPort _port;
        private ModbusSerialMaster _modbus;
        private List<IDevice> _devices = new List<IDevice>();
        private Zip _zip;

        private int _rxCount;
        private int _txCount;

        public MainWindow()
        {
            InitializeComponent();

            Text = $"Прошивка КЛ-И {Program.Version}";

            ModbusHelper.RxCallback = (sender, e) => InvokeHelper.ConditionalInvoke(this, rxLabel, () => rxLabel.Text = $"Rx: {++_rxCount}");
            ModbusHelper.TxCallback = (sender, e) => InvokeHelper.ConditionalInvoke(this, txLabel, () => txLabel.Text = $"Tx: {++_txCount}");
            ModbusHelper.ErrorCallback = (sender, e) => InvokeHelper.ConditionalInvoke(this, errorLabel,
                () => errorLabel.Text = $"Ошибка: {e.Error} (адрес {e.Address})");

            RefreshPorts();
        }

        private void RefreshPorts()
        {
            portComboBox.Items.Clear();
            portComboBox.Items.AddRange(CommonFunctions.GetPorts().Cast<object>().ToArray());
            portComboBox.SelectedIndex = 0;
        }

        private void RefreshPortsButton_Click(object sender, EventArgs e)
        {
            RefreshPorts();
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            if (_port != null)
            {
                _port.Close();
                _port = null;
                _modbus = null;
                connectButton.Text = "Подключить";
                portComboBox.Enabled = refreshPortsButton.Enabled = true;
                searchButton.Enabled = patchButton.Enabled = false;
                MainLogger.Information("Порт закрыт");
                return;
            }

            var port = (Port) portComboBox.SelectedItem;
            if (port == null || port.Id == 0)
            {
                MessageBox.Show("Выберите порт", "Подключение");
                return;
            }

            try
            {
                _port = CommonFunctions.OpenPort(port.Name);
                _modbus = CommonFunctions.CreateModbusMaster(_port);
            }
            catch (Exception ex)
            {
                _port = null;
                MainLogger.Error($"Не удалось открыть порт {port.Name}: {ex.Message}");
                MessageBox.Show($"Не удалось открыть порт {port.Name}: {ex.Message}", "Подключение");
                return;
            }

            MainLogger.Information($"Порт {port.Name} открыт");
            connectButton.Text = "Отключить";
            portComboBox.Enabled = refreshPortsButton.Enabled = false;
            searchButton.Enabled = patchButton.Enabled = true;
        }

        private async void SearchButton_Click(object sender, EventArgs e)
        {
            var count = (int) maxAddressNumeric.Value;
            var modbus = _modbus;
            connectButton.Enabled = searchButton.Enabled = patchButton.Enabled = false;
            progressBar.Maximum = count;
            progressBar.Value = 0;
            devicesTreeView.Nodes.Clear();

            _devices = await Task.Run(() =>
            {
                var found = new List<IDevice>();
                for (var address = 1; address <= count; address++)
                {
                    var device = CommonFunctions.FindDevice(modbus, (byte) address);
                    (device as Kl)?.ReadMas(modbus);
                    if (device != null)
                    {
                        MainLogger.Information($"Найдено устройство типа {device.Type} с адресом {address}");
                        found.Add(device);
                    }

                    var done = address;
                    InvokeHelper.ConditionalInvoke(this, progressBar, () =>
                    {
                        progressBar.Value = done;
                        progressBar.SetText($"Поиск: адрес {done} из {count}, найдено {found.Count}");
                        progressBar.Invalidate();
                    });
                }

                return found;
            });

            FillTree();
            connectButton.Enabled = searchButton.Enabled = patchButton.Enabled = true;
        }

        private void FillTree()
        {
            devicesTreeView.BeginUpdate();
            devicesTreeView.Nodes.Clear();
            foreach (var device in _devices)
            {
                if (device is Kl kl)
                {
                    var node = new TreeNode($"КЛ-И {kl.Address} (версия {kl.Version}, загрузчик {kl.LoaderVersion})") {Tag = kl};
                    node.Nodes.Add(new TreeNode(LoaderKlNode) {Tag = LoaderKlNode});
                    foreach (var address in kl.PresentMas)
                    {
                        node.Nodes.Add(new TreeNode($"{address}: {kl.GetMaType(address)}") {Tag = address});
                    }

                    devicesTreeView.Nodes.Add(node);
                }
                else if (device is Bku bku)
                {
                    var node = new TreeNode($"БКУ {bku.Address} (версия {bku.Version}, загрузчик {bku.LoaderVersion})") {Tag = bku};
                    node.Nodes.Add(new TreeNode(LoaderBkuNode) {Tag = LoaderBkuNode});
                    devicesTreeView.Nodes.Add(node);
                }
            }

            devicesTreeView.ExpandAll();
            devicesTreeView.EndUpdate();
        }

        private void DevicesTreeView_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag is IDevice device)
            {
                device.IsChecked = e.Node.Checked;
                return;
            }

            var owner = (IDevice) e.Node.Parent.Tag;
            if (e.Node.Tag is string)
            {
                owner.IsLoaderChecked = e.Node.Checked;
            }
            else if (e.Node.Checked)
            {
                ((Kl) owner).CheckedMas.Add((int) e.Node.Tag);
            }
            else
            {
                ((Kl) owner).CheckedMas.Remove((int) e.Node.Tag);
            }
        }

        private void OpenArchiveButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog {Filter = "Архив прошивок (*.zip)|*.zip|Все файлы (*.*)|*.*"})
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    var zip = new Zip(dialog.FileName);
                    zip.Decompress();
                    _zip = zip;
                }
                catch (Exception ex)
                {
                    MainLogger.Error($"Не удалось открыть архив {dialog.FileName}: {ex.Message}");
                    MessageBox.Show(ex.Message, "Ошибка открытия архива");
                    return;
                }

                MainLogger.Information($"Открыт архив {dialog.FileName}");
                archiveListView.Items.Clear();
                var descriptions = _zip.GetDescription();
                foreach (var type in Zip.Devices.Where(_zip.ContainsFirmware).Concat(
                             descriptions.ContainsKey(Zip.LibraryStringType) ? new[] {Zip.LibraryStringType} : new string[0]))
                {
                    var text = descriptions.TryGetValue(type, out var description) ? description.Item2 : "";
                    archiveListView.Items.Add(new ListViewItem(new[]
                        {type, _zip.GetVersion(type).ToString(), text.Replace("\r", "").Replace("\n", " ")}));
                }
            }
        }

        private async void PatchButton_Click(object sender, EventArgs e)
        {
            if (_zip == null)
            {
                MessageBox.Show("Откройте архив с прошивками", "Прошивка");
                return;
            }

            var kls = _devices.OfType<Kl>().Where(kl => kl.IsChecked || kl.IsLoaderChecked || kl.CheckedMas.Count > 0).ToList();
            if (kls.Count == 0)
            {
                MessageBox.Show("Отметьте устройства для прошивки", "Прошивка");
                return;
            }

            var uploader = new Uploader(_modbus, _zip) {ErrorChoice = AskErrorChoice};
            uploader.Progress += Uploader_Progress;
            var errors = new Dictionary<byte, IList<string>>();
            var errorsCrc = new Dictionary<byte, IList<string>>();
            connectButton.Enabled = searchButton.Enabled = patchButton.Enabled = openArchiveButton.Enabled = false;
            progressBar.Maximum = 100;

            var result = await Task.Run(() => uploader.Upload(kls, errors, errorsCrc));

            MainLogger.Information($"Загрузка прошивок завершена: {result}");
            progressBar.SetText(result == SendDialogResult.Cancel ? "Загрузка отменена" : "Загрузка завершена");
            progressBar.Invalidate();
            connectButton.Enabled = searchButton.Enabled = patchButton.Enabled = openArchiveButton.Enabled = true;
        }

        private void Uploader_Progress(object sender, UploadProgressEventArgs e)
        {
            InvokeHelper.ConditionalInvoke(this, progressBar, () =>
            {
                progressBar.Value = (int) e.Percent;
                progressBar.SetText(e.Details);
                progressBar.Invalidate();
            });
        }

        private SendDialogResult AskErrorChoice(MaSendState state, string message)
        {
            var result = DialogResult.Abort;
            InvokeHelper.ConditionalInvoke(this, progressBar, () => result = MessageBox.Show(this, message,
                "Ошибка загрузки прошивки", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error));
            return result == DialogResult.Retry ? SendDialogResult.Retry
                : result == DialogResult.Ignore ? SendDialogResult.Ignore
                : SendDialogResult.Cancel;
        }

        private void LegendButton_Click(object sender, EventArgs e)
        {
            new LegendWindow().Show(this);
        }

        #region Заполнитель созданный Visual Studio - НЕ МЕНЯТЬ

        /// <summary>
        /// Требуется переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинной обрабатываемые ресурсы; иначе — ложь.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                _port?.Close();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.portComboBox = new System.Windows.Forms.ComboBox();
            this.refreshPortsButton = new System.Windows.Forms.Button();
            this.connectButton = new System.Windows.Forms.Button();
            this.maxAddressLabel = new System.Windows.Forms.Label();
            this.maxAddressNumeric = new System.Windows.Forms.NumericUpDown();
            this.searchButton = new System.Windows.Forms.Button();
            this.legendButton = new System.Windows.Forms.Button();
            this.openArchiveButton = new System.Windows.Forms.Button();
            this.patchButton = new System.Windows.Forms.Button();
            this.archiveListView = new KL_Firmware.Controls.ListViewNf();
            this.archiveTypeColumn = new System.Windows.Forms.ColumnHeader();
            this.archiveVersionColumn = new System.Windows.Forms.ColumnHeader();
            this.archiveDescriptionColumn = new System.Windows.Forms.ColumnHeader();
            this.devicesTreeView = new KL_Firmware.Controls.TreeViewScroll();
            this.progressBar = new KL_Firmware.Controls.InfoProgressBar();
            this.rxLabel = new System.Windows.Forms.Label();
            this.txLabel = new System.Windows.Forms.Label();
            this.errorLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.maxAddressNumeric)).BeginInit();
            this.SuspendLayout();
            // 
            // portComboBox
            // 
            this.portComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.portComboBox.Location = new System.Drawing.Point(12, 12);
            this.portComboBox.Name = "portComboBox";
            this.portComboBox.Size = new System.Drawing.Size(150, 21);
            this.portComboBox.TabIndex = 0;
            // 
            // refreshPortsButton
            // 
            this.refreshPortsButton.Location = new System.Drawing.Point(168, 11);
            this.refreshPortsButton.Name = "refreshPortsButton";
            this.refreshPortsButton.Size = new System.Drawing.Size(80, 23);
            this.refreshPortsButton.TabIndex = 1;
            this.refreshPortsButton.Text = "Обновить";
            this.refreshPortsButton.Click += new System.EventHandler(this.RefreshPortsButton_Click);
            // 
            // connectButton
            // 
            this.connectButton.Location = new System.Drawing.Point(254, 11);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(100, 23);
            this.connectButton.TabIndex = 2;
            this.connectButton.Text = "Подключить";
            this.connectButton.Click += new System.EventHandler(this.ConnectButton_Click);
            // 
            // maxAddressLabel
            // 
            this.maxAddressLabel.Location = new System.Drawing.Point(366, 15);
            this.maxAddressLabel.Name = "maxAddressLabel";
            this.maxAddressLabel.Size = new System.Drawing.Size(70, 17);
            this.maxAddressLabel.TabIndex = 3;
            this.maxAddressLabel.Text = "Адреса до:";
            // 
            // maxAddressNumeric
            // 
            this.maxAddressNumeric.Location = new System.Drawing.Point(440, 12);
            this.maxAddressNumeric.Maximum = new decimal(new int[] {247, 0, 0, 0});
            this.maxAddressNumeric.Minimum = new decimal(new int[] {1, 0, 0, 0});
            this.maxAddressNumeric.Name = "maxAddressNumeric";
            this.maxAddressNumeric.Size = new System.Drawing.Size(55, 20);
            this.maxAddressNumeric.TabIndex = 4;
            this.maxAddressNumeric.Value = new decimal(new int[] {10, 0, 0, 0});
            // 
            // searchButton
            // 
            this.searchButton.Enabled = false;
            this.searchButton.Location = new System.Drawing.Point(505, 11);
            this.searchButton.Name = "searchButton";
            this.searchButton.Size = new System.Drawing.Size(90, 23);
            this.searchButton.TabIndex = 5;
            this.searchButton.Text = "Поиск";
            this.searchButton.Click += new System.EventHandler(this.SearchButton_Click);
            // 
            // legendButton
            // 
            this.legendButton.Location = new System.Drawing.Point(605, 11);
            this.legendButton.Name = "legendButton";
            this.legendButton.Size = new System.Drawing.Size(80, 23);
            this.legendButton.TabIndex = 6;
            this.legendButton.Text = "Легенда";
            this.legendButton.Click += new System.EventHandler(this.LegendButton_Click);
            // 
            // openArchiveButton
            // 
            this.openArchiveButton.Location = new System.Drawing.Point(12, 43);
            this.openArchiveButton.Name = "openArchiveButton";
            this.openArchiveButton.Size = new System.Drawing.Size(110, 23);
            this.openArchiveButton.TabIndex = 10;
            this.openArchiveButton.Text = "Открыть архив";
            this.openArchiveButton.Click += new System.EventHandler(this.OpenArchiveButton_Click);
            // 
            // patchButton
            // 
            this.patchButton.Enabled = false;
            this.patchButton.Location = new System.Drawing.Point(128, 43);
            this.patchButton.Name = "patchButton";
            this.patchButton.Size = new System.Drawing.Size(90, 23);
            this.patchButton.TabIndex = 11;
            this.patchButton.Text = "Прошить";
            this.patchButton.Click += new System.EventHandler(this.PatchButton_Click);
            // 
            // archiveListView
            // 
            this.archiveListView.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.archiveListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.archiveTypeColumn,
            this.archiveVersionColumn,
            this.archiveDescriptionColumn});
            this.archiveListView.FullRowSelect = true;
            this.archiveListView.Location = new System.Drawing.Point(12, 362);
            this.archiveListView.Name = "archiveListView";
            this.archiveListView.Size = new System.Drawing.Size(330, 184);
            this.archiveListView.TabIndex = 21;
            this.archiveListView.View = System.Windows.Forms.View.Details;
            // 
            // archiveTypeColumn
            // 
            this.archiveTypeColumn.Text = "Тип";
            this.archiveTypeColumn.Width = 100;
            // 
            // archiveVersionColumn
            // 
            this.archiveVersionColumn.Text = "Версия";
            this.archiveVersionColumn.Width = 55;
            // 
            // archiveDescriptionColumn
            // 
            this.archiveDescriptionColumn.Text = "Описание";
            this.archiveDescriptionColumn.Width = 170;
            // 
            // devicesTreeView
            // 
            this.devicesTreeView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.devicesTreeView.CheckBoxes = true;
            this.devicesTreeView.Location = new System.Drawing.Point(12, 76);
            this.devicesTreeView.Name = "devicesTreeView";
            this.devicesTreeView.Size = new System.Drawing.Size(330, 280);
            this.devicesTreeView.TabIndex = 20;
            this.devicesTreeView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.DevicesTreeView_AfterCheck);
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(12, 556);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(976, 25);
            this.progressBar.TabIndex = 30;
            // 
            // rxLabel
            // 
            this.rxLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.rxLabel.Location = new System.Drawing.Point(12, 590);
            this.rxLabel.Name = "rxLabel";
            this.rxLabel.Size = new System.Drawing.Size(80, 17);
            this.rxLabel.TabIndex = 31;
            this.rxLabel.Text = "Rx: 0";
            // 
            // txLabel
            // 
            this.txLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.txLabel.Location = new System.Drawing.Point(98, 590);
            this.txLabel.Name = "txLabel";
            this.txLabel.Size = new System.Drawing.Size(80, 17);
            this.txLabel.TabIndex = 32;
            this.txLabel.Text = "Tx: 0";
            // 
            // errorLabel
            // 
            this.errorLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.errorLabel.Location = new System.Drawing.Point(184, 590);
            this.errorLabel.Name = "errorLabel";
            this.errorLabel.Size = new System.Drawing.Size(300, 17);
            this.errorLabel.TabIndex = 33;
            this.errorLabel.Text = "Ошибок нет";
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 616);
            this.Controls.Add(this.portComboBox);
            this.Controls.Add(this.refreshPortsButton);
            this.Controls.Add(this.connectButton);
            this.Controls.Add(this.maxAddressLabel);
            this.Controls.Add(this.maxAddressNumeric);
            this.Controls.Add(this.searchButton);
            this.Controls.Add(this.legendButton);
            this.Controls.Add(this.openArchiveButton);
            this.Controls.Add(this.patchButton);
            this.Controls.Add(this.archiveListView);
            this.Controls.Add(this.devicesTreeView);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.rxLabel);
            this.Controls.Add(this.txLabel);
            this.Controls.Add(this.errorLabel);
            this.MinimumSize = new System.Drawing.Size(800, 500);
            this.Name = "MainWindow";
            this.Text = "MainWindow";
            ((System.ComponentModel.ISupportInitialize)(this.maxAddressNumeric)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.ComboBox portComboBox;
        private System.Windows.Forms.Button refreshPortsButton;
        private System.Windows.Forms.Button connectButton;
        private System.Windows.Forms.Label maxAddressLabel;
        private System.Windows.Forms.NumericUpDown maxAddressNumeric;
        private System.Windows.Forms.Button searchButton;
        private System.Windows.Forms.Button legendButton;
        private System.Windows.Forms.Button openArchiveButton;
        private System.Windows.Forms.Button patchButton;
        private KL_Firmware.Controls.ListViewNf archiveListView;
        private System.Windows.Forms.ColumnHeader archiveTypeColumn;
        private System.Windows.Forms.ColumnHeader archiveVersionColumn;
        private System.Windows.Forms.ColumnHeader archiveDescriptionColumn;
        private KL_Firmware.Controls.TreeViewScroll devicesTreeView;
        private KL_Firmware.Controls.InfoProgressBar progressBar;
        private System.Windows.Forms.Label rxLabel;
        private System.Windows.Forms.Label txLabel;
        private System.Windows.Forms.Label errorLabel;

        #endregion
    }
}
