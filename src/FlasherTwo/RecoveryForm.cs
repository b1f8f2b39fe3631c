/*
 * Main recovery window: it picks a firmware source, lists the loaded images and writes the
 * selected one to the board through a `Flasher` while a modal progress window runs. Board events
 * arrive on other threads, and every label update from them goes through `OnUi`. The three loading
 * paths (server, file on disk, per-type update) all pass through `LoadFilesAsync`, which replaces
 * `files` only on success. `ShowFiles` redraws the list box from `files` in order, so a list box
 * index is also an index into `files`.
 */
using System.ComponentModel;
using System.Reflection;
using FlashTwo.Core;
using FlashTwo.Enums;
using FlashTwo.Extensions;
using RecoveryFlash.Core;
using RecoveryFlash.Enums;
using RecoveryFlash.Property;

namespace FlasherTwo
{
    public partial class RecoveryForm : Form
    {
        public const int Vid = 0x0483;
        public const int Pid = 0x5740;
        public const int BootLoaderAddress = 0x000000;
        public const int FirmwareAddress = 0x010000;

        private readonly СdcM3City2 device;
        private readonly FilesHandler filesHandler = new();
        private List<FileItem> files = new();

        public RecoveryForm()
        {
            InitializeComponent();
            foreach (OpenFileType source in Enum.GetValues(typeof(OpenFileType)))
            {
                // Items are added in `Enum.GetValues` order, which is by value. Later code casts
                // `OpenFileType` to a combo index, so this relies on the values running 0, 1, …
                // with no gaps. A member without a `DescriptionAttribute` throws here.
                this.SourceBox.Items.Add(typeof(OpenFileType).GetField(source.ToString()).GetCustomAttribute<DescriptionAttribute>().Description);
            }

            this.SourceBox.SelectedIndex = (int)OpenFileType.Server;
            this.filesHandler.Handler += this.ShowMessage;
            this.device = new СdcM3City2(Vid, Pid);
            this.device.UpdateOpen += this.Device_UpdateOpen;
            this.device.UpdateBoard += this.Device_UpdateBoard;
            // Opening waits for `Load`, when the window handle exists, so the `Invoke` in `OnUi`
            // has a target for the first connection and board reports. The handlers above are
            // attached before this so those first reports are not lost.
            this.Load += (sender, e) => this.device.OpenDevices();
        }

        private void Device_UpdateOpen(bool handler)
        {
            this.OnUi(() => this.LabelConnect.Text = handler ? "Подключено" : "Не подключено");
        }

        private void Device_UpdateBoard(int id, int rev, string cpuId, int type)
        {
            // The board id goes to the files handler on the reporting thread without waiting for
            // the UI. The files tests set `DeviceId` 6 before listing.
            this.filesHandler.DeviceId = id;
            this.OnUi(() => this.LabelBoard.Text = $"Плата: {id}, ревизия: {rev}, CPU: {cpuId}, тип: {type}");
        }

        private void ShowMessage(string message)
        {
            this.OnUi(() => this.LabelStatus.Text = message);
        }

        // События платы, записи и обновления файлов приходят из других потоков
        private void OnUi(Action action)
        {
            if (this.InvokeRequired)
            {
                // `Invoke` blocks the reporting thread until the UI thread has run the action.
                this.Invoke(action);
            }
            else
            {
                action();
            }
        }

        private async void LoadButton_Click(object sender, EventArgs e)
        {
            if (this.SourceBox.SelectedIndex == (int)OpenFileType.Server)
            {
                await this.LoadFilesAsync(() => this.filesHandler.GetFilesServerAsync());
                return;
            }

            using var dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // Reading a local file is synchronous on the UI thread. It is wrapped in a
                // finished task so it shares the null and exception handling below.
                await this.LoadFilesAsync(() => Task.FromResult(this.filesHandler.GetInfoFileString(dialog.FileName)));
            }
        }

        private async void UpdateFirmwareButton_Click(object sender, EventArgs e)
        {
            await this.LoadFilesAsync(() => this.filesHandler.UpdateFilesAsync(ButtonUpdate.Firmware));
        }

        private async void UpdateBootButton_Click(object sender, EventArgs e)
        {
            await this.LoadFilesAsync(() => this.filesHandler.UpdateFilesAsync(ButtonUpdate.BootLoader));
        }

        private async Task LoadFilesAsync(Func<Task<List<FileItem>>> load)
        {
            // Clicks call this on the UI thread, so the label is set directly here, while
            // `ShowMessage` still works from any thread.
            this.LabelStatus.Text = string.Empty;
            try
            {
                var loaded = await load();
                // A null result means the handler refused the image. The files tests get null when
                // one byte of a served or local image is flipped.
                if (loaded == null)
                {
                    this.ShowMessage("Файл прошивки повреждён.");
                    return;
                }

                // On a failure or exception `files` keeps its old value, so the list box still
                // matches it.
                this.files = loaded;
                this.ShowFiles();
            }
            catch (Exception exception)
            {
                this.ShowMessage($"Ошибка загрузки: {exception.Message}");
            }
        }

        private void ShowFiles()
        {
            this.FilesList.Items.Clear();
            foreach (var file in this.files)
            {
                var type = file.type == FileType.Firmware ? "Прошивка" : "Загрузчик";
                // For the server firmware in the files tests this reads "Прошивка: M3CITY2.BIN ver
                // 3  MD5: " followed by the image's MD5.
                this.FilesList.Items.Add($"{type}: {file.name.GetStringVer()}{file.ver}  MD5: {file.md5}");
            }
        }

        private FileItem SelectedFile()
        {
            if (this.FilesList.SelectedIndex < 0)
            {
                this.ShowMessage("Выберите файл в списке.");
                return null;
            }

            // The index is valid only while the list box was filled from this same `files`.
            return this.files[this.FilesList.SelectedIndex];
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            var file = this.SelectedFile();
            if (file != null)
            {
                // The list is redrawn without reloading. This relies on `files` being the
                // handler's own list, which the delete test shows for a server list.
                this.filesHandler.DeleteElement(file);
                this.ShowFiles();
            }
        }

        private async void WriteButton_Click(object sender, EventArgs e)
        {
            var file = this.SelectedFile();
            if (file == null)
            {
                return;
            }

            this.LabelStatus.Text = string.Empty;
            var firmware = file.type == FileType.Firmware;
            // A firmware image goes to 0x010000; a file of any other type goes to address 0.
            var flasher = new Flasher(file.file, firmware ? FirmwareAddress : BootLoaderAddress, this.device);
            var tokenSource = new CancellationTokenSource();
            using var progress = new ProgressBar.ProgressBar();
            // Pausing in the progress window holds the flasher between chunks, as
            // `Write_WaitsWhileExpectationIsSet` shows, and stopping cancels the token the write
            // checks.
            progress.ExpectationHandler += flasher.ExpectationHandler;
            progress.StopWriteHandler += tokenSource.Cancel;

            // Окно закрывается без вопроса об остановке, когда запись закончилась или не началась
            СdcM3City2.ProgressBarClose close = () => this.BeginInvoke(new Action(progress.BarClose));
            this.device.WriteHandler += progress.UpdateWriteProgress;
            this.device.BarClose += close;

            // The write runs on the thread pool so that `ShowDialog` below can pump messages and
            // draw progress.
            var write = Task.Run(() => firmware ? flasher.FirmwareStart(tokenSource.Token) : flasher.ReloaderStart(tokenSource.Token));
            // Runs on the UI context once the write ends, whether it succeeded, failed or was
            // cancelled, so `ShowDialog` always returns.
            _ = write.ContinueWith(task => progress.BarClose(), TaskScheduler.FromCurrentSynchronizationContext());
            progress.ShowDialog(this);
            this.device.WriteHandler -= progress.UpdateWriteProgress;
            // The write task is awaited only after the dialog closes. Its boolean picks the status
            // line.
            var result = await write;
            // `close` stays attached until the write task has ended, so a close the device raises
            // late still reaches this window.
            this.device.BarClose -= close;
            this.ShowMessage(result ? "Запись успешно завершена." : "Ошибка записи.");
        }
    }
}
