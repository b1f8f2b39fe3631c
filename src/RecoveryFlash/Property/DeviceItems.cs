namespace RecoveryFlash.Property;

public static class DeviceItems
{
    public static List<RecoveryItem> Items = new()
    {
        new RecoveryItem(6, "M3 City2L", "M3CITY2BBIN", "M3CITY2B.BIN", "M3CITY2 BIN", "M3CITY2.BIN",
            Server + "M3_City2/M3CITY2B.BIN", Server + "M3_City2/M3CITY2.BIN")
    };

    /// <summary>
    /// Base address of the firmware server, the setting FirmwareServer in the program's App.config.
    /// </summary>
    private static string Server => System.Configuration.ConfigurationManager.AppSettings["FirmwareServer"];

    /// <summary>
    /// Looks up an item by board id and returns null when no item matches.
    /// </summary>
    public static RecoveryItem GetItem(int id)
    {
        return Items.FirstOrDefault(x => x.BoardId.Equals(id));
    }
}
