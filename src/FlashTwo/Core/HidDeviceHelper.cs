/*
 * Talks to one HID device, found by vendor and product id, through a single HidSharp stream that
 * the command methods share. A change in the device list triggers CheckDevices, which opens the
 * stream when needed, reads feature report 1 and reports board identity and open state through
 * events. Most Cmd methods build a packet made of a command byte and little-endian 24-bit address
 * or length fields, write it, and read a reply with a 2-second timeout. They return -1 when the
 * stream is missing or the read fails. CmdRead and CmdWrite split transfers into chunks of at most
 * 256 bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;
using HidSharp.Reports;
using RecoveryFlash.Property;
using System.Runtime.InteropServices;

namespace FlashTwo.Core
{
    public class HidDeviceHelper
    {
        private HidDevice _device;
        private int vidHex;
        private int pidHex;

        // Возможость работы при падении значения аккумулатора
        public bool Expectation { set; get; } = false;

        public delegate void UpdateHandler(double num);

        /// <summary>
        /// Receives write progress after each chunk, as a whole percent of data.Length.
        /// </summary>
        public event UpdateHandler WriteHandler;

        public delegate void ProgressBarHandler();

        public event ProgressBarHandler BarHandler;

        public delegate void ProgressBarClose();

        /// <summary>
        /// Raised when CmdWrite finishes, and also when its loop breaks on a timeout or a general
        /// exception; it is not raised when a device status or 111 is returned early.
        /// </summary>
        public event ProgressBarClose BarClose;

        public delegate void UpdateBoardId(int id, int rev, string cpuId, int type);

        /// <summary>
        /// Carries the board id and revision as 16-bit little-endian values, the CPU id as hex text
        /// and a type byte, all taken from feature report 1.
        /// </summary>
        public event UpdateBoardId UpdateBoard;

        public delegate void OpenHandler(bool handler);

        /// <summary>
        /// Gets true after a successful feature read in CheckDevices, and false whenever opening or
        /// reading fails there.
        /// </summary>
        public event OpenHandler UpdateOpen;
        /// <summary>
        /// Set by CheckDevices and reused by the commands; they return -1 while it is null.
        /// </summary>
        public HidStream _stream { get; private set; } = null;

        /// <summary>
        /// Subscribes to every change of HidSharp's local device list. The device itself is opened
        /// only when CheckDevices runs.
        /// </summary>
        public HidDeviceHelper(int vidHex, int pidHex)
        {
            this.vidHex = vidHex;
            this.pidHex = pidHex;
            DeviceList.Local.Changed += this.DeviceListChangedHandler;
        }

        private void DeviceListChangedHandler(object? sender, EventArgs e)
        {
            Console.WriteLine("Список устройств изменился.");
            this.CheckDevices();
        }

        // Проверка подлкючения устройства
        public void CheckDevices()
        {
            // Opens a stream only when none is held. If no matching device exists, FirstOrDefault
            // gives null and Open throws, which is reported as UpdateOpen(false).
            if (this._device == null || this._stream == null)
            {
                try
                {
                    this._device = DeviceList.Local.GetHidDevices(vidHex, pidHex).FirstOrDefault();
                    this._stream = this._device.Open();
                    
                }
                catch
                {
                    this.UpdateOpen?.Invoke(false);
                }

        
              

            }
            var packet = new byte[64];
            packet[0] = 1;

            try
            {
                // Looks up the device again and opens and disposes a second stream, so an absent
                // device throws here and is reported as not open. The feature read then uses the
                // stream kept from earlier.
                this._device = DeviceList.Local.GetHidDevices(vidHex, pidHex).FirstOrDefault();
                _device.Open().Dispose();
                this._stream.GetFeature(packet);
                var cpuId = string.Empty;
                // Bytes 0 to 11 become the CPU id, two hex digits each, 24 characters in all.
                for (int i = 0; i <= 11; i++)
                {
                    cpuId += packet[i].ToString("X2");
                }

                // For example, bytes 12 and 13 of 0x34 and 0x12 give board id 0x1234, which is
                // 4660.
                UpdateBoard?.Invoke(packet[12] | (packet[13] << 8), packet[14] | (packet[15] << 8), cpuId, packet[16]);
                this.UpdateOpen?.Invoke(true);
                
            }
            catch
            {
                this.UpdateOpen?.Invoke(false);
            }
        }

        /// <summary>
        /// Clearing _device makes the next CheckDevices open a fresh stream, even though _stream
        /// still refers to the disposed one.
        /// </summary>
        public void StreamClose()
        {
            this._device = null;
            this._stream.Dispose();
        }

        #region HID COMMAND

        /// <summary>
        /// Sends a 64-byte request that starts with 1 and carries no CRC, then takes byte 2 of the
        /// reply as the protocol version. A failed write is only logged, and the read is still
        /// tried.
        /// </summary>
        public int CmdGetProtVer(out int protocolVersion)
        {
            protocolVersion = 0;

            if (this._stream == null)
            {
                return -1;
            }

            byte[] respBytes = new byte[64];
            int timeoutMilliseconds = 2000;
            byte[] packet = new byte[64];
            packet[0] = 1;
            for (var i = 1; i < packet.Length - 2; i++)
            {
                packet[i] = 0;
            }

            try
            {

                this._stream.Write(packet, 0, packet.Length);
                Console.WriteLine($"Отправлено {packet.Length} байт.");
                
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при отправке данных: " + ex.Message);
            }
            try
            {
                this._stream.ReadTimeout = timeoutMilliseconds;

                if (this._stream.Read(respBytes, 0, respBytes.Length) > 0)
                {
                    protocolVersion = respBytes[2];
                    return 0;
                }
            }
            catch (TimeoutException)
            {
                Console.WriteLine("Таймаут при чтении данных.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при чтении данных: " + ex.Message);
            }


            return -1;
        }

        /// <summary>
        /// Sends the request 1,1, padded to 64 bytes, with a CRC16 over the first 62 bytes stored
        /// low byte first in bytes 62 and 63. A reply is accepted only when CRC16 over all 64
        /// received bytes, including their own trailing CRC, comes to 0; the first 20 bytes are
        /// then decoded into SysInfo.
        /// </summary>
        public int CmdGetSysInfo(out SysInfo sysInfo)
        {
            sysInfo = new SysInfo();
            if (this._stream == null)
            {
                return -1;
            }
           

            byte[] respBytes = new byte[64];
            int timeoutMilliseconds = 2000;
            byte[] packet = new byte[64];
            packet[0] = 1;
            packet[1] = 1;
            for (var i = 2; i < packet.Length - 2; i++)
            {
                packet[i] = 0;
            }
            ushort crc = CRC16.crc16_software(packet, (ushort)(packet.Length - 2));
            packet[62] = (byte)(crc & (0xff));
            packet[63] = (byte)((crc >> 8) & (0xff));

            try
            {

                this._stream.Write(packet, 0, packet.Length);
                Console.WriteLine($"Отправлено {packet.Length} байт.");
                
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при отправке данных: " + ex.Message);
            }
            try
            {
                this._stream.ReadTimeout = timeoutMilliseconds;

                if (this._stream.Read(respBytes, 0, respBytes.Length) > 0)
                {
                    if (CRC16.crc16_software(respBytes, (ushort)respBytes.Length) == 0)
                    {
                        sysInfo = this.BytesToPacked<SysInfo>(respBytes);
                        return 0;
                    }
                }
            }
            catch (TimeoutException)
            {
                Console.WriteLine("Таймаут при чтении данных.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при чтении данных: " + ex.Message);
            }


            return -1;
        }

        /// <summary>
        /// Reads length bytes from device memory in chunks of at most 256; for example, 600 bytes
        /// are read as 256, 256 and 88. Each request gives the current address and the chunk
        /// length, and each reply carries the data from byte 1 on. A length of 0 requests no chunk
        /// and returns -1.
        /// </summary>
        public int CmdRead(int adr, int length, out byte[] data)
        {
            data = new byte[length];

            if (this._stream == null)
            {
                return -1;
            }
            byte[] respBytes = new byte[257];

            int timeoutMilliseconds = 2000;
            int i_num = (length + 256 - 1) / 256;
            int adr_ptr = adr;

            byte[] packet;
            int pos = 0;
            for (int i = 0; i < i_num; i++)
            {
                int len = (length > 256) ? 256 : length;

                packet = new byte[5];
                packet[0] = 5;
                // Only the low 24 bits of the address are sent.
                packet[1] = (byte)(adr_ptr & (0xff));
                packet[2] = (byte)((adr_ptr >> 8) & (0xff));
                packet[3] = (byte)((adr_ptr >> 16) & (0xff));
                // A full 256-byte chunk is sent as length byte 0, because only the low 8 bits fit.
                packet[4] = (byte)(len & (0xff));

                try
                {

                    this._stream.Write(packet, 0, packet.Length);
                    Console.WriteLine($"Отправлено {packet.Length} байт.");
                    this._stream.ReadTimeout = timeoutMilliseconds;

                    if (this._stream.Read(respBytes, 0, respBytes.Length) > 0)
                    {
                        Array.Copy(respBytes, 1, data, pos, len);
                        // The address, the output position and the remaining count move forward
                        // together, and the method returns 0 once the remaining count reaches 0.
                        adr_ptr += len;
                        pos += len;
                        length -= len;
                        if (length == 0)
                        {
                            return 0;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    Console.WriteLine("Таймаут при чтении данных.");
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Ошибка при чтении данных: " + ex.Message);
                    break;
                }

            }

            return -1;
        }

        /// <summary>
        /// Writes data to device memory at adr in chunks of at most 256 bytes. Each chunk goes in a
        /// fixed 261-byte packet: command 8, three address bytes, a length byte, and the data from
        /// offset 5. A nonzero status in byte 1 of a reply is returned at once as the result.
        /// </summary>
        public int CmdWrite(int adr, int length, byte[] data, CancellationToken token)
        {

            if (this._stream == null)
            {
                return -1;
            }

            byte[] respBytes = new byte[261];

            int timeoutMilliseconds = 2000;
            int i_num = (length + 256 - 1) / 256;
            int adr_ptr = adr;

            byte[] packet;
            int pos = 0;
            for (int i = 0; i < i_num; i++)
            {
                int len = (length > 256) ? 256 : length;

                packet = new byte[261];
                packet[0] = 8;
                packet[1] = (byte)(adr_ptr & (0xff));
                packet[2] = (byte)((adr_ptr >> 8) & (0xff));
                packet[3] = (byte)((adr_ptr >> 16) & (0xff));
                packet[4] = (byte)(len);

                Array.Copy(data, pos, packet, 5, len);

                try
                {
                    this._stream.Write(packet, 0, packet.Length);
                    this._stream.ReadTimeout = timeoutMilliseconds;

                    if (this._stream.Read(respBytes, 0, respBytes.Length) > 0)
                    {
                        if (respBytes[1] != 0)
                        {
                            return respBytes[1];
                        }

                        adr_ptr += len;
                        pos += len;
                        length -= len;
                        // Progress is computed as pos*100/data.Length in integer math; for
                        // example, 512 of 2048 bytes reports 25.
                        this.WriteHandler?.Invoke(pos * 100 / data.Length);

                        if (token.IsCancellationRequested)
                        {
                            // The OperationCanceledException thrown here is caught by the general
                            // handler below, so cancellation ends the write with BarClose and -1
                            // instead of reaching the caller.
                            token.ThrowIfCancellationRequested();
                        }

                        if (this.Expectation)
                        {
                            // This blocks the calling thread until Expectation is cleared
                            // elsewhere.
                            while (this.Expectation)
                            {
                                Thread.Sleep(1000);
                            }
                        }

                        if (length == 0)
                        {
                            this.BarClose?.Invoke();
                            return 0;
                        }
                    }
                }
                catch (TimeoutException)
                {
                    Console.WriteLine("Таймаут при чтении данных.");
                    break;
                }
                catch (AggregateException)
                {
                    // The value 111 sets this exception apart from the -1 that other failures
                    // return.
                    return 111;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Ошибка при чтении данных: " + ex.Message);
                    break;
                }

            }
            this.BarClose?.Invoke();
            return -1;
        }

        /// <summary>
        /// Asks the device to erase length bytes from adr, sending both as 24-bit little-endian
        /// values, and returns the status byte at offset 1 of the two-byte reply.
        /// </summary>
        public int CmdErase(int adr, int length)
        {

            if (this._stream == null)
            {
                return -1;
            }

            byte[] respBytes = new byte[2];
            int timeoutMilliseconds = 2000;
            byte[] packet = new byte[7];
            packet[0] = 6;
            packet[1] = (byte)(adr & (0xff));
            packet[2] = (byte)((adr >> 8) & (0xff));
            packet[3] = (byte)((adr >> 16) & (0xff));

            packet[4] = (byte)(length & (0xff));
            packet[5] = (byte)((length >> 8) & (0xff));
            packet[6] = (byte)((length >> 16) & (0xff));

            try
            {

                this._stream.Write(packet, 0, packet.Length);
                this._stream.ReadTimeout = timeoutMilliseconds;
                

                if (this._stream.Read(respBytes, 0, respBytes.Length) > 0)
                {
                    return respBytes[1];
                }
            }
            catch (TimeoutException)
            {
                Console.WriteLine("Таймаут при чтении данных.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при чтении данных: " + ex.Message);
            }

            return -1;
        }

        /// <summary>
        /// Requests the device's MD5 over length bytes from adr, using command 3 and the same
        /// 24-bit field layout as CmdErase. The 16-byte hash follows one leading byte in the
        /// 17-byte reply. On failure, md5 stays 16 zero bytes and the result is -1.
        /// </summary>
        public int CmdGetMd5(int adr, int length, out byte[] md5)
        {
            md5 = new byte[16];

            if (this._stream == null)
            {
                return -1;
            }
            byte[] respBytes = new byte[17];
            int timeoutMilliseconds = 2000;
            byte[] packet = new byte[7];
            packet[0] = 3;
            packet[1] = (byte)(adr & (0xff));
            packet[2] = (byte)((adr >> 8) & (0xff));
            packet[3] = (byte)((adr >> 16) & (0xff));

            packet[4] = (byte)(length & (0xff));
            packet[5] = (byte)((length >> 8) & (0xff));
            packet[6] = (byte)((length >> 16) & (0xff));

            try
            {
                
                this._stream.Write(packet, 0, packet.Length);
                this._stream.ReadTimeout = timeoutMilliseconds;

                if (this._stream.Read(respBytes, 0, respBytes.Length) > 0)
                {
                    Array.Copy(respBytes, 1, md5, 0, 16);
                    return 0;
                }
            }
            catch (TimeoutException)
            {
                Console.WriteLine("Таймаут при чтении данных.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при чтении данных: " + ex.Message);
            }


            return -1;
        }

        /// <summary>
        /// Fetches feature report 1 into a 16-byte buffer and prints it to the console as hex.
        /// </summary>
        public int CmdGetInfo(out byte[] info)
        {
            info = new byte[15];

            if (this._stream == null)
            {
                return -1;
            }

             var packet = new byte[16];
            packet[0] = 0x01;
            
            try
            {
                this._stream.ReadTimeout = 2000;
                this._stream.GetFeature(packet);
                Console.WriteLine("Feature Report успешно получен:");
                for (int i = 0; i < packet.Length; i++)
                {
                    Console.Write($"{packet[i]:X2} ");
                }

            }
            catch (IOException ex)
            {
                Console.WriteLine("Ошибка при получении Feature Report: " + ex.Message);
            }



            return -1;
        }

        /// <summary>
        /// Copies the first Marshal.SizeOf(T) bytes into unmanaged memory, marshals them into T,
        /// and frees the buffer in finally, even if the conversion throws. A shorter array throws
        /// ArgumentException. For SysInfo the size is 20 bytes.
        /// </summary>
        private T BytesToPacked<T>(byte[] arr) where T : struct
        {
            T result = Activator.CreateInstance<T>();
            int size = Marshal.SizeOf(typeof(T));
            if (arr.Length < size)
            {
                throw new ArgumentException("Размер байтового массива меньше, чем размер структуры");
            }

            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(arr, 0, ptr, size);
                result = Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return result;
        }

        // Структура для возврата информации о устройстве
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SysInfo
        {
            /// <summary>
            /// Fixed at 12 bytes from offset 0; with Pack = 1, idUsr sits at 12, typeDevice at 16
            /// and boardVer at 18, with no padding.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] idCpu;

            public uint idUsr;

            public ushort typeDevice;

            public ushort boardVer;
        }

        #endregion
    }
}
