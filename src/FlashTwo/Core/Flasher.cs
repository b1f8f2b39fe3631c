/*
 * Writes one image to a device region at a fixed address and then verifies it. Both start methods
 * erase a region the size of the image, write the image, and compare three MD5 values; any nonzero
 * erase or write code, or any hash mismatch, gives false.
 */
using System;
using System.Linq;
using System.Threading;
using RecoveryFlash.Core;

namespace FlashTwo.Core;

public class Flasher
{
    private byte[] Firmware;

    // Адрес прошивки
    private int Address;

    // Устройство
    public СdcM3City2 _hidCommand { get; private set; }

    public Flasher(byte[] firmware, int adr, СdcM3City2 hidCommand)
    {
        this.Firmware = firmware;
        this.Address = adr;
        this._hidCommand = hidCommand;
    }

    /// <summary>
    /// Passes the flag on to the device object's Expectation property.
    /// </summary>
    public void ExpectationHandler(bool handler)
    {
        this._hidCommand.Expectation = handler;
    }

    // Метод для начала прошивки firm2.0.0
    public bool FirmwareStart(CancellationToken token)
    {
        // Erase must return 0 before anything is written; the erased range runs from Address to
        // Address + Firmware.Length.
        var code = this._hidCommand.CmdErase(this.Address, this.Firmware.Length);
        int codeWrite = 0;
        bool isValidMd5 = false;
        if (code == 0)
        {
            codeWrite = this._hidCommand.CmdWrite(this.Address, this.Firmware.Length, this.Firmware, token);
        }
        else
        {
            // Завершение прошивки плохо
            return false;
        }

        if (codeWrite == 0)
        {
            isValidMd5 = this.IsValidMD5();
        }
        else
        {
            return false;
        }

        if (isValidMd5)
        {
            return true;
        }

        return false;
    }

    // Метод для начала прошивки reloader
    public bool ReloaderStart(CancellationToken token)
    {
        var code = this._hidCommand.CmdErase(this.Address, this.Firmware.Length);
        int codeWrite = 0;
        bool isValidMd5 = false;
        if (code == 0)
        {
            codeWrite = this._hidCommand.CmdWrite(this.Address, this.Firmware.Length, this.Firmware, token);
        }
        else
        {
            // Завершение прошивки плохо
            return false;
        }

        if (codeWrite == 0)
        {
            isValidMd5 = this.IsValidMD5();
        }
        else
        {
            return false;
        }

        if (isValidMd5)
        {
            return true;
        }

        return false;
    }

    private void FirmwareStop()
    {
    }

    /// <summary>
    /// Three hashes must agree: the device's MD5 of the first Length−20 bytes written at Address,
    /// the 16 bytes read back from the end of the written region, and the last 16 bytes of the
    /// image. For example, a 4096-byte image at 0x8000 is hashed over 4076 bytes and read back from
    /// 0x8FF0.
    /// </summary>
    private bool IsValidMD5()
    {
        byte[] md5;
        byte[] md5Device;

        byte[] md5File = new byte[16];

        this._hidCommand.CmdGetMd5(this.Address, this.Firmware.Length - 20, out md5);
        this._hidCommand.CmdRead(this.Address + this.Firmware.Length - 16, 16, out md5Device);

        Array.Copy(this.Firmware, (this.Firmware.Length - 16), md5File, 0, 16);

        return md5.SequenceEqual(md5Device) && md5.SequenceEqual(md5File);
    }
}
