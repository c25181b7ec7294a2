/*
 * The library's example: a console looking at this server, which hands SSL management to the
 * customer ("Manage customer") or back to NorlaNor ("Manage norlanor") through Management.
 */
using System;

namespace RaltaLio.Examples
{
    /// <summary>Hands SSL to the customer and back, as a console on the server does.</summary>
    public static class Manage
    {
        public static int Main(string[] args)
        {
            switch (args.Length == 1 ? args[0] : "")
            {
                case "customer":
                    string left = Management.HandToCustomer(new Paths());
                    Console.WriteLine(left == "" ? "SSL support is handed over: this server's SSL is yours to manage now." : left);
                    return 0;
                case "norlanor":
                    Management.NorlanorManages(new Paths());
                    Console.WriteLine("NorlaNor manages this server's SSL again.");
                    return 0;
                default:
                    Console.Error.WriteLine("usage: Manage customer|norlanor");
                    return 2;
            }
        }
    }
}
