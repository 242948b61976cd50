/*
 * Registers the reader service, its host, card manager builder, remoting server, reader discovery
 * and endpoint settings with Ninject, each as a singleton shared by every consumer. The factory
 * methods read app settings when first resolved, not at module load. They throw
 * InvalidOperationException there when a required setting is absent.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using CardReader.Shared;
using Garverel.Reader.Core.Builders;
using Garverel.Reader.Core.Discovery;
using Garverel.Reader.Core.Extensions;
using Garverel.Reader.Core.Facades;
using Ninject.Modules;
using Tacho.CardReader.Remoting;
using Jalterex.Logging;

namespace Garverel.Reader.Core
{
    public sealed class GarverelServicesConfigModule : NinjectModule
    {
        private static readonly ILog Log = LogManager.GetLogger<GarverelServicesConfigModule>();

        public override void Load()
        {
            Bind<IServerHost>().To<ServerHost>().InSingletonScope();
            Bind<ICardReaderService>().To<GarverelCardReaderService>().InSingletonScope();
            Bind<ICardManagerBuilder>().To<CardManagerBuilder>().InSingletonScope();
            Bind<IRemotingServer>().ToMethod(CreateRemotingServer).InSingletonScope();
            Bind<IReaderDiscoveryService>().ToMethod(CreateReaderDiscoveryService).InSingletonScope();
            Bind<RemoteServerSettings>().ToMethod(BuildSettings).InSingletonScope();
        }

        private IReaderDiscoveryService CreateReaderDiscoveryService(Ninject.Activation.IContext arg)
        {
            // Ids are split on commas without trimming, so "a, b" yields "a" and " b". An absent
            // setting throws, while an empty one gives a single empty id.
            var ids = ConfigurationManager.AppSettings["garverel-reader-ids"]?.Split(',');

            if (ids == null)
            {
                throw new InvalidOperationException("Configuration property \"garverel-reader-ids\" is not defined.");
            }

            return new ReaderDiscoveryService(new PnpDeviceFinder(), ids);
        }

        private static RemoteServerSettings BuildSettings(Ninject.Activation.IContext arg)
        {
            // Both endpoints are required; blank values throw just as missing ones do.
            var server = ConfigurationManager.AppSettings["server-endpoint"];
            var service = ConfigurationManager.AppSettings["service-endpoint"];
            if (string.IsNullOrWhiteSpace(server))
            {
                throw new InvalidOperationException($"The \"server-endpoint\" has not been configured.");
            }

            if (string.IsNullOrWhiteSpace(service))
            {
                throw new InvalidOperationException($"The \"service-endpoint\" has not been configured.");
            }

            return new RemoteServerSettings(server, service);
        }

        private static IRemotingServer CreateRemotingServer(Ninject.Activation.IContext context)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;

            Guid? identity = settings.GetGuid("remoting:identity");
            byte[] key = settings.GetBytesBase64("remoting:key");
            TimeSpan? window = settings.GetTimeSpan("remoting:message-window");
            // The window defaults to one minute when missing or unparseable; an integer value is
            // read as milliseconds.
            TimeSpan messageWindow = window ?? TimeSpan.FromMinutes(1);

            // Identity and key are both required; a value that fails Guid or Base64 parsing is
            // reported the same way as a missing one.
            if (identity == null)
            {
                throw new InvalidOperationException("Configuration setting \"remoting:identity\" is missing or invalid.");
            }

            if (key == null)
            {
                throw new InvalidOperationException("Configuration setting \"remoting:key\" is missing or invalid.");
            }

            return RemotingFactory.Create(identity.Value, key, messageWindow);
        }
    }
}
