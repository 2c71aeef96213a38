using System;
using System.Linq;
using IXVEVO;
using IXVEVO.FirmwareInstaller;

// Checks the firmware plug-ins given on the command line; with /install, installs what is out of date.
//   dotnet run --project examples/CheckFirmware -- [/install] plugin.dll...
bool install = args.Contains("/install", StringComparer.OrdinalIgnoreCase);

FirmwareCollection collection = new FirmwareCollection();
collection.LoadCollection(args.Where(a => !a.Equals("/install", StringComparison.OrdinalIgnoreCase))
    .Select(path => new FirmwareDll(path, false, "", "", new FirmwareVersion(), false)).ToList());

FirmwareController controller = new FirmwareController();
foreach (IFirmware firmware in collection.Collection)
{
    controller.DisplayList.Add(new FirmwareDisplay(firmware));
}

controller.CheckFirmware();
Print();
if (install && controller.CanInstall)
{
    controller.Install();
    Print();
}

void Print()
{
    foreach (FirmwareDisplay row in controller.DisplayList)
    {
        Console.WriteLine("{0}: installed {1}, new {2}, {3}", row.Name, row.InstalledVersion, row.NewVersion, row.Status);
    }
    Console.WriteLine(controller.Status);
}
