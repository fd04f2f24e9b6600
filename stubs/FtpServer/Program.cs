// Stand-in for the FTP servers that the app syncs patient data to and uploads the treatments file
// to: serves a folder on 127.0.0.1 at a port and accepts only the user:password pairs it is given.
// Usage: FtpServer FOLDER PORT USER:PASSWORD...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

public class FtpStandIn : IMembershipProvider
{
    readonly Dictionary<string, string> passwords;

    FtpStandIn(Dictionary<string, string> passwords) { this.passwords = passwords; }

    public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
    {
        if (!passwords.TryGetValue(username, out string expected) || expected != password)
        {
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
        }
        ClaimsIdentity identity = new ClaimsIdentity("FtpStandIn");
        identity.AddClaim(new Claim(ClaimTypes.Name, username));
        return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
    }

    /// <summary>Starts serving folder on 127.0.0.1:port; dispose the result to stop.</summary>
    public static ServiceProvider Start(string folder, int port, IEnumerable<string> pairs)
    {
        Dictionary<string, string> passwords = pairs.Select(p => p.Split(':', 2)).ToDictionary(p => p[0], p => p[1]);
        ServiceCollection services = new ServiceCollection();
        services.Configure<DotNetFileSystemOptions>(options => options.RootPath = Directory.CreateDirectory(folder).FullName);
        services.Configure<FtpServerOptions>(options => { options.ServerAddress = "127.0.0.1"; options.Port = port; });
        services.AddFtpServer(builder => builder.UseDotNetFileSystem());
        services.AddSingleton<IMembershipProvider>(new FtpStandIn(passwords));
        ServiceProvider provider = services.BuildServiceProvider();
        provider.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None).Wait();
        return provider;
    }

    public static void Main(string[] args)
    {
        using (Start(args[0], int.Parse(args[1]), args.Skip(2)))
        {
            Console.WriteLine("FTP stand-in serving " + args[0] + " on 127.0.0.1:" + args[1] + "; Enter stops it");
            Console.ReadLine();
        }
    }
}
