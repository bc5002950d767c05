/*
 * Reads the command-line arguments into a product name and three flags, then either prints help or
 * passes the name and flags to ProductRegistrar.Run. An argument that starts with neither "-" nor
 * "/" is taken as the product name, so a later one replaces an earlier. Any unrecognized option
 * sets exit code 3 and shows help instead of running.
 */
using System;
using System.Collections.Generic;
using Galtario.RegisterProduct.Properties;

namespace Galtario.RegisterProduct
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine(Resources.Title);
            string productName = null;
            bool showInfo = false, interactive = false, help = false;
            List<string> unknown = new List<string>();
            foreach (string arg in args)
            {
                // Options match case-insensitively after all leading dashes and slashes are
                // stripped, so "--INFO", "/i" and "-info" all set showInfo.
                if (!arg.StartsWith("-", StringComparison.Ordinal) && !arg.StartsWith("/", StringComparison.Ordinal))
                    productName = arg;
                else
                    switch (arg.TrimStart('-', '/').ToLowerInvariant())
                    {
                        case "i":
                        case "info":
                            showInfo = true;
                            break;
                        case "r":
                        case "interactive":
                            interactive = true;
                            break;
                        case "?":
                        case "h":
                        case "help":
                            help = true;
                            break;
                        default:
                            unknown.Add(arg);
                            break;
                    }
            }
            if (unknown.Count > 0)
            {
                // One unknown option picks the singular message and several pick the plural,
                // filled with the arguments joined by spaces, such as "-x /y".
                Console.WriteLine(unknown.Count == 1 ? Resources.UnknownOption : Resources.UnknownOptions, string.Join(" ", unknown));
                Environment.ExitCode = 3;
            }
            // productName is still null here when no bare argument was given.
            if (help || unknown.Count > 0)
                Console.WriteLine(Resources.Help);
            else
                ProductRegistrar.Run(productName, showInfo, interactive);
            // Waiting for a key needs a real console, so redirected runs (tests, scripts) end at once.
            if (!Console.IsInputRedirected)
            {
                Console.WriteLine(Resources.PressAnyKeyToQuit);
                Console.ReadKey(true);
            }
        }
    }
}
