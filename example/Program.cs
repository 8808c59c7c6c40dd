// Does the driver host's part: creates the Platform, applies its setup and prints what it shows.
// Arguments: project-id client-id secret [one-time-code] [subscription] [polling true|false]
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.GoogleNest.Platform;
using System;
using System.Collections.Generic;

class Program
{
    static void Main(string[] args)
    {
        // Missing arguments become empty strings, so a run with only the three required arguments
        // applies an empty code and an empty subscription.
        string Arg(int i) => i < args.Length ? args[i] : string.Empty;

        // The using declaration disposes the platform when Main returns, after everything has been
        // printed.
        using var platform = new Platform(new DriverControllerCreationArgs("example"), new DriverImplementationResources());
        var values = new Dictionary<string, DriverEntityValue?>
        {
            [Platform.platformGoogleNestId] = new DriverEntityValue(Arg(0)),
            [Platform.platformGoogleNestClient] = new DriverEntityValue(Arg(1)),
            [Platform.platformGoogleNestSecret] = new DriverEntityValue(Arg(2)),
            [Platform.platformGoogleNestCode] = new DriverEntityValue(Arg(3)),
            [Platform.platformGoogleNestSubscription] = new DriverEntityValue(Arg(4)),
            [Platform.platformPolling] = new DriverEntityValue(Arg(5) == "true"),
        };
        // The returned errors name each option the apply marked invalid. An empty result means
        // nothing was rejected.
        var invalid = platform.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Activate, Platform.platformGoogleNestStep, values);

        // If the sign-in value is absent, signIn stays null and the line prints with nothing after
        // the colon.
        platform.ConfigurationController.Values.TryGetValue(Platform.platformGoogleNestSignIn, out var signIn);
        Console.WriteLine($"Sign-in address: {signIn}");
        foreach (var item in invalid) Console.WriteLine($"Invalid option: {item.Key}: {item.Value}");
        Console.WriteLine($"Linked: {platform.isLinked}");
        foreach (var paired in platform.PairedDevices)
        {
            Console.WriteLine($"Paired device: {paired.ID} {paired.UxCategory}");
            // Each paired device is printed with its ID and category, then with the properties its
            // entity holds at that moment.
            foreach (var property in paired.Entity.Properties) Console.WriteLine($"  {property.Key} = {property.Value}");
        }
    }
}
