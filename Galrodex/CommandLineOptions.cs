/*
 * Defines the single command-line flag, -d or --disable-delivery, off unless given.
 */
using CommandLine;

namespace Elmerio.Galrodex
{
    public class CommandLineOptions
    {
        [Option('d', "disable-delivery", Default = false, Required = false, HelpText = "Disables the delivery of email and sms")]
        public bool DisableDelivery { get; set; }
    }
}
