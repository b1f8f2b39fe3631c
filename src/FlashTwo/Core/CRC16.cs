namespace FlashTwo.Core
{
    public static class CRC16
    {
        // CRC-16 с отражённым полиномом 0xA001 и начальным значением 0xFFFF, без финального XOR.
        // CRC, дописанная к данным младшим байтом вперёд, даёт по всему пакету 0.
        public static ushort crc16_software(byte[] data, ushort length)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return crc;
        }
    }
}
