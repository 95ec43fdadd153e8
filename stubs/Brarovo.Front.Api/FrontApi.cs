// Stand-in for the POS front host's plug-in SDK (Brarovo.Front.Api): only the members that the
// monitoring agent calls. The host (stubs/FrontHost) fills PluginContext before it creates a plug-in.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api
{
    /// <summary>A plug-in's entry class: the host creates it with its public constructor and disposes it on unload.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static ILog Log { get; set; }

        public static IOperationService Operations { get; set; }
    }

    public interface ILog
    {
        void Info(string message);

        void Warn(string message);
    }

    public interface IOperationService
    {
        /// <summary>
        /// The handler gets the request, the calling plug-in's name and its module id. Disposing the
        /// result unregisters the operation.
        /// </summary>
        IDisposable RegisterExternalOperation<TRequest, TResponse>(
            string serviceName,
            string operationName,
            Func<(TRequest request, string callerPluginName, int callerModuleId), TResponse> handler);

        /// <summary>Runs an operation registered on the given terminal; throws when it is not registered there.</summary>
        TResponse CallExternalOperation<TRequest, TResponse>(
            int callerModuleId,
            string serviceName,
            string operationName,
            TRequest request,
            ITerminal terminal);

        IReadOnlyList<ITerminal> GetTerminals();

        ITerminal TryGetTerminalById(Guid terminalId);

        ITerminal GetHostTerminal();

        IOrganization GetHostOrganization();

        /// <summary>Adds a button to the host's plug-in menu; disposing the result removes it.</summary>
        IDisposable AddPluginMenuButton(string caption, Action onClick);

        /// <summary>Shows a message on the POS screen; false when the host did not show it.</summary>
        bool ShowNotification(string severity, string title, string message);
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface IOrganization
    {
        string Name { get; }

        string CrmId { get; }
    }
}
