// Stand-in for the remote server that commands the card reader service, over the project's own
// RemotingFactory:
//   Server (--bind|--connect) tcp://HOST:PORT --identity GUID --key BASE64 [--window 00:01:00]
// It prints every packet it receives on one line, and sends what is typed:
//   company <id-hex> <companyId> | connect <companyId> <imei> | transmit <companyId> <imei> <apdu-hex>
//   release <companyId> <imei>
using System;
using System.Collections.Generic;
using System.Linq;
using Tacho.CardReader.Remoting;
using Tacho.CardReader.Remoting.Protocol;

namespace Server
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var options = new Dictionary<string, string> { ["--window"] = "00:01:00" };
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }

            var server = RemotingFactory.Create(Guid.Parse(options["--identity"]), Convert.FromBase64String(options["--key"]),
                TimeSpan.Parse(options["--window"]));
            server.Identities.Added += identity => Console.WriteLine($"peer {identity} connected");
            server.PacketReceived += envelope => Console.WriteLine($"{envelope.Identity}: {Describe(envelope.Packet)}");
            if (options.TryGetValue("--bind", out var bind))
            {
                server.Bind(bind);
            }
            else
            {
                server.Connect(options["--connect"]);
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    var packet = Parse(words);
                    if (packet == null)
                    {
                        Console.WriteLine("Commands: company <id-hex> <companyId>, connect <companyId> <imei>, transmit <companyId> <imei> <apdu-hex>, release <companyId> <imei>");
                    }
                    else if (!server.TryEnqueue(packet).Result)
                    {
                        Console.WriteLine("not sent: no peer is connected");
                    }
                }
                catch (FormatException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            server.Stop();
        }

        private static PacketBase Parse(string[] words)
        {
            switch (words.FirstOrDefault())
            {
                case "company" when words.Length == 3:
                    return new UpdateCardCompany
                    {
                        Items = new List<CardCompany> { new CardCompany { Identifier = Convert.FromHexString(words[1]), CompanyId = int.Parse(words[2]) } }
                    };
                case "connect" when words.Length == 3:
                    return new Connect { CompanyId = int.Parse(words[1]), Imei = ulong.Parse(words[2]) };
                case "transmit" when words.Length == 4:
                    return new Transmit { CompanyId = int.Parse(words[1]), Imei = ulong.Parse(words[2]), Apdu = Convert.FromHexString(words[3]) };
                case "release" when words.Length == 3:
                    return new Release { CompanyId = int.Parse(words[1]), Imei = ulong.Parse(words[2]) };
                default:
                    return null;
            }
        }

        private static string Describe(PacketBase packet)
        {
            switch (packet)
            {
                case Status status:
                    return "status " + string.Join(" | ", status.Readers.Select(r =>
                        $"{r.Name} inserted={r.IsInserted} id={r.Id} company={r.CompanyId} imei={r.Imei}"));
                case Connected connected:
                    return $"connected company={connected.CompanyId} imei={connected.Imei} atr={Hex(connected.Atr)} error={connected.Error}";
                case TransmitResponse response:
                    return $"transmit-response company={response.CompanyId} imei={response.Imei} request={Hex(response.Request)} response={Hex(response.Response)} error={response.Error}";
                default:
                    return packet?.GetType().Name;
            }
        }

        private static string Hex(byte[] bytes)
        {
            return bytes == null ? "-" : Convert.ToHexString(bytes);
        }
    }
}
