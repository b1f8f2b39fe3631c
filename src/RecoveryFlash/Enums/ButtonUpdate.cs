/*
 * Chooses which server image FilesHandler downloads: the firmware or the recovery image.
 */
namespace RecoveryFlash.Enums;

public enum ButtonUpdate
{
    Firmware,

    BootLoader
}
