// Start code of the cloud platform stand-in (a host that is not rebuilt), for a run of the program against it:
// `dotnet run --project stubs/CloudPlatform.Standin [port [file versionCode]] [--catalogue folder]` serves
// http://127.0.0.1:{port}/ (17600 by default: the address 016_Main's Config/OtaUrl.json and Config/ServerNodesUrl.json
// point at), prints the account it accepts and serves the catalogue in the folder (catalogue/ beside it by default:
// templates with their covers, AI beautify styles, a device package); with a file and a version code it offers that
// file as a newer release to the update check.
namespace CloudPlatform.Standin;

internal static class Program
{
    private const string CatalogueOption = "--catalogue";

    private static void Main(string[] args)
    {
        var option = Array.IndexOf(args, CatalogueOption);
        var catalogue = option >= 0 ? args[option + 1] : Path.Combine(AppContext.BaseDirectory, "catalogue");
        args = option >= 0 ? args[..option].Concat(args[(option + 2)..]).ToArray() : args;
        using var cloud = new CloudPlatformStandin(args.Length > 0 ? int.Parse(args[0]) : CloudPlatformStandin.DefaultPort)
        {
            Account = new CloudAccount { Username = "demo", Password = "demo1234", Name = "Demo" },
        };
        Console.WriteLine($"Cloud platform stand-in on {cloud.BaseUrl}: node list {cloud.NodesUrl}, OTA {cloud.BaseUrl}{CloudPlatformStandin.OtaPath}");
        cloud.LoadCatalogue(catalogue);
        Console.WriteLine($"Catalogue {catalogue}: templates {string.Join(", ", cloud.Templates.Select(t => t.Id))}; beautify styles "
                          + $"{string.Join(", ", cloud.BeautifyStyles.Select(s => s.Id))}; device packages {string.Join(", ", cloud.DevicePackages.Select(p => p.Url))}");
        if (args.Length > 2)
        {
            cloud.OfferRelease(args[1], args[2]);
            Console.WriteLine($"Update check offers version code {cloud.Release.VersionCode}: {cloud.Release.Url}");
        }

        Console.WriteLine($"Account: {cloud.Account.Username}, password {cloud.Account.Password}. Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
