using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Daybreak.IPC;

namespace Daybreak.Net
{
    public class MarauderClient
    {
        public MarauderClient(OafConnector connector) => throw new NotImplementedException();

        public void LogEvent(string name, Func<Dictionary<string, object>> extra) => throw new NotImplementedException();

        public Task Shutdown() => throw new NotImplementedException();
    }
}
