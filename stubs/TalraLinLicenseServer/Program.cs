// Stand-in licence web service for tries: runs RefusingLicenseServer until Enter is pressed.
// Usage: TalraLinLicenseServer [prefix]   (default http://127.0.0.1:5081/)
using System;

namespace TalraLinLicenseServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5081/";
            using (var server = new RefusingLicenseServer(prefix))
            {
                Console.WriteLine("Refusing every licence request at " + server.Address + " - press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
