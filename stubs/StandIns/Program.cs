// Runs one of the stand-ins: the signature service (with OpenID configuration and geo-locate), the sign-in, or Outlook's profile.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Melmeto.StandIns
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "service" when args.Length == 2:
                    SignatureService.Run(int.Parse(args[1]), LoadData());
                    return 0;
                case "signin" when args.Length >= 3:
                    SignIn.Write(args[1], args.Skip(2), LoadData());
                    return 0;
                case "outlook" when args.Length >= 2:
                    OutlookProfile.Write(args.Skip(1).ToArray());
                    return 0;
                default:
                    Console.Error.WriteLine("usage: StandIns.exe service PORT");
                    Console.Error.WriteLine("       StandIns.exe signin AGENT.exe ADDRESS...");
                    Console.Error.WriteLine("       StandIns.exe outlook ADDRESS... [--signature NAME] [--additional ADDRESS]");
                    return 2;
            }
        }

        private static JObject LoadData()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));
        }

        /// <summary>The tenant whose domain is the address's (or the domain's) own, else null.</summary>
        internal static JObject FindTenant(JObject data, string addressOrDomain)
        {
            string domain = addressOrDomain.Substring(addressOrDomain.IndexOf('@') + 1);
            return data["Tenants"].Cast<JObject>()
                .FirstOrDefault(t => string.Equals((string)t["Domain"], domain, StringComparison.OrdinalIgnoreCase));
        }
    }
}
