/*
 * xUnit tests that join `СdcM3City2`, `Flasher`, the progress window and `RecoveryForm` over the
 * HidSharp device list from the M3City2Board project. Each test gets its own class instance, so
 * every test installs a new `BoardList` as `DeviceList.Local`, with a board whose 1 MiB memory
 * starts as all 0xFF. The device is built with the form's `Vid` and `Pid`, as the window builds
 * it. The tests check the connection and board reports, the bytes that land in the board memory,
 * the progress percents, refusal, cancellation and pausing.
 */
using FlashTwo.Core;
using M3City2Board;
using RecoveryFlash.Core;
using Xunit;

namespace FlasherTwo.Tests;

/// <summary>
/// The start, detection and writing, against the board stand-in, joined as the program joins them.
/// </summary>
public class BoardTests
{
    /// <summary>
    /// Field initializers run in declaration order, so the list is installed before the device
    /// below is created.
    /// </summary>
    private readonly BoardList list = BoardList.Install();
    private readonly СdcM3City2 device = new(RecoveryForm.Vid, RecoveryForm.Pid);
    private readonly byte[] image = Firmware.Image(Firmware.Main, 5, 1000);

    [Fact]
    public void OpenDevices_ReportsBoard_CloseDevicesDisconnects()
    {
        var opened = new List<bool>();
        string board = null;
        this.device.UpdateOpen += opened.Add;
        this.device.UpdateBoard += (id, rev, cpuId, type) => board = $"{id} {rev} {cpuId} {type}";

        this.device.OpenDevices();
        this.device.CloseDevices();

        // The board fields come from the board's reply to command 1: id 6, revision 2, the CPU id
        // as hex, and type 1.
        Assert.Equal("6 2 320024001351333036383931 1", board);
        // Opening reports true and closing reports false, in that order.
        Assert.Equal(new[] { true, false }, opened);
    }

    [Fact]
    public void OpenDevices_WithoutMatchingBoard_ReportsNotConnected()
    {
        var opened = new List<bool>();
        // A product id one above the board's matches no device, and a list with `Board` set to
        // null holds none. Both report not connected.
        var otherProduct = new СdcM3City2(RecoveryForm.Vid, RecoveryForm.Pid + 1);
        otherProduct.UpdateOpen += opened.Add;
        this.device.UpdateOpen += opened.Add;

        otherProduct.OpenDevices();
        this.list.Board = null;
        this.device.OpenDevices();

        Assert.Equal(new[] { false, false }, opened);
    }

    [Theory]
    [InlineData(true, "Подключено")]
    [InlineData(false, "Не подключено")]
    public void RecoveryForm_ShowsBoardOnStart(bool plugged, string state)
    {
        this.list.Board = plugged ? this.list.Board : null;

        using var form = new RecoveryForm();
        // `Show` raises `Load`, which opens the device, so both labels are filled before the
        // asserts run.
        form.Show();

        Assert.Equal(state, form.Controls["LabelConnect"].Text);
        Assert.Equal(plugged, form.Controls["LabelBoard"].Text.StartsWith("Плата: 6, ревизия: 2,"));
    }

    [Fact]
    public void SecondCopy_SaysAlreadyRunningAndExits()
    {
        using var firstCopy = new Mutex(true, "RecoveryFlasher");
        // With the named mutex already held, the entry point is expected to show a window titled
        // "Ошибка" and then return once that window is closed.
        var secondCopy = new Thread(() => typeof(RecoveryForm).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
        secondCopy.Start();

        Assert.True(SpinWait.SpinUntil(() => Application.OpenForms.Count > 0, 5000));
        var message = Application.OpenForms[0];
        Assert.Equal("Ошибка", message.Text);
        message.Invoke(new Action(message.Close));
        Assert.True(secondCopy.Join(5000));
        Assert.Empty(Application.OpenForms);
    }

    [Fact]
    public void FirmwareStart_WritesImage_WithProgressThatClosesWithoutAsking()
    {
        this.device.OpenDevices();
        var percents = new List<double>();
        var asked = false;
        using var progress = new ProgressBar.ProgressBar();
        // `asked` becomes true only if the window raises its expectation with true, meaning it
        // asked whether to stop.
        progress.ExpectationHandler += handler => asked |= handler && AnswerQuestion();
        progress.Show();
        this.device.WriteHandler += percents.Add;
        this.device.WriteHandler += progress.UpdateWriteProgress;
        this.device.BarClose += progress.BarClose;

        Assert.True(new Flasher(this.image, RecoveryForm.FirmwareAddress, this.device).FirmwareStart(CancellationToken.None));

        Assert.Equal(this.image, this.list.Board.Memory.Skip(RecoveryForm.FirmwareAddress).Take(this.image.Length));
        // Four progress reports for this image, rising to 100.
        Assert.Equal(new double[] { 25, 51, 76, 100 }, percents);
        // The device's `BarClose` hid the window at the end of the write without the stop
        // question.
        Assert.False(progress.Visible);
        Assert.False(asked);
    }

    /// <summary>
    /// Closes the progress window's stop question as soon as it shows, so a question asked fails
    /// a test instead of waiting for a click.
    /// </summary>
    private static bool AnswerQuestion()
    {
        Task.Run(() =>
        {
            Form question = null;
            SpinWait.SpinUntil(() => (question = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Подтверждение")) != null, 5000);
            question?.Invoke(new Action(question.Close));
        });
        return true;
    }

    [Fact]
    public void ReloaderStart_WritesImageAtBootLoaderAddress()
    {
        this.device.OpenDevices();

        Assert.True(new Flasher(this.image, RecoveryForm.BootLoaderAddress, this.device).ReloaderStart(CancellationToken.None));

        Assert.Equal(this.image, this.list.Board.Memory.Take(this.image.Length));
    }

    [Fact]
    public void Write_Fails_OnRejectedRange_WrongMd5_OrCancel()
    {
        this.device.OpenDevices();
        var damaged = (byte[])this.image.Clone();
        damaged[100] ^= 0xFF;

        // A start address near the top of the address range puts the image past the board's 1 MiB
        // memory, so the board refuses the range.
        Assert.False(new Flasher(this.image, 0xFFFF00, this.device).FirmwareStart(CancellationToken.None));
        // A write starting just past the end of the board memory returns 1.
        Assert.Equal(1, this.device.CmdWrite(1 << 20, this.image.Length, this.image, CancellationToken.None));
        // Flipping one byte of the image makes the write fail.
        Assert.False(new Flasher(damaged, RecoveryForm.FirmwareAddress, this.device).FirmwareStart(CancellationToken.None));
        Assert.False(new Flasher(this.image, RecoveryForm.FirmwareAddress, this.device).FirmwareStart(new CancellationToken(true)));
        // The cancelled write stopped after its first chunk
        Assert.All(this.list.Board.Memory.Skip(RecoveryForm.FirmwareAddress + 256).Take(this.image.Length - 256), x => Assert.Equal(0xFF, x));
    }

    [Fact]
    public async Task Write_Succeeds_WhileArrivalsReopenTheBoard()
    {
        this.device.OpenDevices();
        // A larger image keeps the write running long enough for many reopenings in the loop
        // below.
        var large = Firmware.Image(Firmware.Main, 6, 200000);
        var write = Task.Run(() => new Flasher(large, RecoveryForm.FirmwareAddress, this.device).FirmwareStart(CancellationToken.None));

        // As the arrival watcher does when any device is plugged in during the write
        while (!write.IsCompleted)
        {
            this.device.OpenDevices();
            Thread.Sleep(1);
        }

        Assert.True(await write);
    }

    [Fact]
    public async Task Write_WaitsWhileExpectationIsSet()
    {
        this.device.OpenDevices();
        var flasher = new Flasher(this.image, RecoveryForm.FirmwareAddress, this.device);
        var percents = new List<double>();
        this.device.WriteHandler += percents.Add;

        // With the expectation set before the start, the write makes one progress report and then
        // holds.
        flasher.ExpectationHandler(true);
        var write = Task.Run(() => flasher.FirmwareStart(CancellationToken.None));
        Assert.True(SpinWait.SpinUntil(() => percents.Count > 0, 5000));
        // After 1.2 s there is still just that one report and the write has not finished. Clearing
        // the expectation lets it complete.
        await Task.Delay(1200);
        Assert.Single(percents);
        Assert.False(write.IsCompleted);

        flasher.ExpectationHandler(false);
        Assert.True(await write);
    }
}
