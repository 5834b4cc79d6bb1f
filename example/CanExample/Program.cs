/*
 * Builds the networks through one shared AllowAllFactory and a SynchronizingThread host, then
 * either prints them or connects two named ones and passes one frame between them. The exit code
 * is 0 on success and 1 when a name is unknown, a connect fails or nothing arrives within two
 * seconds.
 */
using System;
using System.Linq;
using System.Threading;
using Obtanix.Can;
using Obtanix.DataAccess;

namespace CanExample
{
    // Lists the CAN networks, or sends a frame from one network to another:
    //   CanExample.exe                      prints every network's name
    //   CanExample.exe "<from>" "<to>"      connects both at 500 kbit/s, sends id 0x123 on <from> and prints what <to> receives
    internal static class Program
    {
        private static int Main(string[] args)
        {
            SynchronizingThread host = new SynchronizingThread();
            AllowAllFactory factory = new AllowAllFactory();
            INetwork[] networks = CanNetwork.CreateNetworks(new MemoryStore(), host, new ICanApplicationProtocolFactory[] { factory });
            // Any count other than two, including none, just lists the networks.
            if (args.Length != 2)
            {
                PrintNetworks(networks);
                return 0;
            }

            INetwork from = Find(networks, args[0]);
            INetwork to = Find(networks, args[1]);
            if (from == null || to == null)
            {
                // Names the first of the two that was not found.
                Console.WriteLine("No network is named \"{0}\". The networks are:", from == null ? args[0] : args[1]);
                PrintNetworks(networks);
                return 1;
            }

            try
            {
                ICanChannel sender = Connect(from, factory);
                ICanChannel receiver = Connect(to, factory);
                // Connect has already printed why; the finally block still disconnects both
                // networks.
                if (sender == null || receiver == null)
                {
                    return 1;
                }

                ManualResetEvent received = new ManualResetEvent(false);
                // The handler prints the frame and sets the event, which releases the wait below.
                receiver.MessageReceived += delegate (ICanChannel channel, ReceivedFrameInfo frame)
                {
                    Console.WriteLine("{0} received {1}: {2}", to, frame.Identifier, string.Join(" ", frame.Data.Select(b => b.ToString("X2"))));
                    received.Set();
                };
                sender.Send(new CanIdentifier(false, 0x123), new byte[] { 0x11, 0x22, 0x33 });
                Console.WriteLine("{0} sent 123: 11 22 33", from);
                if (!received.WaitOne(TimeSpan.FromSeconds(2)))
                {
                    Console.WriteLine("{0} received nothing", to);
                    return 1;
                }
                return 0;
            }
            finally
            {
                // Reached on every path past the name check, also when a connect failed, so both
                // networks are disconnected.
                from.Disconnect();
                to.Disconnect();
            }
        }

        private static void PrintNetworks(INetwork[] networks)
        {
            foreach (INetwork network in networks)
            {
                Console.WriteLine(network);
            }
        }

        private static INetwork Find(INetwork[] networks, string name)
        {
            // Matching is exact and case-sensitive on ToString(), the same text PrintNetworks
            // shows; the first match wins.
            return networks.FirstOrDefault(n => n.ToString() == name);
        }

        // The network's channel once it is connected, or null when the connect failed.
        private static ICanChannel Connect(INetwork network, AllowAllFactory factory)
        {
            string failure = null;
            ManualResetEvent failed = new ManualResetEvent(false);
            ((CanNetwork.NetworkProperties)network.Properties).BaudRate = BaudRateMode.Baud_500KBit;
            // Cleared so a channel kept from the previous network is not taken as this one's.
            factory.Channel = null;
            network.Connect(false, delegate (string what) { failure = what; failed.Set(); });
            if (factory.Channel == null)
            {
                // Waits up to five seconds for the failure callback so its reason can be printed;
                // if it never comes, failure stays null.
                failed.WaitOne(TimeSpan.FromSeconds(5));
                Console.WriteLine("{0} failed to connect: {1}", network, failure);
                return null;
            }
            return factory.Channel;
        }
    }
}
