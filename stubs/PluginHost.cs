// Stand-in for the Dataverse host's part of a plug-in call: the service provider that hands a
// plug-in its execution context, a tracing service writing to standard error, and the
// organization service factory.
using System;
using Microsoft.Xrm.Sdk;

namespace DataverseStub
{
    public class PluginHost : IServiceProvider, IOrganizationServiceFactory, ITracingService
    {
        private readonly IOrganizationService _service;

        public RemoteExecutionContext Context { get; } = new RemoteExecutionContext { UserId = Guid.NewGuid() };

        public PluginHost(IOrganizationService service, string inputName, object inputValue)
        {
            _service = service;
            Context.InputParameters[inputName] = inputValue;
        }

        /// <summary>
        /// Creates segmentMigrationplugin.<paramref name="pluginClass"/>, runs it with the one input
        /// parameter "Name=value" and answers its output parameters.
        /// </summary>
        public static ParameterCollection Run(IOrganizationService service, string pluginClass, string input)
        {
            var type = typeof(segmentMigrationplugin.SegMigration).Assembly.GetType("segmentMigrationplugin." + pluginClass)
                ?? throw new ArgumentException("No plug-in class named " + pluginClass);
            var parts = input.Split(new[] { '=' }, 2);
            var host = new PluginHost(service, parts[0], parts[1]);
            ((IPlugin)Activator.CreateInstance(type)).Execute(host);
            return host.Context.OutputParameters;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext)) return Context;
            if (serviceType == typeof(ITracingService) || serviceType == typeof(IOrganizationServiceFactory)) return this;
            return null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId) => _service;

        public void Trace(string format, params object[] args)
        {
            Console.Error.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
