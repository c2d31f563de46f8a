namespace Resto.Front.Api.GlobalPayEU.GlobalPay
{
    /// <summary>
    /// CRC-16/CCITT of a message body: polynomial 0x1021, initial value 0x0000, no reflection and
    /// no final XOR, so "123456789" gives 0x31C3.
    /// </summary>
    internal static class Crc16
    {
        private const ushort Polynomial = 0x1021;

        public static ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;
            foreach (var b in bytes)
            {
                crc ^= (ushort)(b << 8);
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ Polynomial) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
