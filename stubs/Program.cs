// Stand-in for Dataverse starting a plug-in: loads the data file, runs the plug-in named on the
// command line with one input parameter, prints its output parameters and writes the data back.
using System;

namespace DataverseStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || !args[2].Contains("="))
            {
                Console.Error.WriteLine("usage: <data.json> <PluginClass> <InputParameter>=<value>");
                return 2;
            }
            var service = OrganizationService.Load(args[0]);
            try
            {
                foreach (var output in PluginHost.Run(service, args[1], args[2]))
                    Console.WriteLine($"{output.Key}: {output.Value}");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
            service.Save(args[0]);
            return 0;
        }
    }
}
