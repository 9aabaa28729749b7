using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Daybreak.Net
{
    public class Networker
    {
        public Task GetStream(Uri uri, Stream output, Action<long, long?> progress, CancellationToken token, long offset) =>
            throw new NotImplementedException();
    }
}
