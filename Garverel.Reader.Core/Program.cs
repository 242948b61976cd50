/*
 * Builds the host from the GarverelServicesConfigModule bindings and starts it, then blocks the
 * main thread until Ctrl+C or SIGTERM sets one shared event, stops the host and exits with code 0.
 * A failed start prints the message and exits with code 1.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using CardReader.Shared;
using log4net.Config;
using Ninject;

namespace Garverel.Reader.Core
{
    public static class Program
    {
        /// <summary>
        /// Runs the service until Ctrl+C or SIGTERM. The process ends through Environment.Exit,
        /// since the command sender's and discovery's threads never end by themselves.
        /// </summary>
        public static void Main()
        {
            // Gives log4net a basic console setup on this assembly's repository, so loggers print
            // before the host is built.
            BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Program).Assembly));

            IServerHost host;
            try
            {
                host = new StandardKernel(new GarverelServicesConfigModule()).Get<IServerHost>();
                host.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"The service could not start: {e.Message}");
                Environment.Exit(1);
                // Exit never returns, but the compiler doesn't know that; without this return,
                // host would count as unassigned below.
                return;
            }

            var stopping = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, args) =>
            {
                // Cancelling keeps Ctrl+C from ending the process here, so host.Stop still runs.
                args.Cancel = true;
                stopping.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                // SIGTERM is cancelled for the same reason, since the runtime's default handling
                // would otherwise end the process.
                context.Cancel = true;
                stopping.Set();
            }))
            {
                stopping.Wait();
            }

            host.Stop();
            Environment.Exit(0);
        }
    }
}
