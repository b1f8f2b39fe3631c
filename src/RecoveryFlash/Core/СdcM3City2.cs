/*
 * Talks to one board over a HID connection. WMI device-change watchers call OpenDevices on any
 * arrival and CloseDevices on any removal. OpenDevices finds the first HID device with the
 * configured VID and PID, opens a stream, queries the board and reports its id, revision, CPU id
 * and type. Each Cmd method encodes its command with a 24-bit little-endian address and sends it
 * through SendPacketCom, which frames the exchange and locks on the instance. They need the stream
 * that OpenDevices sets and return -1 without it, otherwise 0 or a status byte from the board.
 */
using System.Management;
using System.Runtime.CompilerServices;
using System.Timers;
using RecoveryFlash.Helper;
using HidSharp;
using Timer = System.Timers.Timer;

namespace RecoveryFlash.Core;

public class СdcM3City2
{
    private readonly int vidHex;
    private readonly int pidHex;

    private bool isProcessing;
    /// <summary>
    /// Open HID stream used by every Cmd method. OpenDevices replaces it under the instance lock so
    /// that it never changes in the middle of an exchange.
    /// </summary>
    private DeviceStream stream;
    private const int PacketEndTimeout = 100;
    private readonly ManagementEventWatcher insertWatcher;
    private readonly ManagementEventWatcher removeWatcher;
    private Timer packetTimer;
    private Device device = null;
    private TaskCompletionSource<byte[]> responseTaskCompletionSource;

    /// <summary>
    /// While true, CmdWrite waits after each acknowledged chunk and checks this flag again once per
    /// second, so setting it from another thread pauses a write between packets.
    /// </summary>
    public bool Expectation { get; set; }

    public event EventHandler<string> PortOpened;
    public event EventHandler<string> PortClosed;

    public delegate void UpdateHandler(double num);

    public event UpdateHandler WriteHandler;

    public delegate void ProgressBarHandler();

    public event ProgressBarHandler BarHandler;

    public delegate void ProgressBarClose();

    public event ProgressBarClose BarClose;

    public delegate void UpdateBoardId(int id, int rev, string cpuId, int type);

    public event UpdateBoardId UpdateBoard;

    public delegate void OpenHandler(bool handler);

    /// <summary>
    /// Raised with true after a successful open and board query, and with false whenever
    /// CloseDevices runs.
    /// </summary>
    public event OpenHandler UpdateOpen;


    public СdcM3City2(int vidHex, int pidHex)
    {
        this.vidHex = vidHex;
        this.pidHex = pidHex;

        // Устройство подключено
        var insertQuery =
            new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
        // The query has no device filter, so any device arrival on the machine triggers a full
        // rescan in OpenDevices. Both watchers start in the constructor, so creating the object
        // starts the monitoring.
        insertWatcher = new ManagementEventWatcher(insertQuery);
        insertWatcher.EventArrived += OpenDevices;
        insertWatcher.Start();

        // Устройство отключено
        var removeQuery =
            new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
        removeWatcher = new ManagementEventWatcher(removeQuery);
        removeWatcher.EventArrived += CloseDevices;
        removeWatcher.Start();
    }

    /// <summary>
    /// Decodes the board-query reply after its length prefix is removed: bytes 0 to 11 become a
    /// 24-character uppercase hex CPU id, bytes 12 and 13 a little-endian id, bytes 14 and 15 the
    /// revision, and byte 16 the type. Example: bytes 12 and 13 of 0x06 and 0x00 give id 6. A reply
    /// shorter than 17 bytes throws IndexOutOfRangeException.
    /// </summary>
    private (int id, int rev, string cpuId, int type) infoM3(byte[] inputBuffer)
    {
        var id = inputBuffer[12] | (inputBuffer[13] << 8);
        var rev = inputBuffer[14] | (inputBuffer[15] << 8);
        string cpuId = string.Concat(inputBuffer.Take(12).Select(b => b.ToString("X2")));
        int type = (inputBuffer[16]);

        return (id, rev, cpuId, type);
    }

    /// <summary>
    /// Runs for every removal event, whatever device was removed, and also from OpenDevices when no
    /// matching device is found.
    /// </summary>
    public void CloseDevices(object sender = null, EventArgs e = null)
    {
        device = null;
        UpdateOpen?.Invoke(false);
    }

    /// <summary>
    /// Called by the insert watcher on any device arrival, so it rescans for the first HID device
    /// matching the VID and PID. Failures while opening or querying are only logged, and UpdateOpen
    /// is not raised in that case. The previous stream is closed and replaced between two packets of
    /// a running transfer, never inside one.
    /// </summary>
    public void OpenDevices(object sender = null, EventArgs e = null)
    {
        // MatchesVidPid reads the VID and PID from the device's id string, and only the first
        // match in the enumeration order is used.
        device = DeviceList.Local.GetDevices(DeviceTypes.Hid)
            .FirstOrDefault(x => x.MatchesVidPid(vidHex, pidHex));

        if (device != null)
        {
            try
            {
                byte[] data;
                // The same lock as SendPacketCom's
                lock (this)
                {
                    stream?.Dispose();
                    stream = device.Open();
                    // The board query runs inside the lock as well, so no other exchange can reach
                    // the new stream before its first reply is read.
                    data = SendPacketCom(new byte[] { 1 }, 200);
                }

                (int id, int rev, string cpuId, int type) = infoM3(data);
                // Reached only when infoM3 got at least 17 bytes. Otherwise its exception goes to
                // the catch below and neither event is raised.
                UpdateBoard?.Invoke(id, rev, cpuId, type);

                UpdateOpen?.Invoke(true);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
        }
        else
        {
            // Устройства не найдены, устанавливаем флаг false
            CloseDevices();
        }
    }

    /// <summary>
    /// Parses the four hex characters after the marker. Example: "USB\VID_1234&amp;PID_ABCD" with
    /// "VID_" gives 0x1234, which is 4660. It returns -1 when the marker is absent, and throws when
    /// fewer than four characters or non-hex characters follow the marker.
    /// </summary>
    private static int ExtractVidOrPid(string deviceId, string identifier)
    {
        var index = deviceId.IndexOf(identifier);
        if (index != -1)
        {
            index += identifier.Length;
            return Convert.ToInt32(deviceId.Substring(index, 4), 16);
        }

        return -1;
    }

    /// <summary>
    /// Searches the WMI PnP entities whose names contain "(COM" and returns the port name of the
    /// first one whose DeviceID has the target VID and PID. It returns null when there is no match.
    /// </summary>
    private string FindPortByVidPid(int targetVid, int targetPid)
    {
        ManagementObjectSearcher searcher = new("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
        foreach (ManagementBaseObject device in searcher.Get())
        {
            var deviceId = device["DeviceID"]?.ToString();
            if (deviceId != null)
            {
                var vid = ExtractVidOrPid(deviceId, "VID_");
                var pid = ExtractVidOrPid(deviceId, "PID_");


                if (vid == targetVid && pid == targetPid)
                {
                    string description = device["Name"]?.ToString();
                    if (description != null && description.Contains("(COM"))
                    {
                        // The +1 skips the opening parenthesis. Example: "USB Serial Device
                        // (COM3)" gives "COM3".
                        var portNameIndex = description.IndexOf("(COM") + 1;
                        var closeBracketIndex = description.IndexOf(")", portNameIndex);
                        return description.Substring(portNameIndex, closeBracketIndex - portNameIndex);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reads in chunks of at most 256 bytes and copies each reply into data in order. It returns 0
    /// only after every byte has arrived. An empty reply, an exception or a length of 0 makes it
    /// return -1, and data then keeps the chunks read so far.
    /// </summary>
    public int CmdRead(int adr, int length, out byte[] data)
    {
        data = new byte[length];

        if (stream is not { })
            return -1;

        // Rounds up. Example: 600 bytes give 3 chunks of 256, 256 and 88 bytes.
        var chunkCount = (length + 256 - 1) / 256;
        var currentAddress = adr;

        var dataIndex = 0;


        for (var chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            var chunkSize = length > 256 ? 256 : length;

            var packet = new byte[5];
            packet[0] = 5;
            packet[1] = (byte)currentAddress;
            packet[2] = (byte)(currentAddress >> 8);
            packet[3] = (byte)(currentAddress >> 16);
            // The cast keeps only the low eight bits, so a full 256-byte chunk is sent as 0.
            packet[4] = (byte)chunkSize;

            try
            {
                var buffer = SendPacketCom(packet, 200);

                if (buffer.Length != 0)
                {
                    // Reply byte 0 is skipped, and the data starts at byte 1.
                    Array.Copy(buffer, 1, data, dataIndex, chunkSize);

                    currentAddress += chunkSize;
                    dataIndex += chunkSize;
                    length -= chunkSize;
                    if (length == 0)
                        return 0;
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
    /// Frames a request as a two-byte little-endian total length followed by the payload, then
    /// reads one reply framed the same way. Example: a one-byte command gives 3, 0, command. The
    /// returned array drops the two length bytes. One exchange at a time: a request and its reply
    /// are never interleaved with another thread's.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private byte[] SendPacketCom(byte[] data, int timeout)
    {
        var bytesRead = 0;


        var sendData = new byte[data.Length + 2];
        Array.Copy(data, 0, sendData, 2, data.Length);
        sendData[0] = (byte)(sendData.Length & 0xFF);
        sendData[1] = (byte)((sendData.Length >> 8) & 0xFF);


        // The timeout is set on every call, so each command gets its own read timeout: 200 ms for
        // reads and the board query, 500 ms for MD5, and 2000 ms for writes and erases.
        stream.ReadTimeout = timeout;
        stream.Write(sendData, 0, sendData.Length);


        // The first reads may ask for up to 300 bytes. Once more than two bytes have arrived, the
        // length in the prefix decides how many more bytes to read.
        var inputBuffer = new byte[300];
        var totalBytesRead = 0;
        var bytesToRead = inputBuffer.Length;
        // Чтение

        while (totalBytesRead < bytesToRead)
        {
            bytesRead = stream.Read(inputBuffer, totalBytesRead, bytesToRead - totalBytesRead);

            totalBytesRead += bytesRead;

            // Делаем расчет длины ответа
            if (totalBytesRead > 2)
            {
                // The length counts its own two bytes. Example: a reply of 5, 0, a, b, c is read
                // as five bytes, and a, b, c are returned.
                bytesToRead = inputBuffer[0];
                bytesToRead += inputBuffer[1] << 8;
                while (totalBytesRead < bytesToRead)
                {
                    bytesRead = stream.Read(inputBuffer, totalBytesRead, bytesToRead - totalBytesRead);
                    totalBytesRead += bytesRead;
                }

                var output = new byte[bytesToRead - 2];
                Array.Copy(inputBuffer, 2, output, 0, output.Length);
                return output;
            }
        }

        return Array.Empty<byte>();
    }

    /// <summary>
    /// Sends data in chunks of at most 256 bytes. After each acknowledged chunk it reports the
    /// percentage written, checks for cancellation and honours the Expectation pause. It returns 0
    /// after the last chunk, the board's status byte on a rejected chunk, 111 on
    /// AggregateException, and -1 otherwise.
    /// </summary>
    public int CmdWrite(int adr, int length, byte[] data, CancellationToken token)
    {
        if (stream is not { })
            return -1;

        var chunkCount = (length + 256 - 1) / 256;
        var currentAddress = adr;


        var dataIndex = 0;
        for (var chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            int chunkSize = length > 256 ? 256 : length;

            // The packet has 5 header bytes plus 256 data bytes. A shorter last chunk leaves the
            // tail zero, and all 261 bytes are still sent.
            var packet = new byte[261];
            packet[0] = 8;
            packet[1] = (byte)currentAddress;
            packet[2] = (byte)(currentAddress >> 8);
            packet[3] = (byte)(currentAddress >> 16);
            packet[4] = (byte)chunkSize;

            Array.Copy(data, dataIndex, packet, 5, chunkSize);

            try
            {
                var buffer = SendPacketCom(packet, 2000);

                if (buffer.Length != 0)
                {
                    // A chunk counts as accepted only when the reply echoes 8 followed by status
                    // 0. Any other status is returned at once, without raising BarClose.
                    if (buffer[0] == 8 && buffer[1] == 0)
                    {
                        currentAddress += chunkSize;
                        dataIndex += chunkSize;
                        length -= chunkSize;

                        // Progress as a percentage. Example: 512 of 1024 bytes gives 50.
                        WriteHandler?.Invoke(dataIndex * 100 / data.Length);


                        if (token.IsCancellationRequested)
                        {
                            // The OperationCanceledException is caught by the general catch below,
                            // so a cancelled write logs the message, raises BarClose and returns
                            // -1.
                            token.ThrowIfCancellationRequested();
                        }

                        if (Expectation)
                        {
                            while (Expectation)
                            {
                                Task.Delay(1000).Wait();
                            }
                        }

                        if (length == 0)
                        {
                            BarClose?.Invoke();
                            return 0;
                        }
                    }
                    else
                        return buffer[1];
                }
            }
            catch (TimeoutException)
            {
                Console.WriteLine("Таймаут при чтении данных.");
                break;
            }
            catch (AggregateException)
            {
                // This path returns without raising BarClose.
                return 111;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка при чтении данных: " + ex.Message);
                break;
            }
        }

        BarClose?.Invoke();
        return -1;
    }

    /// <summary>
    /// Sends one erase request with a 24-bit address and a 24-bit length, and returns reply byte 1
    /// as the board's status. It returns -1 when there is no stream, when the reply is empty or
    /// when an exception occurs.
    /// </summary>
    public int CmdErase(int adr, int length)
    {
        if (stream is not { })
            return -1;

        var packet = new byte[7];
        packet[0] = 6;
        packet[1] = (byte)adr;
        packet[2] = (byte)(adr >> 8);
        packet[3] = (byte)(adr >> 16);
        // The length is written as three little-endian bytes. Example: 0x012345 becomes 0x45,
        // 0x23, 0x01.
        packet[4] = (byte)length;
        packet[5] = (byte)(length >> 8);
        packet[6] = (byte)(length >> 16);

        try
        {
            var buffer = SendPacketCom(packet, 2000);

            if (buffer.Length != 0)
                return buffer[1];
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
    /// Asks the board for the MD5 of a range, using the same layout as CmdErase. The md5 array is
    /// allocated before the stream check, so the out value is never null.
    /// </summary>
    public int CmdGetMd5(int adr, int length, out byte[] md5)
    {
        md5 = new byte[16];

        if (stream is not { })
            return -1;

        var packet = new byte[7];
        packet[0] = 3;
        packet[1] = (byte)adr;
        packet[2] = (byte)(adr >> 8);
        packet[3] = (byte)(adr >> 16);
        packet[4] = (byte)length;
        packet[5] = (byte)(length >> 8);
        packet[6] = (byte)(length >> 16);

        try
        {
            var buffer = SendPacketCom(packet, 500);

            if (buffer.Length != 0)
            {
                // Reply byte 0 is not checked here. Any non-empty reply is taken as success, and
                // its 16 bytes starting at index 1 form the digest.
                Array.Copy(buffer, 1, md5, 0, 16);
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
}
