#:project ../001_JalnoRoCore/JalnoRo.Core.csproj
#:property PublishAot=false
// Example of the library: sign this machine in as a jalnoRo server through JalnoRoAccount.LoginAsync,
// the step the Windows app does before the service can serve. Against the relay stand-in:
//   JALNORO_RELAY_URL=http://127.0.0.1:PORT/jalnoro/relay.php JALNORO_DATA_DIR=/tmp/jr-example \
//     dotnet run examples/sign-in-server.cs -- e-posta şifre [paket-no]
using JalnoRo.Core;
using JalnoRo.Core.Account;

if (args.Length < 2) { Console.Error.WriteLine("Kullanım: sign-in-server.cs e-posta şifre [paket-no]"); return 2; }
DeviceRoles.Write(DeviceRoles.Server, Environment.MachineName);
var r = await JalnoRoAccount.LoginAsync(args[0], args[1], args.Length > 2 ? long.Parse(args[2]) : null, Environment.MachineName, "1.0.0");
if (r.NeedsChoice)
{
    Console.WriteLine(r.Error);
    foreach (var c in r.Choices!) Console.WriteLine($"  {c.Id}: {c.Package} ({c.Status})");
    return 1;
}
if (!r.Ok) { Console.Error.WriteLine(r.Error); return 1; }
var s = SettingsStore.Load();
Console.WriteLine($"Sunucu olarak giriş yapıldı: cihaz {s.DeviceId}; abonelik: {(s.ConfigActive ? "etkin" : s.ConfigReason)}");
foreach (var x in r.Servers!) Console.WriteLine($"  {x.Name} ({x.Id}){(x.Online ? " · açık" : "")}");
return 0;
