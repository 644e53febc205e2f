/*
 * Contracts for a connection that is started and stopped, reports connect and disconnect results
 * with an exception, and passes on received bytes with their command.
 */
using System;
using System.Threading;

namespace Quasalia.Komado.KomadoReflector
{
    interface ICommand
    {
        byte[] Command { get; }
    }
    
    interface ICommandFeeder
    {
        WaitHandle HasCommandEvent { get; }

        ICommand Pop();
    }

    delegate void ConnectorHandler(IActualConnector sender, bool bSuccess, Exception e);

    delegate void ReceivedHandler(IActualConnector sender, byte[] buffer, int size, ICommand command);

    interface IActualConnector
    {
        void Start();
        void Stop();

        event ConnectorHandler Connected;
        event ConnectorHandler Disconnected;
        event ReceivedHandler Received;
    }
}
