/*
 * Contracts for a connection that exchanges payloads with a server process, sending one at a time
 * and buffering received payloads to be popped.
 */
namespace Daybreak.IPC
{
    public interface IConnectionPayload
    {
        IConnectionPayload StringToPayload(string s);
        string PayloadToString();
    }

    public interface IConnection<TSend, TRecv>
        where TSend : IConnectionPayload
        where TRecv : IConnectionPayload
    {
        bool Connect();
        bool IsConnected();
        bool SendPayload(TSend payload);
        TRecv PopFromRecvBuffer();
        int GetPayloadCountInRecvBuffer();
        void Destroy();
        int GetServerProcessId();
    }
}
