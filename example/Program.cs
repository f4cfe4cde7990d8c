/*
 * Command-line entry point. It reads one JSON file holding the offers, an optional wizardConfig
 * and an optional sendRejectionReason. It then builds a single CallerServices over those offers
 * and passes it for all nine services. Finally it runs the install and prints the string returned.
 * It exits with 2 on a wrong argument count and 0 after any completed run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using OfferServiceBLL.Service;
using OfferServiceBLL.WizardFramework;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace Example
{
    /// <summary>
    /// The library's caller: reads the offers a user saw from a JSON file, hands them to
    /// OfferInstallationService and prints the result it returns.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The DataMember names map the lower-case JSON keys; an absent key leaves its property
        /// null.
        /// </summary>
        [DataContract]
        private class OffersFile
        {
            [DataMember(Name = "offers")]
            public List<OfferInstallData> Offers { get; set; }

            [DataMember(Name = "wizardConfig")]
            public WizardConfig WizardConfig { get; set; }

            /// <summary>
            /// Nullable so an absent key is told apart from false; Main treats absent as true.
            /// </summary>
            [DataMember(Name = "sendRejectionReason")]
            public bool? SendRejectionReason { get; set; }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe OFFERS.json");
                return 2;
            }

            OffersFile input;
            // A missing file or malformed JSON is not caught and ends the process with the
            // exception.
            using (var stream = File.OpenRead(args[0]))
            {
                input = (OffersFile)new DataContractJsonSerializer(typeof(OffersFile)).ReadObject(stream);
            }

            // A file without an "offers" key leaves Offers null, and the constructor then throws.
            var caller = new CallerServices(input.Offers);
            var service = new OfferInstallationService(caller, caller, caller, caller, caller, caller, caller, caller, caller);
            var result = service.Install(input.Offers, input.WizardConfig, input.SendRejectionReason ?? true);
            Console.WriteLine("Result:");
            Console.WriteLine(result);
            // Returns 0 whatever the install outcome; the outcome is only printed.
            return 0;
        }
    }
}
