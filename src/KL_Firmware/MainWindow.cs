/*
 * Finds КЛ and БКУ devices on a serial Modbus line, loads a firmware archive and drives flashing
 * of the chosen devices. Connecting opens the port and creates one Modbus master that every later
 * scan, upload and update shares. Searching scans addresses 1..N on a background task and reads
 * the МА tables and versions of each КЛ. PatchAsync handles the БКУ first, then uploads to all
 * chosen КЛ together and runs one Updater per КЛ. The Updater callbacks write into per-address
 * dictionaries, from which RefreshView and the two Paint handlers redraw the table and tiles of
 * the selected КЛ.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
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
        /// <summary>
        /// A non-null port means connected; ConnectButton_Click switches between connecting and
        /// disconnecting on this value.
        /// </summary>
        private SerialPort _port;
        /// <summary>
        /// Set and cleared together with _port; background tasks use it directly.
        /// </summary>
        private ModbusSerialMaster _modbus;
        /// <summary>
        /// Replaced as a whole after each search; the tree, tiles and patch selection all read from
        /// it.
        /// </summary>
        private List<IDevice> _devices = new List<IDevice>();
        private Zip _zip;
        private readonly ListViewColumnSorter _sorter = new ListViewColumnSorter();

        /// <summary>
        /// One cancellation source per КЛ address while a patch run is active; any entry makes
        /// PatchAsync refuse to start, and StopAsync cancels through these sources.
        /// </summary>
        private readonly Dictionary<byte, CancellationTokenSource> _running = new Dictionary<byte, CancellationTokenSource>();
        /// <summary>
        /// Last versions read per device address, written through ConditionalInvoke in
        /// ReadVersions.
        /// </summary>
        private readonly Dictionary<byte, FirmwareVersions> _versions = new Dictionary<byte, FirmwareVersions>();
        private readonly Dictionary<byte, FirmwareState> _states = new Dictionary<byte, FirmwareState>();
        /// <summary>
        /// Remaining steps seen in the first state report of a run, at least 1; this becomes the
        /// progress bar maximum. PatchAsync removes the entry before each run so the new run sets
        /// its own scale.
        /// </summary>
        private readonly Dictionary<byte, int> _startSteps = new Dictionary<byte, int>();
        private readonly Dictionary<byte, TimeSpan?> _timeLeft = new Dictionary<byte, TimeSpan?>();

        private readonly BrushHolder _brushHolder = new BrushHolder();
        /// <summary>
        /// Tile rectangles recalculated by DrawHelper; the Inner arrays are the inner fill areas
        /// and the Button arrays the button places, two per КЛ tile and one per БКУ tile.
        /// </summary>
        private Rectangle[] _uaRects = new Rectangle[0];
        private Rectangle[] _uaInnerRects = new Rectangle[0];
        private Rectangle[] _klRects = new Rectangle[0];
        private Rectangle[] _klInnerRects = new Rectangle[0];
        private Rectangle[] _klButtonRects = new Rectangle[0];
        private Rectangle[] _bkuRects = new Rectangle[0];
        private Rectangle[] _bkuInnerRects = new Rectangle[0];
        private Rectangle[] _bkuButtonRects = new Rectangle[0];

        /// <summary>
        /// Frame counters shown in the status labels, incremented inside the delegates passed to
        /// ConditionalInvoke.
        /// </summary>
        private int _rxCount;
        private int _txCount;

        public MainWindow()
        {
            InitializeComponent();

            Text = $"Прошивка КЛ-И {Program.Version}";

            // Modbus traffic runs on background tasks in this window, so every label update goes
            // through InvokeHelper.ConditionalInvoke with the target label.
            ModbusHelper.RxCallback = (sender, e) => InvokeHelper.ConditionalInvoke(this, rxLabel, () => rxLabel.Text = $"Rx: {++_rxCount}");
            ModbusHelper.TxCallback = (sender, e) => InvokeHelper.ConditionalInvoke(this, txLabel, () => txLabel.Text = $"Tx: {++_txCount}");
            ModbusHelper.ErrorCallback = (sender, e) => InvokeHelper.ConditionalInvoke(this, errorLabel,
                () => errorLabel.Text = $"Ошибка: {e.Error} (адрес {e.Address})");

            // The sorter is attached once here; UaTableListView_ColumnClick only changes its
            // column and order.
            uaTableListView.ListViewItemSorter = _sorter;
            RefreshPorts();
        }

        private void RefreshPorts()
        {
            portComboBox.Items.Clear();
            portComboBox.Items.AddRange(CommonFunctions.GetPorts().Cast<object>().ToArray());
            // Selects the first entry; ConnectButton_Click treats a selected port with Id 0 like
            // no selection.
            portComboBox.SelectedIndex = 0;
        }

        private void RefreshPortsButton_Click(object sender, EventArgs e)
        {
            RefreshPorts();
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            // A click while connected disconnects: it closes the port, drops the master, allows
            // choosing a port again and disables search and patch.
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
            // A port with Id 0 is handled the same as no selection.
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
                // _port is reset so the next click tries to connect again instead of taking the
                // disconnect branch.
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
            // The address limit and the master are copied on the UI thread; the background task
            // uses these copies instead of the control and the field.
            var count = (int) maxAddressNumeric.Value;
            var modbus = _modbus;
            connectButton.Enabled = searchButton.Enabled = patchButton.Enabled = false;
            progressBar.Maximum = count;
            progressBar.Value = 0;
            // _devices keeps the old list until the task below returns; only then is it replaced.
            devicesTreeView.Nodes.Clear();

            _devices = await Task.Run(() =>
            {
                var found = new List<IDevice>();
                for (var address = 1; address <= count; address++)
                {
                    var device = CommonFunctions.FindDevice(modbus, (byte) address);
                    // For each КЛ the МА table and versions are read during the scan, so the tree
                    // and table can be filled without further traffic.
                    if (device is Kl kl)
                    {
                        kl.ReadMas(modbus);
                        ReadVersions(kl);
                    }

                    if (device != null)
                    {
                        MainLogger.Information($"Найдено устройство типа {device.Type} с адресом {address}");
                        found.Add(device);
                    }

                    // The for-loop variable is shared across iterations, so it is copied here;
                    // otherwise a queued UI update could show a later address.
                    var done = address;
                    InvokeHelper.ConditionalInvoke(this, progressBar, () =>
                    {
                        progressBar.Value = done;
                        progressBar.SetText($"Поиск: адрес {done} из {count}, найдено {found.Count}");
                    });
                }

                return found;
            });

            // After the scan, the tree is rebuilt, tile buttons are flagged for recreation, and
            // the tiles and view are refreshed.
            FillTree();
            DrawHelper.NeedRedrawButtons = true;
            LayoutKlGraphic();
            RefreshView();
            connectButton.Enabled = searchButton.Enabled = patchButton.Enabled = true;
        }

        /// <summary>
        /// Builds one root per КЛ or БКУ with the device in Tag; child nodes carry a string Tag for
        /// the loader entry or an int Tag holding an МА address. Devices of other types are left
        /// out. DevicesTreeView_AfterCheck tells nodes apart by these Tag types.
        /// </summary>
        private void FillTree()
        {
            devicesTreeView.BeginUpdate();
            devicesTreeView.Nodes.Clear();
            foreach (var device in _devices)
            {
                if (device is Kl kl)
                {
                    var node = new TreeNode($"КЛ-И {kl.Address} (версия {kl.Version}, загрузчик {kl.LoaderVersion})") {Tag = kl};
                    node.Nodes.Add(new TreeNode(CommonTypes.LoaderCommonType) {Tag = CommonTypes.LoaderCommonType});
                    foreach (var address in kl.PresentMas)
                    {
                        node.Nodes.Add(new TreeNode($"{address}: {kl.GetMaType(address)}") {Tag = address});
                    }

                    devicesTreeView.Nodes.Add(node);
                }
                else if (device is Bku bku)
                {
                    var node = new TreeNode($"БКУ {bku.Address} (версия {bku.Version}, загрузчик {bku.LoaderVersion})") {Tag = bku};
                    node.Nodes.Add(new TreeNode(CommonTypes.BkuLoaderType) {Tag = CommonTypes.BkuLoaderType});
                    devicesTreeView.Nodes.Add(node);
                }
            }

            devicesTreeView.ExpandAll();
            devicesTreeView.EndUpdate();
        }

        /// <summary>
        /// Maps a checkbox change onto the model by Tag type: a device root sets IsChecked, a
        /// string child sets the owner's IsLoaderChecked, and an int child adds or removes that
        /// address in the owning КЛ's CheckedMas. Checking a root does not check its children here.
        /// </summary>
        private void DevicesTreeView_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag is IDevice device)
            {
                device.IsChecked = e.Node.Checked;
                return;
            }

            // Any node whose Tag is not a device is a child, and its parent carries the device.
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

        /// <summary>
        /// Opens an archive chosen by the user and lists its contents in archiveListView.
        /// </summary>
        private void OpenArchiveButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog {Filter = "Архив прошивок (*.zip)|*.zip|Все файлы (*.*)|*.*"})
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // _zip is replaced only after the new archive decompresses without error, so a
                    // failed open keeps the previous archive.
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
                // Lists each type in Zip.Devices that has firmware in the archive, in that order,
                // then the library entry when the description contains one.
                foreach (var type in Zip.Devices.Where(_zip.ContainsFirmware).Concat(
                             descriptions.ContainsKey(Zip.LibraryStringType) ? new[] {Zip.LibraryStringType} : new string[0]))
                {
                    // Item2 of the description entry is the shown text; a type without a
                    // description gets an empty text.
                    var text = descriptions.TryGetValue(type, out var description) ? description.Item2 : "";
                    // "\r" is removed and "\n" becomes a space, so "a\r\nb" is shown as "a b" on
                    // one row.
                    archiveListView.Items.Add(new ListViewItem(new[]
                        {type, _zip.GetVersion(type).ToString(), text.Replace("\r", "").Replace("\n", " ")}));
                }
            }
        }

        /// <summary>
        /// A device is chosen when the device itself, its loader or at least one of its МА is
        /// checked.
        /// </summary>
        private async void PatchButton_Click(object sender, EventArgs e)
        {
            await PatchAsync(_devices.Where(device => device.IsChecked || device.IsLoaderChecked ||
                                                      device is Kl kl && kl.CheckedMas.Count > 0).ToList());
        }

        /// <summary>
        /// Загрузка прошивок из архива в отмеченные КЛ, затем их прошивка до конца
        /// </summary>
        private async Task PatchAsync(List<IDevice> devices)
        {
            // While a run is active (any entry in _running) this returns silently, which also
            // blocks the tile buttons during a run.
            if (_running.Count > 0) return;
            if (_zip == null)
            {
                MessageBox.Show("Откройте архив с прошивками", "Прошивка");
                return;
            }

            if (devices.Count == 0)
            {
                MessageBox.Show("Отметьте устройства для прошивки", "Прошивка");
                return;
            }

            // Each БКУ is handled in turn, and all of them before any КЛ work starts.
            foreach (var bku in devices.OfType<Bku>())
            {
                await RefuseBkuAsync(bku);
            }

            var kls = devices.OfType<Kl>().ToList();
            // With only БКУ chosen the method ends here, without touching _running or the busy
            // state.
            if (kls.Count == 0) return;

            // Upload errors are put to the user through AskErrorChoice, whose answer decides how
            // the uploader goes on.
            var uploader = new Uploader(_modbus, _zip) {ErrorChoice = AskErrorChoice};
            uploader.Progress += Uploader_Progress;
            // Error lists keyed by КЛ address; the upload fills them and each Updater receives
            // them.
            var errors = new Dictionary<byte, IList<string>>();
            var errorsCrc = new Dictionary<byte, IList<string>>();
            foreach (var kl in kls)
            {
                // Each КЛ gets a fresh cancellation source, and its start step is cleared so the
                // first state report of this run sets the new bar scale.
                _running[kl.Address] = new CancellationTokenSource();
                _startSteps.Remove(kl.Address);
            }

            SetBusy(true);
            progressBar.Maximum = 100;

            // The upload to all chosen КЛ runs off the UI thread; its result decides whether
            // flashing follows.
            var result = await Task.Run(() => uploader.Upload(kls, errors, errorsCrc));

            MainLogger.Information($"Загрузка прошивок завершена: {result}");
            // Any result other than Cancel goes on to flashing: each КЛ gets its own task that
            // rereads versions and runs an Updater with that КЛ's own token, so one КЛ can be
            // stopped alone.
            if (result != SendDialogResult.Cancel)
            {
                // The checkbox is read once on the UI thread, before the background tasks start.
                var parallel = parallelCheckBox.Checked;
                await Task.WhenAll(kls.Select(kl => Task.Run(() =>
                {
                    ReadVersions(kl);
                    new Updater(_modbus, kl, FirmwareMode.KL).Run(errors, errorsCrc, parallel, _running[kl.Address].Token,
                        (state, timeLeft) => ShowState(kl, state, timeLeft));
                })));
            }

            progressBar.SetText(result == SendDialogResult.Cancel ? "Загрузка отменена" : "Прошивка завершена");
            // Clearing _running ends the run, so the next PatchAsync is allowed to start.
            _running.Clear();
            SetBusy(false);
        }

        private void SetBusy(bool busy)
        {
            connectButton.Enabled = searchButton.Enabled = patchButton.Enabled = openArchiveButton.Enabled = !busy;
            stopButton.Enabled = busy;
        }

        /// <summary>
        /// Reads the versions and states of one БКУ off the UI thread, writes them into its tree
        /// node and tile state, then calls ParseWhatToUpdate. A NotImplementedException from that
        /// call is logged and shown, and PatchAsync then goes on.
        /// </summary>
        private async Task RefuseBkuAsync(Bku bku)
        {
            var updater = new Updater(_modbus, bku, FirmwareMode.BKU);
            var (versions, state) = await Task.Run(() => (updater.ReadFirmwareVersions(), updater.ReadFirmwareStates(CancellationToken.None)));
            // First requires a root node tagged with this БКУ, so the tree must come from the same
            // device list.
            var node = devicesTreeView.Nodes.Cast<TreeNode>().First(n => n.Tag == bku);
            // Only when both reads return a value is the state stored and the node text replaced;
            // otherwise the node keeps its old text.
            if (versions != null && state != null)
            {
                _states[bku.Address] = state;
                klGraphicBox.Invalidate();
                node.Text = $"БКУ {bku.Address}: версия {versions.BkuVersion.Version} ({FirmwareStateDictionary.GetState(state.BkuState)}), " +
                            $"загрузчик {versions.BkuLoaderVersion.Version} ({FirmwareStateDictionary.GetState(state.BkuLoaderState.State)})";
            }

            try
            {
                updater.ParseWhatToUpdate(null, null);
            }
            catch (NotImplementedException ex)
            {
                MainLogger.Warning($"БКУ {bku.Address}: {ex.Message}");
                MessageBox.Show(ex.Message, $"БКУ {bku.Address}");
            }
        }

        private async void StopButton_Click(object sender, EventArgs e)
        {
            await StopAsync(_running.Keys.ToList());
        }

        /// <summary>
        /// Stops only the addresses still found in _running; for each, a stop command is sent to
        /// the device and its token is cancelled, each pair on its own background task.
        /// </summary>
        private async Task StopAsync(IEnumerable<byte> addresses)
        {
            // The address and its source are taken before the tasks start, so the tasks never look
            // up _running themselves.
            var running = addresses.Where(_running.ContainsKey).Select(address => (address, source: _running[address])).ToList();
            await Task.WhenAll(running.Select(pair => Task.Run(() =>
            {
                Updater.StopUpdateCommand(_modbus, pair.address);
                pair.source.Cancel();
            })));
        }

        /// <summary>
        /// The read runs on the calling thread, which during search and flashing is a background
        /// task; only the store goes through ConditionalInvoke.
        /// </summary>
        private void ReadVersions(Kl kl)
        {
            var versions = Updater.ReadFirmwareVersions(_modbus, kl.Address, FirmwareMode.KL);
            InvokeHelper.ConditionalInvoke(this, progressBar, () => _versions[kl.Address] = versions);
        }

        /// <summary>
        /// Callback from an Updater; the dictionary writes and the view refresh all happen inside
        /// the ConditionalInvoke delegate.
        /// </summary>
        private void ShowState(Kl kl, FirmwareState state, TimeSpan? timeLeft)
        {
            InvokeHelper.ConditionalInvoke(this, progressBar, () =>
            {
                // Only the first report of a run sets the scale: 40 remaining steps gives a
                // maximum of 40, and 0 remaining still gives 1.
                if (!_startSteps.ContainsKey(kl.Address)) _startSteps[kl.Address] = Math.Max(1, state.GetRemainingSteps());
                _states[kl.Address] = state;
                _timeLeft[kl.Address] = timeLeft;
                RefreshView();
            });
        }

        /// <summary>
        /// Walks up to the root node, so selecting an МА or loader child still gives its КЛ; a
        /// selected БКУ root or no selection falls back to the first КЛ in _devices, or null when
        /// there is none.
        /// </summary>
        private Kl SelectedKl
        {
            get
            {
                var node = devicesTreeView.SelectedNode;
                while (node?.Parent != null) node = node.Parent;
                return node?.Tag as Kl ?? _devices.OfType<Kl>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Состояние, прогресс и таблица УА выбранного КЛ
        /// </summary>
        private void RefreshView()
        {
            var kl = SelectedKl;
            // Without any КЛ the table, label and graphics are left as they are.
            if (kl == null) return;

            _versions.TryGetValue(kl.Address, out var versions);
            _states.TryGetValue(kl.Address, out var state);
            // The state label changes only once a state has arrived for this КЛ; the bar also
            // needs a start step from ShowState.
            if (state != null)
            {
                var ui = new FirmwareStateUi(state);
                stateLabel.Text = $"КЛ {kl.Address}. {ui.KlState}. МА: успешно {ui.PatchedSuccessfully}, с ошибкой {ui.PatchedWithError}, " +
                                  $"в процессе {ui.PatchingInProgress}, в очереди {ui.NotYetPatched}";
                stateLabel.ForeColor = ui.KlStateColor;
                if (_startSteps.TryGetValue(kl.Address, out var steps))
                {
                    progressBar.Maximum = steps;
                    // The bar shows steps done: start 40 and 10 remaining gives 30; the value is
                    // held at 0 when remaining exceeds the start.
                    progressBar.Value = Math.Max(0, steps - state.GetRemainingSteps());
                    // ShowState writes _timeLeft together with _startSteps, so this key is found;
                    // a missing estimate is shown as a dash, otherwise minutes:seconds.
                    progressBar.SetText($"КЛ {kl.Address}: осталось {_timeLeft[kl.Address]?.ToString(@"mm\:ss") ?? "-"}");
                }
            }

            uaTableListView.BeginUpdate();
            uaTableListView.Items.Clear();
            // The first two rows are always the КЛ itself and its loader, both with an empty
            // address; the loader version is looked up in MaVersions under the loader type name.
            AddUaRow("", CommonTypes.KlCommonType, versions?.KlVersion, state?.KlState, null);
            AddUaRow("", CommonTypes.LoaderCommonType, versions?.MaVersions[CommonTypes.LoaderCommonType],
                state?.KlLoaderState.State, state?.KlLoaderState.PatchProgress);
            foreach (var address in kl.PresentMas)
            {
                var type = kl.GetMaType(address);
                (FirmwareStateEnum State, int PatchProgress)? ma = null;
                // An МА without a state entry gets empty state and progress cells.
                if (state != null && state.MaStates.TryGetValue(address, out var value)) ma = value;
                AddUaRow(address.ToString(), type, versions != null && versions.MaVersions.TryGetValue(type, out var version) ? version : ((int, bool)?) null,
                    ma?.State, ma?.PatchProgress);
            }

            uaTableListView.EndUpdate();

            // Only the graphic tab in view is invalidated; the table tab has already been refilled
            // above.
            switch ((SelectedTab) tabControl.SelectedIndex)
            {
                case SelectedTab.UaGraphic:
                    uaGraphicBox.Invalidate();
                    break;
                case SelectedTab.KlGraphic:
                    klGraphicBox.Invalidate();
                    break;
            }
        }

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshView();
        }

        /// <summary>
        /// Draws one tile per rectangle, address i + 1 for index i. An absent МА gets a gray tile
        /// with only its number; a present one gets an outer color from its state code, an inner
        /// color from its firmware state, its type and its progress.
        /// </summary>
        private void UaGraphicBox_Paint(object sender, PaintEventArgs e)
        {
            DrawHelper.RecalculateRectangles(ref _uaRects, ref _uaInnerRects, uaGraphicBox.Width, uaGraphicBox.Height);
            var kl = SelectedKl;
            var state = kl != null && _states.TryGetValue(kl.Address, out var value) ? value : null;
            var black = _brushHolder.GetBrush(Color.Black);
            for (var i = 0; i < _uaRects.Length; i++)
            {
                var address = i + 1;
                var rect = _uaRects[i];
                if (kl == null || !kl.PresentMas.Contains(address))
                {
                    e.Graphics.FillRectangle(_brushHolder.GetBrush(Color.Gainsboro), rect);
                    e.Graphics.DrawString(address.ToString(), DrawHelper.AddressFont, black, rect.X, rect.Y);
                    continue;
                }

                var type = kl.GetMaType(address);
                // Without a firmware state the tile uses Undefined and progress 0.
                var ma = state != null && state.MaStates.TryGetValue(address, out var maState) ? maState : (FirmwareStateEnum.Undefined, 0);
                // ReadMas writes MaStates for every key it writes in MaTypes, so a present address
                // has a state entry.
                e.Graphics.FillRectangle(_brushHolder.GetBrush(StateDictionary.GetState(kl.MaStates[address], type).Item2), rect);
                e.Graphics.FillRectangle(_brushHolder.GetBrush(FirmwareStateDictionary.GetGraphicColor(ma.Item1)), _uaInnerRects[i]);
                e.Graphics.DrawString(address.ToString(), DrawHelper.AddressFont, black, rect.X, rect.Y);
                e.Graphics.DrawString(type, DrawHelper.MaTypeFont, black, rect.X, rect.Y + DrawHelper.AddressFont.Size + 2);
                // Progress is stored in tenths and drawn times ten: 7 becomes "70%", the same
                // scale AddUaRow uses.
                e.Graphics.DrawString($"{ma.Item2 * 10}%", DrawHelper.ProgressFont, black, rect.X,
                    rect.Y + rect.Height - DrawHelper.ProgressFont.Size - rect.Height / 4);
            }
        }

        private void UaGraphicBox_Resize(object sender, EventArgs e)
        {
            uaGraphicBox.Invalidate();
        }

        /// <summary>
        /// Раскладка плиток КЛ и под ними БКУ; кнопки плиток создаются заново, когда раскладка изменилась
        /// </summary>
        private void LayoutKlGraphic()
        {
            // Both rectangle sets are recalculated on every call; the БКУ area gets the height
            // left below BkuTop, never less than 0.
            DrawHelper.RecalculateRectanglesKl(ref _klRects, ref _klInnerRects, ref _klButtonRects, klGraphicBox.Width, klGraphicBox.Height);
            var bkuTop = BkuTop;
            DrawHelper.RecalculateRectanglesBku(ref _bkuRects, ref _bkuInnerRects, ref _bkuButtonRects, klGraphicBox.Width,
                Math.Max(0, klGraphicBox.Height - bkuTop));
            // Buttons are rebuilt only while the flag is set, for example right after a search.
            if (!DrawHelper.NeedRedrawButtons) return;

            DrawHelper.NeedRedrawButtons = false;
            // The controls are copied with ToList first because disposing a control removes it
            // from Controls during the loop.
            foreach (var old in klGraphicBox.Controls.Cast<Control>().ToList())
            {
                old.Dispose();
            }

            // Only as many КЛ as there are tiles get buttons; tile i uses button rectangle 2i for
            // Patch and 2i + 1 for Stop.
            var kls = _devices.OfType<Kl>().Take(_klRects.Length).ToList();
            for (var i = 0; i < kls.Count; i++)
            {
                var kl = kls[i];
                // Tile buttons call PatchAsync and StopAsync with a single device, so the running
                // check in PatchAsync applies to them too.
                AddTileButton(_klButtonRects[i * 2], 0, "Прошить", async () => await PatchAsync(new List<IDevice> {kl}));
                AddTileButton(_klButtonRects[i * 2 + 1], 0, "Стоп", async () => await StopAsync(new[] {kl.Address}));
            }

            var bkus = _devices.OfType<Bku>().Take(_bkuRects.Length).ToList();
            for (var i = 0; i < bkus.Count; i++)
            {
                var bku = bkus[i];
                // БКУ button rectangles are relative to the БКУ area, so bkuTop moves them down.
                AddTileButton(_bkuButtonRects[i], bkuTop, "Прошить", async () => await PatchAsync(new List<IDevice> {bku}));
            }
        }

        /// <summary>
        /// Плитки БКУ идут под занятыми рядами плиток КЛ
        /// </summary>
        private int BkuTop => (Math.Min(_devices.OfType<Kl>().Count(), _klRects.Length) + 3) / 4 * (DrawHelper.CurrentRectSizeKl + 4);

        /// <summary>
        /// Places a button at rect moved down by top pixels inside klGraphicBox, where the next
        /// rebuild in LayoutKlGraphic disposes it.
        /// </summary>
        private void AddTileButton(Rectangle rect, int top, string text, Action click)
        {
            var button = new Button
            {
                Bounds = new Rectangle(rect.X, rect.Y + top, rect.Width, rect.Height),
                Font = DrawHelper.DataFontKl,
                Text = text
            };
            button.Click += (sender, e) => click();
            klGraphicBox.Controls.Add(button);
        }

        private void KlGraphicBox_Paint(object sender, PaintEventArgs e)
        {
            // The layout runs first so rectangles and buttons match the current size and device
            // list before anything is drawn.
            LayoutKlGraphic();
            var black = _brushHolder.GetBrush(Color.Black);
            var kls = _devices.OfType<Kl>().Take(_klRects.Length).ToList();
            for (var i = 0; i < kls.Count; i++)
            {
                var inner = _klInnerRects[i];
                var lineHeight = DrawHelper.DataFontKl.GetHeight(e.Graphics);
                e.Graphics.FillRectangle(_brushHolder.GetBrush(Color.SteelBlue), _klRects[i]);
                e.Graphics.FillRectangle(_brushHolder.GetBrush(Color.White), inner);
                e.Graphics.DrawString($"КЛ-И {kls[i].Address}", DrawHelper.AddressFontKl, black, inner.X + 3, inner.Y + 3);
                // State text starts under the address line with a small gap; each further line
                // moves down by one line height.
                var y = inner.Y + 6 + DrawHelper.AddressFontKl.GetHeight(e.Graphics);
                if (_states.TryGetValue(kls[i].Address, out var state))
                {
                    var ui = new FirmwareStateUi(state);
                    e.Graphics.DrawString(ui.KlState, DrawHelper.DataFontKl, _brushHolder.GetBrush(ui.KlStateColor), inner.X + 3, y);
                    foreach (var line in new[]
                             {
                                 $"МА успешно: {ui.PatchedSuccessfully}", $"МА с ошибкой: {ui.PatchedWithError}",
                                 $"МА в процессе: {ui.PatchingInProgress}", $"МА в очереди: {ui.NotYetPatched}"
                             })
                    {
                        y += lineHeight;
                        e.Graphics.DrawString(line, DrawHelper.DataFontKl, black, inner.X + 3, y);
                    }
                }

                // The version line is drawn just under the tile's first button.
                e.Graphics.DrawString($"Версия {kls[i].Version}, загрузчик {kls[i].LoaderVersion}", DrawHelper.DataFontKl, black,
                    inner.X + 3, _klButtonRects[i * 2].Bottom + 4);
            }

            var bkuTop = BkuTop;
            var bkus = _devices.OfType<Bku>().Take(_bkuRects.Length).ToList();
            for (var i = 0; i < bkus.Count; i++)
            {
                var inner = _bkuInnerRects[i];
                // Rectangle is a value type, so Offset moves only this local copy; the stored БКУ
                // rectangles stay relative to the БКУ area.
                inner.Offset(0, bkuTop);
                var outer = _bkuRects[i];
                outer.Offset(0, bkuTop);
                // A БКУ without a stored state is drawn as Undefined.
                var state = _states.TryGetValue(bkus[i].Address, out var value) ? value.BkuState : FirmwareStateEnum.Undefined;
                e.Graphics.FillRectangle(_brushHolder.GetBrush(Color.SteelBlue), outer);
                e.Graphics.FillRectangle(_brushHolder.GetBrush(FirmwareStateDictionary.GetGraphicColor(state)), inner);
                // Address and state name share a box that ends at the top of the БКУ button, so
                // the text wraps above it.
                e.Graphics.DrawString($"БКУ {bkus[i].Address}\n{FirmwareStateDictionary.GetState(state)}", DrawHelper.AddressFontBku, black,
                    new RectangleF(inner.X, inner.Y, inner.Width, _bkuButtonRects[i].Y + bkuTop - inner.Y));
            }
        }

        private void KlGraphicBox_Resize(object sender, EventArgs e)
        {
            klGraphicBox.Invalidate();
        }

        /// <summary>
        /// Builds one table row: the version gets "(нет)" appended when flagged invalid, the
        /// archive column stays empty without an archive or firmware for this type, progress in
        /// tenths is shown times ten as a percent, and the row color follows the firmware state
        /// when there is one.
        /// </summary>
        private void AddUaRow(string address, string type, (int Version, bool IsValid)? version, FirmwareStateEnum? state, int? progress)
        {
            var item = new ListViewItem(new[]
            {
                address, type,
                version == null ? "" : version.Value.IsValid ? version.Value.Version.ToString() : $"{version.Value.Version} (нет)",
                _zip != null && _zip.ContainsFirmware(type) ? _zip.GetVersion(type).ToString() : "",
                state == null ? "" : FirmwareStateDictionary.GetState(state.Value),
                progress == null ? "" : $"{progress * 10}%"
            });
            if (state != null) item.ForeColor = FirmwareStateDictionary.GetStateColor(state.Value);
            uaTableListView.Items.Add(item);
        }

        private void UaTableListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Clicking the current sort column flips the order; any other column becomes the sort
            // column and starts ascending.
            if (e.Column == _sorter.SortColumn)
            {
                _sorter.Order = _sorter.Order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            }
            else
            {
                _sorter.SortColumn = e.Column;
                _sorter.Order = SortOrder.Ascending;
            }

            uaTableListView.Sort();
        }

        /// <summary>
        /// Progress arrives from the background upload; Percent is cut to an int for the 0..100 bar
        /// that PatchAsync set.
        /// </summary>
        private void Uploader_Progress(object sender, UploadProgressEventArgs e)
        {
            InvokeHelper.ConditionalInvoke(this, progressBar, () =>
            {
                progressBar.Value = (int) e.Percent;
                progressBar.SetText(e.Details);
            });
        }

        /// <summary>
        /// Called by the uploader during the background upload; shows an Abort/Retry/Ignore box
        /// through ConditionalInvoke and maps Retry and Ignore directly and anything else to
        /// Cancel.
        /// </summary>
        private SendDialogResult AskErrorChoice(MaSendState state, string message)
        {
            // Starts as Abort, so a box that is never shown ends as Cancel.
            var result = DialogResult.Abort;
            InvokeHelper.ConditionalInvoke(this, progressBar, () => result = MessageBox.Show(this, message,
                "Ошибка загрузки прошивки", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error));
            return result == DialogResult.Retry ? SendDialogResult.Retry
                : result == DialogResult.Ignore ? SendDialogResult.Ignore
                : SendDialogResult.Cancel;
        }

        private void DevicesTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            RefreshView();
        }

        private void ResetCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Writes the checkbox state straight into the shared Configuration setting; nothing in
            // this window reads it.
            Configuration.ResetKlAfterPatching = resetCheckBox.Checked;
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
            // The serial port and cached brushes are released here too, but only when components
            // is non-null.
            if (disposing && (components != null))
            {
                components.Dispose();
                _port?.Close();
                _brushHolder.Dispose();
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
            this.stopButton = new System.Windows.Forms.Button();
            this.parallelCheckBox = new System.Windows.Forms.CheckBox();
            this.resetCheckBox = new System.Windows.Forms.CheckBox();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.uaTableTabPage = new System.Windows.Forms.TabPage();
            this.uaTableListView = new KL_Firmware.Controls.ListViewNf();
            this.uaAddressColumn = new System.Windows.Forms.ColumnHeader();
            this.uaTypeColumn = new System.Windows.Forms.ColumnHeader();
            this.uaKlVersionColumn = new System.Windows.Forms.ColumnHeader();
            this.uaArchiveVersionColumn = new System.Windows.Forms.ColumnHeader();
            this.uaStateColumn = new System.Windows.Forms.ColumnHeader();
            this.uaProgressColumn = new System.Windows.Forms.ColumnHeader();
            this.stateLabel = new System.Windows.Forms.Label();
            this.uaGraphicTabPage = new System.Windows.Forms.TabPage();
            this.uaGraphicBox = new System.Windows.Forms.PictureBox();
            this.klGraphicTabPage = new System.Windows.Forms.TabPage();
            this.klGraphicBox = new System.Windows.Forms.PictureBox();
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
            this.tabControl.SuspendLayout();
            this.uaTableTabPage.SuspendLayout();
            this.uaGraphicTabPage.SuspendLayout();
            this.klGraphicTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uaGraphicBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.klGraphicBox)).BeginInit();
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
            // stopButton
            // 
            this.stopButton.Enabled = false;
            this.stopButton.Location = new System.Drawing.Point(224, 43);
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(80, 23);
            this.stopButton.TabIndex = 12;
            this.stopButton.Text = "Стоп";
            this.stopButton.Click += new System.EventHandler(this.StopButton_Click);
            // 
            // parallelCheckBox
            // 
            this.parallelCheckBox.Location = new System.Drawing.Point(316, 46);
            this.parallelCheckBox.Name = "parallelCheckBox";
            this.parallelCheckBox.Size = new System.Drawing.Size(110, 17);
            this.parallelCheckBox.TabIndex = 13;
            this.parallelCheckBox.Text = "Параллельно";
            // 
            // resetCheckBox
            // 
            this.resetCheckBox.Location = new System.Drawing.Point(432, 46);
            this.resetCheckBox.Name = "resetCheckBox";
            this.resetCheckBox.Size = new System.Drawing.Size(220, 17);
            this.resetCheckBox.TabIndex = 14;
            this.resetCheckBox.Text = "Сбросить КЛ после прошивки";
            this.resetCheckBox.CheckedChanged += new System.EventHandler(this.ResetCheckBox_CheckedChanged);
            // 
            // tabControl
            // 
            this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl.Controls.Add(this.uaTableTabPage);
            this.tabControl.Controls.Add(this.uaGraphicTabPage);
            this.tabControl.Controls.Add(this.klGraphicTabPage);
            this.tabControl.Location = new System.Drawing.Point(350, 76);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(838, 594);
            this.tabControl.TabIndex = 22;
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.TabControl_SelectedIndexChanged);
            // 
            // uaTableTabPage
            // 
            this.uaTableTabPage.Controls.Add(this.uaTableListView);
            this.uaTableTabPage.Location = new System.Drawing.Point(4, 22);
            this.uaTableTabPage.Name = "uaTableTabPage";
            this.uaTableTabPage.Size = new System.Drawing.Size(830, 568);
            this.uaTableTabPage.TabIndex = 0;
            this.uaTableTabPage.Text = "Таблица УА";
            // 
            // uaGraphicTabPage
            // 
            this.uaGraphicTabPage.Controls.Add(this.uaGraphicBox);
            this.uaGraphicTabPage.Location = new System.Drawing.Point(4, 22);
            this.uaGraphicTabPage.Name = "uaGraphicTabPage";
            this.uaGraphicTabPage.Size = new System.Drawing.Size(830, 568);
            this.uaGraphicTabPage.TabIndex = 1;
            this.uaGraphicTabPage.Text = "Графика УА";
            // 
            // uaGraphicBox
            // 
            this.uaGraphicBox.BackColor = System.Drawing.Color.White;
            this.uaGraphicBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uaGraphicBox.Name = "uaGraphicBox";
            this.uaGraphicBox.TabStop = false;
            this.uaGraphicBox.Paint += new System.Windows.Forms.PaintEventHandler(this.UaGraphicBox_Paint);
            this.uaGraphicBox.Resize += new System.EventHandler(this.UaGraphicBox_Resize);
            // 
            // klGraphicTabPage
            // 
            this.klGraphicTabPage.Controls.Add(this.klGraphicBox);
            this.klGraphicTabPage.Location = new System.Drawing.Point(4, 22);
            this.klGraphicTabPage.Name = "klGraphicTabPage";
            this.klGraphicTabPage.Size = new System.Drawing.Size(830, 568);
            this.klGraphicTabPage.TabIndex = 2;
            this.klGraphicTabPage.Text = "Графика КЛ";
            // 
            // klGraphicBox
            // 
            this.klGraphicBox.BackColor = System.Drawing.Color.White;
            this.klGraphicBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.klGraphicBox.Name = "klGraphicBox";
            this.klGraphicBox.TabStop = false;
            this.klGraphicBox.Paint += new System.Windows.Forms.PaintEventHandler(this.KlGraphicBox_Paint);
            this.klGraphicBox.Resize += new System.EventHandler(this.KlGraphicBox_Resize);
            // 
            // uaTableListView
            // 
            this.uaTableListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.uaAddressColumn,
            this.uaTypeColumn,
            this.uaKlVersionColumn,
            this.uaArchiveVersionColumn,
            this.uaStateColumn,
            this.uaProgressColumn});
            this.uaTableListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uaTableListView.FullRowSelect = true;
            this.uaTableListView.Name = "uaTableListView";
            this.uaTableListView.TabIndex = 0;
            this.uaTableListView.View = System.Windows.Forms.View.Details;
            this.uaTableListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.UaTableListView_ColumnClick);
            // 
            // uaAddressColumn
            // 
            this.uaAddressColumn.Text = "Адрес";
            this.uaAddressColumn.Width = 50;
            // 
            // uaTypeColumn
            // 
            this.uaTypeColumn.Text = "Тип";
            this.uaTypeColumn.Width = 100;
            // 
            // uaKlVersionColumn
            // 
            this.uaKlVersionColumn.Text = "Версия в КЛ";
            this.uaKlVersionColumn.Width = 80;
            // 
            // uaArchiveVersionColumn
            // 
            this.uaArchiveVersionColumn.Text = "Версия в архиве";
            this.uaArchiveVersionColumn.Width = 95;
            // 
            // uaStateColumn
            // 
            this.uaStateColumn.Text = "Состояние прошивки";
            this.uaStateColumn.Width = 230;
            // 
            // uaProgressColumn
            // 
            this.uaProgressColumn.Text = "Прогресс";
            this.uaProgressColumn.Width = 65;
            // 
            // archiveListView
            // 
            this.archiveListView.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.archiveListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.archiveTypeColumn,
            this.archiveVersionColumn,
            this.archiveDescriptionColumn});
            this.archiveListView.FullRowSelect = true;
            this.archiveListView.Location = new System.Drawing.Point(12, 486);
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
            this.devicesTreeView.Size = new System.Drawing.Size(330, 404);
            this.devicesTreeView.TabIndex = 20;
            this.devicesTreeView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.DevicesTreeView_AfterCheck);
            this.devicesTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.DevicesTreeView_AfterSelect);
            this.devicesTreeView.HideSelection = false;
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(12, 680);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(1176, 25);
            this.progressBar.TabIndex = 30;
            // 
            // rxLabel
            // 
            this.rxLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.rxLabel.Location = new System.Drawing.Point(12, 714);
            this.rxLabel.Name = "rxLabel";
            this.rxLabel.Size = new System.Drawing.Size(80, 17);
            this.rxLabel.TabIndex = 31;
            this.rxLabel.Text = "Rx: 0";
            // 
            // txLabel
            // 
            this.txLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.txLabel.Location = new System.Drawing.Point(98, 714);
            this.txLabel.Name = "txLabel";
            this.txLabel.Size = new System.Drawing.Size(80, 17);
            this.txLabel.TabIndex = 32;
            this.txLabel.Text = "Tx: 0";
            // 
            // errorLabel
            // 
            this.errorLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.errorLabel.Location = new System.Drawing.Point(184, 714);
            this.errorLabel.Name = "errorLabel";
            this.errorLabel.Size = new System.Drawing.Size(300, 17);
            this.errorLabel.TabIndex = 33;
            this.errorLabel.Text = "Ошибок нет";
            // 
            // stateLabel
            // 
            this.stateLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.stateLabel.Location = new System.Drawing.Point(490, 714);
            this.stateLabel.Name = "stateLabel";
            this.stateLabel.Size = new System.Drawing.Size(698, 17);
            this.stateLabel.TabIndex = 34;
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1200, 740);
            this.Controls.Add(this.portComboBox);
            this.Controls.Add(this.refreshPortsButton);
            this.Controls.Add(this.connectButton);
            this.Controls.Add(this.maxAddressLabel);
            this.Controls.Add(this.maxAddressNumeric);
            this.Controls.Add(this.searchButton);
            this.Controls.Add(this.legendButton);
            this.Controls.Add(this.openArchiveButton);
            this.Controls.Add(this.patchButton);
            this.Controls.Add(this.stopButton);
            this.Controls.Add(this.parallelCheckBox);
            this.Controls.Add(this.resetCheckBox);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.stateLabel);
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
            this.uaTableTabPage.ResumeLayout(false);
            this.uaGraphicTabPage.ResumeLayout(false);
            this.klGraphicTabPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.uaGraphicBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.klGraphicBox)).EndInit();
            this.tabControl.ResumeLayout(false);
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
        private System.Windows.Forms.Button stopButton;
        private System.Windows.Forms.CheckBox parallelCheckBox;
        private System.Windows.Forms.CheckBox resetCheckBox;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage uaTableTabPage;
        private KL_Firmware.Controls.ListViewNf uaTableListView;
        private System.Windows.Forms.ColumnHeader uaAddressColumn;
        private System.Windows.Forms.ColumnHeader uaTypeColumn;
        private System.Windows.Forms.ColumnHeader uaKlVersionColumn;
        private System.Windows.Forms.ColumnHeader uaArchiveVersionColumn;
        private System.Windows.Forms.ColumnHeader uaStateColumn;
        private System.Windows.Forms.ColumnHeader uaProgressColumn;
        private System.Windows.Forms.Label stateLabel;
        private System.Windows.Forms.TabPage uaGraphicTabPage;
        private System.Windows.Forms.PictureBox uaGraphicBox;
        private System.Windows.Forms.TabPage klGraphicTabPage;
        private System.Windows.Forms.PictureBox klGraphicBox;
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
