// The host's part and no more: it loads SOLNOTEC.SDK.Generac.Extension, applies the three
// configuration fields from its command line through the controller the driver handed over,
// prints what the driver gives the host as it changes, and disposes the driver.
using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Assets;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Generac;

public static class Program
{
    /// <summary>
    /// Example serial-number user password [seconds]
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: Example <serial number> <account user> <account password> [seconds]");
            return 2;
        }
        DriverControllerCreationArgs creation = new DriverControllerCreationArgs();
        Extension driver = new Extension(creation, new DriverImplementationResources());
        driver.Changed += (kind, what) => Console.WriteLine("host: " + kind + " " + what);
        Console.WriteLine("host: loaded, licensed " + driver.isLicensed + ", properties " + string.Join(", ", driver.Properties.Keys));
        foreach (var item in creation.Definition.Items)
            Console.WriteLine("host: configuration item " + item.Id + " (" + item.Label + ")");

        Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>
        {
            ["PROP_System_Serial_Number"] = new DriverEntityValue(args[0]),
            ["PROP_UI_Manufacturer"] = new DriverEntityValue(args[1]),
            ["PROP_UI_Model"] = new DriverEntityValue(args[2])
        };
        ConfigurationItemErrors errors = driver.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "StepId_Configuration", values);
        Console.WriteLine("host: configuration applied, errors " + (errors == null ? "none" : string.Join(", ", errors.Errors)));

        Thread.Sleep(TimeSpan.FromSeconds(args.Length > 3 ? int.Parse(args[3]) : 10));
        Console.WriteLine("host: licensed " + driver.isLicensed);
        driver.Dispose();
        Console.WriteLine("host: driver disposed");
        return 0;
    }
}
