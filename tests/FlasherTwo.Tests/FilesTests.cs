/*
 * xUnit tests of `FilesHandler` as the main window drives it, against a local file server from the
 * tests. The constructor points the first `DeviceItems` entry's firmware and recovery addresses at
 * that server and serves version 3 firmware and version 103 boot loader images. The tests then
 * list, refuse, replace, update and delete entries. Messages the handler raises are collected in
 * `messages` so the tests can check both their text and their count.
 */
using FlashTwo.Core;
using FlashTwo.Enums;
using FlashTwo.Extensions;
using RecoveryFlash.Enums;
using RecoveryFlash.Property;
using Xunit;

namespace FlasherTwo.Tests;

/// <summary>
/// The firmware files, through FilesHandler as the main window uses it.
/// </summary>
public class FilesTests : IDisposable
{
    private const string MainPath = "M3_City2/M3CITY2.BIN";
    private const string BootPath = "M3_City2/M3CITY2B.BIN";

    private readonly Firmware server = new();
    private readonly FilesHandler handler = new() { DeviceId = 6 };
    private readonly List<string> messages = new();

    public FilesTests()
    {
        // `Items[0]` is shared static state. A `with` copy replaces the entry and leaves its other
        // members unchanged.
        DeviceItems.Items[0] = DeviceItems.Items[0] with { recovery = this.server.Url + BootPath, firmware = this.server.Url + MainPath };
        this.handler.Handler += this.messages.Add;
        // This runs before each test, because xUnit makes a new instance per test.
        this.Serve(3, 103);
    }

    private void Serve(int main, int boot)
    {
        this.server.Files[MainPath] = Firmware.Image(Firmware.Main, main, 5000);
        this.server.Files[BootPath] = Firmware.Image(Firmware.Boot, boot, 3000);
    }

    /// <summary>
    /// Produces text such as "Firmware M3CITY2.BIN ver 3", matching the version part of the form's
    /// list lines.
    /// </summary>
    private static IEnumerable<string> Shown(List<FileItem> files) => files.Select(x => $"{x.type} {x.name.GetStringVer()}{x.ver}");

    [Fact]
    public async Task Server_ListsFirmwareAndBootLoader()
    {
        // Listing twice still yields exactly two entries, so a repeat load does not duplicate
        // them.
        await this.handler.GetFilesServerAsync();
        var files = await this.handler.GetFilesServerAsync();

        Assert.Equal(new[] { "Firmware M3CITY2.BIN ver 3", "BootLoader M3CITY2B.BIN ver 103" }, Shown(files));
        // Each entry's MD5 is the hash of the bytes served for it.
        Assert.Equal(new[] { Firmware.Md5(this.server.Files[MainPath]), Firmware.Md5(this.server.Files[BootPath]) }, files.Select(x => x.md5));
    }

    [Theory]
    [InlineData(0x1fc)] // the length word
    [InlineData(100)] // a byte under the MD5
    public async Task Server_RefusesDamagedImage(int offset)
    {
        this.server.Files[BootPath][offset] ^= 0xFF;

        Assert.Null(await this.handler.GetFilesServerAsync());
    }

    [Fact]
    public void Computer_ListsFileAndReplacesItsType()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, Firmware.Image(Firmware.Main, 7, 4000));
        this.handler.GetInfoFileString(path);
        File.WriteAllBytes(path, Firmware.Image(Firmware.Boot, 107, 2000));
        this.handler.GetInfoFileString(path);
        // Adding a firmware entry and then a boot loader entry raises no message.
        Assert.Empty(this.messages);

        File.WriteAllBytes(path, Firmware.Image(Firmware.Main, 8, 4000));
        var files = this.handler.GetInfoFileString(path);
        // A second firmware file replaces the old firmware entry, and the new one comes last,
        // after the boot loader, with one "updated" message.
        Assert.Equal(new[] { "BootLoader M3CITY2B.BIN ver 107", "Firmware M3CITY2.BIN ver 8" }, Shown(files));
        Assert.Equal("Файл M3CITY2.BIN успешно обновлен!", Assert.Single(this.messages));

        var damaged = Firmware.Image(Firmware.Main, 9, 4000);
        damaged[100] ^= 0xFF;
        File.WriteAllBytes(path, damaged);
        // A local file with a flipped byte yields null, which the form shows as a damaged file.
        Assert.Null(this.handler.GetInfoFileString(path));
        File.Delete(path);
    }

    [Fact]
    public async Task Update_ReplacesEntryWithServerVersion()
    {
        await this.handler.GetFilesServerAsync();
        // The server now has newer versions 4 and 104, which the two update calls fetch one type
        // at a time.
        this.Serve(4, 104);

        await this.handler.UpdateFilesAsync(ButtonUpdate.Firmware);
        var files = await this.handler.UpdateFilesAsync(ButtonUpdate.BootLoader);

        Assert.Equal(new[] { "Firmware M3CITY2.BIN ver 4", "BootLoader M3CITY2B.BIN ver 104" }, Shown(files));
        Assert.Equal(new[] { "Файл M3CITY2.BIN успешно обновлен!", "Файл M3CITY2B.BIN успешно обновлен!" }, this.messages);
    }

    [Fact]
    public async Task Delete_RemovesEntry()
    {
        var files = await this.handler.GetFilesServerAsync();

        this.handler.DeleteElement(files[0]);

        // The deleted entry vanishes from the very list returned earlier, so the handler hands out
        // its own list and not a copy.
        Assert.Equal(FileType.BootLoader, Assert.Single(files).type);
    }

    public void Dispose()
    {
        // Stops the local file server after each test.
        this.server.Dispose();
    }
}
