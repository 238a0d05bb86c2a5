namespace iolib.Cryptography
{
    /// <summary>
    /// CRC-16 (polynomial 0x8005 reflected, initial value 0xFFFF) of a packet's data block.
    /// </summary>
    public static class CRC16
    {
        public static ushort Calculate(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
