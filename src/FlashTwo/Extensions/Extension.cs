/*
 * Small extension helpers for reading a whole stream from its start and for turning a path into
 * its file name followed by " ver ".
 */
namespace FlashTwo.Extensions
{
    public static class Extension
    {
        public static byte[] ReadAllBytes(this BinaryReader reader)
        {
            reader.BaseStream.Position = 0;
            return reader.ReadBytes((int)reader.BaseStream.Length);
        }

        public static string GetStringVer(this string value)
        {
            return Path.GetFileName(value) + " ver ";
        }
    }

}
