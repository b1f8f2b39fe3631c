/*
 * Tags each stored image in FilesHandler, which keeps its images per type.
 */
namespace FlashTwo.Enums
{
    public enum FileType
    {
        Firmware, 
        BootLoader,
    }
}
