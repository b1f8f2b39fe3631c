// Stand-in launcher: runs FlasherTwo's own entry point with the board stand-in plugged into
// HidSharp's device list, in a domain that reads the program's own FlasherTwo.exe.config.
using System;

namespace M3City2Board
{
    internal static class Launcher
    {
        [STAThread]
        private static void Main()
        {
            var program = typeof(RecoveryFlash.Core.СdcM3City2).Assembly.Location;
            var domain = AppDomain.CreateDomain("FlasherTwo", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = program + ".config",
            });
            domain.DoCallBack(() => BoardList.Install());
            domain.ExecuteAssembly(program);
        }
    }
}
