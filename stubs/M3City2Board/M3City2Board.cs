// Stand-in for the M3 City2L board on USB: a HidSharp device whose stream answers the board's
// framed commands 1, 3, 5, 6 and 8 over its own 1 MiB memory, and a device list that holds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using HidSharp;

namespace M3City2Board
{
    public class M3City2Board : HidDevice
    {
        // Where HidSharp's Windows HID device keeps its instance id, read by GetDeviceHid.
        private readonly string _id = @"HID\VID_0483&PID_5740\7&M3CITY2L&0&0000";

        public byte[] Memory { get; } = Enumerable.Repeat((byte)0xFF, 1 << 20).ToArray();

        // The reply to command 1: CPU id (12 bytes), board id 6 and revision 2 (u16), type 1.
        private static readonly byte[] Info = { 0x32, 0x00, 0x24, 0x00, 0x13, 0x51, 0x33, 0x30, 0x36, 0x38, 0x39, 0x31, 6, 0, 2, 0, 1 };

        public override string DevicePath => this._id;

        public override int VendorID => 0x0483;

        public override int ProductID => 0x5740;

        public override int ReleaseNumberBcd => 0x0200;

        public override string GetFileSystemName() => this._id;

        public override int GetMaxInputReportLength() => 300;

        public override int GetMaxOutputReportLength() => 300;

        public override int GetMaxFeatureReportLength() => 0;

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new BoardStream(this);

        /// <summary>
        /// Answers one request (its payload, without the two length bytes) from the memory.
        /// </summary>
        internal byte[] Answer(byte[] request)
        {
            var command = request[0];
            if (command == 1)
            {
                return Info;
            }

            var address = request[1] | (request[2] << 8) | (request[3] << 16);
            // Erase and MD5 take a 24-bit length, read and write one byte where 0 means 256.
            var length = command == 6 || command == 3 ? request[4] | (request[5] << 8) | (request[6] << 16) : request[4] == 0 ? 256 : request[4];
            if (address + length > this.Memory.Length || (command == 8 && request.Length < 5 + length))
            {
                return new byte[] { command, 1 };
            }

            switch (command)
            {
                case 6:
                    for (var i = address; i < address + length; i++)
                    {
                        this.Memory[i] = 0xFF;
                    }

                    return new byte[] { command, 0 };
                case 8:
                    Array.Copy(request, 5, this.Memory, address, length);
                    return new byte[] { command, 0 };
                case 3:
                    using (var md5 = MD5.Create())
                    {
                        return new[] { command }.Concat(md5.ComputeHash(this.Memory, address, length)).ToArray();
                    }

                case 5:
                    return new[] { command }.Concat(this.Memory.Skip(address).Take(length)).ToArray();
                default:
                    return new byte[] { command, 1 };
            }
        }
    }

    public class BoardStream : HidStream
    {
        private readonly M3City2Board board;
        private readonly Queue<byte> reply = new Queue<byte>();

        public BoardStream(M3City2Board board)
            : base(board)
        {
            this.board = board;
        }

        public override int ReadTimeout { get; set; }

        public override int WriteTimeout { get; set; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var length = buffer[offset] | (buffer[offset + 1] << 8);
            var answer = this.board.Answer(buffer.Skip(offset + 2).Take(Math.Min(length, count) - 2).ToArray());
            this.reply.Enqueue((byte)(answer.Length + 2));
            this.reply.Enqueue((byte)((answer.Length + 2) >> 8));
            foreach (var b in answer)
            {
                this.reply.Enqueue(b);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.reply.Count == 0)
            {
                throw new TimeoutException();
            }

            var read = 0;
            while (read < count && this.reply.Count > 0)
            {
                buffer[offset + read++] = this.reply.Dequeue();
            }

            return read;
        }

        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// A device list holding the board while it is plugged in.
    /// </summary>
    public class BoardList : DeviceList
    {
        public M3City2Board Board { get; set; } = new M3City2Board();

        public override bool AreDriversBeingInstalled => false;

        public override IEnumerable<Device> GetAllDevices()
        {
            return this.Board == null ? Enumerable.Empty<Device>() : new Device[] { this.Board };
        }

        /// <summary>
        /// Makes a new list with a board the program's DeviceList.Local (its setter is private).
        /// </summary>
        public static BoardList Install()
        {
            var list = new BoardList();
            typeof(DeviceList).GetProperty(nameof(Local)).SetValue(null, list);
            return list;
        }
    }
}
