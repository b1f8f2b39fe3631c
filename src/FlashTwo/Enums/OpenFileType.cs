/*
 * Chooses where an image comes from; each Description holds display text.
 */
using System.ComponentModel;

namespace FlashTwo.Enums
{
    public enum OpenFileType
    {
        [Description("С Сервера")]
        Server,

        [Description("С компьютера")]
        Client
    }
}
