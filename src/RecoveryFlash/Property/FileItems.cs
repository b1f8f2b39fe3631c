/*
 * Records describing a firmware file, with its type, name, version, MD5 and contents, and a
 * board's recovery file names and download locations.
 */
using FlashTwo.Enums;

namespace RecoveryFlash.Property;

public record FileItem(FileType type, string name, string ver, string md5, byte[] file);

public record RecoveryItem(
    int BoardId,
    string name,
    string bootName,
    string bootFormName,
    string mainName,
    string mainFormName,
    string recovery = "",
    string firmware = "");
