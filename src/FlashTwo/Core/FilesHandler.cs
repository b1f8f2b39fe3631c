/*
 * Downloads or loads firmware and bootloader images, checks each one, and keeps the accepted
 * images in a shared list keyed by FileType. Every loader runs the same checks in this order: the
 * 32-bit word at 0x1fc must equal the image length, then the MD5 of all bytes except the last 20
 * must match the image's last 16 bytes, and then the 11-byte name at 0x1e0 decides whether the
 * image is stored as firmware or as bootloader. DeviceId must be set first, because it selects the
 * DeviceItems entry that supplies the download addresses and the expected names. A failed length
 * or hash check returns null; otherwise the method returns this same list instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FlashTwo.Enums;
using FlashTwo.Extensions;
using RecoveryFlash.Enums;

namespace FlashTwo.Core
{
    public class FilesHandler
    {
        /// <summary>
        /// Holds the accepted images, replaced entry by entry per FileType. Callers receive this
        /// very list, so DeleteElement and later loads change what they already hold.
        /// </summary>
        private List<RecoveryFlash.Property.FileItem> files = new();

        /// <summary>
        /// Shared by all instances. A download that takes longer than 10 seconds makes
        /// GetByteArrayAsync throw, and no loader catches that exception.
        /// </summary>
        private static readonly HttpClient client = new()
        {
            Timeout = TimeSpan.FromSeconds(10),
        };

        public FilesHandler()
        { }

        public delegate void Update(string message);

        /// <summary>
        /// Raised with a status message when an image is stored. In the async loaders it can fire
        /// on a thread-pool thread because of ConfigureAwait(false).
        /// </summary>
        public event Update Handler;

        public int DeviceId { get; set; }

        /// <summary>
        /// Fetches both images for the current DeviceId and accepts them only as a pair: if either
        /// fails the length or MD5 check, nothing is stored and null is returned. An image whose
        /// embedded name does not match the expected one is skipped without error, so the returned
        /// list can be unchanged.
        /// </summary>
        public async Task<List<RecoveryFlash.Property.FileItem>> GetFilesServerAsync()
        {
            var recoveryItem = RecoveryFlash.Property.DeviceItems.GetItem(DeviceId);
            var BinFirmware = await client.GetByteArrayAsync(recoveryItem.firmware).ConfigureAwait(false);
            var BootFirmware = await client.GetByteArrayAsync(recoveryItem.recovery).ConfigureAwait(false);
            var wordFirmware = this.GetWordFromBin(BinFirmware, 0x1fc);
            var wordReload = this.GetWordFromBin(BootFirmware, 0x1fc);
            // The word at 0x1fc is little-endian, so a 0x8000-byte image must carry 00 80 00 00
            // there, and a truncated download fails this test.
            var BinFirmwareFull = BinFirmware.Length == wordFirmware;
            var BinBootFirmwareFull = BootFirmware.Length == wordReload;
            if (!BinFirmwareFull || !BinBootFirmwareFull)
            {
                return null;
            }
            byte[] fileToUpdateFirmware = this.RemoveLast20Bytes(BinFirmware);
            byte[] fileToUpdateBootFirmware = this.RemoveLast20Bytes(BootFirmware);
            byte[] calculatedMd5Firm = this.CalculateMD5(fileToUpdateFirmware);
            byte[] calculatedMd5Rec = this.CalculateMD5(fileToUpdateBootFirmware);
            // This is the four-argument form, which compares both stored hashes; one mismatch
            // rejects both images.
            if (!this.CompareMd5WithFile(BinFirmware, BootFirmware, calculatedMd5Firm, calculatedMd5Rec))
            {
                return null;
            }

            if (recoveryItem.mainName == this.GetShortName(BinFirmware, 0x1e0))
            {
                var infoFirmware = this.GetInfoFile(BinFirmware, recoveryItem.mainFormName);
                // The hash is stored as 32 lowercase hex characters, so BitConverter's "AB-CD-..."
                // becomes "abcd...".
                var FileI = new RecoveryFlash.Property.FileItem(FileType.Firmware, infoFirmware.name, infoFirmware.version, BitConverter.ToString(calculatedMd5Firm).Replace("-", string.Empty).ToLower(), BinFirmware);
                // RemoveAll leaves at most one firmware entry after the Add, whereas the Remove
                // calls in the other loaders drop only the first match.
                this.files.RemoveAll(x => x.type == FileType.Firmware);
                this.files.Add(FileI);
            }

            if (recoveryItem.bootName == this.GetShortName(BootFirmware, 0x1e0))
            {
                var infoFirmware = this.GetInfoFile(BootFirmware, recoveryItem.bootFormName);
                var FileI = new RecoveryFlash.Property.FileItem(FileType.BootLoader, infoFirmware.name, infoFirmware.version, BitConverter.ToString(calculatedMd5Rec).Replace("-", string.Empty).ToLower(), BootFirmware);
                this.files.RemoveAll(x => x.type == FileType.BootLoader);
                this.files.Add(FileI);
            }

            return this.files;
        }

        /// <summary>
        /// Downloads one image, picked by button: the firmware address for ButtonUpdate.Firmware
        /// and the recovery address otherwise. The bytes are then classified by their embedded
        /// name, not by button, so a recovery download whose name matches mainName is stored as
        /// firmware.
        /// </summary>
        public async Task<List<RecoveryFlash.Property.FileItem>> GetFileServerAsync(ButtonUpdate button)
        {
            var recoveryItem = RecoveryFlash.Property.DeviceItems.GetItem(DeviceId);
            var BinFirmware = await client.GetByteArrayAsync(button == ButtonUpdate.Firmware ? recoveryItem.firmware : recoveryItem.recovery).ConfigureAwait(false);
            var wordFirmware = this.GetWordFromBin(BinFirmware, 0x1fc);
            var BinBootFirmwareFull = BinFirmware.Length == wordFirmware;
            if (!BinBootFirmwareFull)
            {
                return null;
            }
            byte[] fileToUpdateFirmware = this.RemoveLast20Bytes(BinFirmware);
            byte[] calculatedMd5Firm = this.CalculateMD5(fileToUpdateFirmware);
            // This is the two-argument form: the second argument is the computed hash itself,
            // which is compared with the file's last 16 bytes.
            if (!this.CompareMd5WithFile(BinFirmware, calculatedMd5Firm))
            {
                return null;
            }

            if (recoveryItem.mainName == this.GetShortName(BinFirmware, 0x1e0))
            {
                var infoFirmware = this.GetInfoFile(BinFirmware, recoveryItem.mainFormName);
                var FileI = new RecoveryFlash.Property.FileItem(FileType.Firmware, infoFirmware.name, infoFirmware.version, BitConverter.ToString(calculatedMd5Firm).Replace("-", string.Empty).ToLower(), BinFirmware);
                try
                {
                // Remove(null) returns false when no firmware entry exists yet, so the first load
                // simply adds.
                this.files.Remove(this.files.FirstOrDefault(x => x.type.Equals(FileType.Firmware)));
                }
                catch{ }
                // The message goes out before the new entry is added, so a handler that reads the
                // list at this point does not see that entry yet.
                this.Handler?.Invoke($"Файл {infoFirmware.name} успешно обновлен!");
                this.files.Add(FileI);
            }

            if (recoveryItem.bootName == this.GetShortName(BinFirmware, 0x1e0))
            {
                var infoFirmware = this.GetInfoFile(BinFirmware, recoveryItem.bootFormName);
                var FileI = new RecoveryFlash.Property.FileItem(FileType.BootLoader, infoFirmware.name, infoFirmware.version, BitConverter.ToString(calculatedMd5Firm).Replace("-", string.Empty).ToLower(), BinFirmware);
                try
                {
                this.files.Remove(this.files.FirstOrDefault(x => x.type.Equals(FileType.BootLoader)));
                }
                catch { }
                this.Handler?.Invoke($"Файл {infoFirmware.name} успешно обновлен!");
                this.files.Add(FileI);
            }

            return this.files;
        }

        /// <summary>
        /// The name is the display name passed in from the device entry. Only the version comes
        /// from the image, as the little-endian 16-bit value at 0x200; for example, bytes 0x05 0x01
        /// give "261".
        /// </summary>
        private (string name, string version) GetInfoFile(byte[] file, string filename)
        {
            var version = (file[0x200] | (file[0x201] << 8)).ToString();
            return (filename, version);
        }

        /// <summary>
        /// Builds a little-endian 32-bit value from the four bytes at address. The array must hold
        /// at least address+4 bytes, or the indexing throws IndexOutOfRangeException.
        /// </summary>
        private uint GetWordFromBin(byte[] fileBytes, uint address)
        {
            return
                fileBytes[address] |
                ((uint)fileBytes[address + 1] << 8) |
                ((uint)fileBytes[address + 2] << 16) |
                ((uint)fileBytes[address + 3] << 24);
        }

        /// <summary>
        /// Copies the 11 bytes at address and decodes them as UTF-8. Zero bytes are turned into
        /// spaces, so this space-padded form is what gets compared with mainName and bootName.
        /// </summary>
        private string GetShortName(byte[] file, uint address)
        {
            byte[] shortNameBytes = new byte[11];
            Array.Copy(file, address, shortNameBytes, 0, 11);

            // Преобразуем байты в строку (имя файла) с кодировкой UTF-8
            string shortName = System.Text.Encoding.UTF8.GetString(shortNameBytes);

            // Заменяем нулевые символы пробелами
            shortName = shortName.Replace('\0', ' ');

            return shortName;
        }

        /// <summary>
        /// Both supported values go to GetFileServerAsync, which does the per-button choice; any
        /// other enum value throws ArgumentOutOfRangeException.
        /// </summary>
        public async Task<List<RecoveryFlash.Property.FileItem>> UpdateFilesAsync(ButtonUpdate type)
        {
            return type switch
            {
                ButtonUpdate.Firmware => await this.GetFileServerAsync(type),
                ButtonUpdate.BootLoader => await this.GetFileServerAsync(type),
                _ => throw new ArgumentOutOfRangeException(nameof(type), $"Тип {type} не поддерживается")
            };
        }

        /// <summary>
        /// Removes that exact entry from the shared list; an entry that is not in the list leaves
        /// it unchanged.
        /// </summary>
        public void DeleteElement(RecoveryFlash.Property.FileItem element)
        {
            this.files.Remove(element);
        }

        /// <summary>
        /// Checks an image read from a local path with the same length and MD5 tests as the
        /// download paths, then stores it by its embedded name, testing bootName before mainName.
        /// Unlike the async loaders, it raises Handler only when an entry of the same type is
        /// replaced, not on the first load. The reader sits in a using block, so the file is closed
        /// on every return.
        /// </summary>
        public List<RecoveryFlash.Property.FileItem> GetInfoFileString(string file)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                byte[] BinFirmware = reader.ReadAllBytes();
                var recoveryItem = RecoveryFlash.Property.DeviceItems.GetItem(this.DeviceId);
                var wordFirmware = this.GetWordFromBin(BinFirmware, 0x1fc);
                var BinFirmwareFull = BinFirmware.Length == wordFirmware;
                if (!BinFirmwareFull)
                {
                    return null;
                }
                byte[] fileToUpdateFirmware = this.RemoveLast20Bytes(BinFirmware);
                byte[] calculatedMd5Firm = this.CalculateMD5(fileToUpdateFirmware);
                if (!this.CompareMd5WithFile(BinFirmware, calculatedMd5Firm))
                {
                    return null;
                }

                var nameFile = this.GetShortName(BinFirmware, 0x1e0);
                if (recoveryItem.bootName == nameFile)
                {
                    var infoFirmware = this.GetInfoFile(BinFirmware, recoveryItem.bootFormName);
                    var FileI = new RecoveryFlash.Property.FileItem(FileType.BootLoader, infoFirmware.name, infoFirmware.version, BitConverter.ToString(calculatedMd5Firm).Replace("-", string.Empty).ToLower(), BinFirmware);
                    if (this.files.Count > 0)
                    {
                        if (this.files.FirstOrDefault(x => x.type == FileType.BootLoader) != null)
                        {
                                this.Handler?.Invoke($"Файл {infoFirmware.name} успешно обновлен!");
                            this.files.Remove(this.files.FirstOrDefault(x => x.type == FileType.BootLoader));
                        }
                    }
                   
                    this.files.Add(FileI);
                }

                if (recoveryItem.mainName == nameFile)
                {
                    var infoFirmware = this.GetInfoFile(BinFirmware, recoveryItem.mainFormName);
                    var FileI = new RecoveryFlash.Property.FileItem(FileType.Firmware, infoFirmware.name, infoFirmware.version, BitConverter.ToString(calculatedMd5Firm).Replace("-", string.Empty).ToLower(), BinFirmware);
                    if (this.files.Count > 0)
                    {
                        if (this.files.FirstOrDefault(x => x.type == FileType.Firmware) != null)
                        {
                                this.Handler?.Invoke($"Файл {infoFirmware.name} успешно обновлен!");
                            this.files.Remove(this.files.FirstOrDefault(x => x.type == FileType.Firmware));
                        }
                    }
                 
                    this.files.Add(FileI);
                }
            }

            return this.files;
        }

        /// <summary>
        /// Returns a copy without the trailing 20 bytes, whose last 16 hold the stored hash; the
        /// MD5 then covers the rest, so for a 1000-byte image it is computed over the first 980
        /// bytes.
        /// </summary>
        private byte[] RemoveLast20Bytes(byte[] file)
        {
            int bytesToRemove = 20;
            int newSize = file.Count() - bytesToRemove;

            byte[] result = new byte[newSize];
            Array.Copy(file, result, newSize);
            return result;
        }

        private byte[] CalculateMD5(byte[] input)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(input);
            }
        }

        /// <summary>
        /// When both computed hashes are given, each image's last 16 bytes must equal its own
        /// computed hash. With only two arguments, fileRec is treated as a computed hash and
        /// compared with the last 16 bytes of fileFirm, which is how single-image callers use it.
        /// </summary>
        private bool CompareMd5WithFile(byte[] fileFirm, byte[] fileRec, byte[] calculatedMd5Firm = null, byte[] calculatedMd5Rec = null)
        {
            if ((calculatedMd5Firm != null) && (calculatedMd5Rec != null))
            {
                byte[] md5Firm = new byte[16];
                byte[] md5Rec = new byte[16];

                Array.Copy(fileFirm, (fileFirm.Length - 16), md5Firm, 0, 16);
                Array.Copy(fileRec, (fileRec.Length - 16), md5Rec, 0, 16);
                return md5Firm.SequenceEqual(calculatedMd5Firm) && md5Rec.SequenceEqual(calculatedMd5Rec);
            }
            else
            {
                byte[] md5Firm = new byte[16];
                Array.Copy(fileFirm, (fileFirm.Length - 16), md5Firm, 0, 16);
                return md5Firm.SequenceEqual(fileRec);
            }
        }
    }
}
