/*
 * Talks to the Oaf peer through the base OafConnector. It sends install progress updates and
 * requests for package chunks. It also registers which payload classes two incoming message types
 * are read into. The classes below it are plain field containers for those messages.
 */
using Daybreak.IPC;
using System.Collections.Generic;

namespace Daybreak.SELDEREXLibraryService.IPC
{
    public class LibrarianOafConnector : OafConnector
    {
        protected override string LogChannel => "Librarian";

        public LibrarianOafConnector() : base()
        {
            // Maps each incoming type string to its data class. Init is given this table at
            // construction, so every instance handles the same two types.
            Init(new Dictionary<string, System.Type>
            {
                { LibrarianRecvPayloadTypes.CHUNK_DOWNLOADED, typeof(RecvChunkDownloadedData) },
                { LibrarianRecvPayloadTypes.LIBRARIAN_CANCELLATION_REQUESTED, typeof(RecvLibrarianCancellationRequestData) },
            });
        }

        public void InstallProgressUpdate(string packageName, int totalPercent, int stepPercent, string step)
        {
            SendPayloadToOaf(new SendPayload
            {
                requestName = RequestInstallProgressUpdate,
                requestData = new SendInstallProgressPayload
                {
                    package_name = packageName,
                    done_percent = totalPercent,
                    step_percent = stepPercent,
                    step = step,
                },
            });
        }

        /// <summary>
        /// Only this request sets OnRecvResponse, so callbackCoroutine receives the reply. Install
        /// progress updates are sent with no response handler.
        /// </summary>
        public void RequestSegmentDownload(
            string packageName,
            Dictionary<string, Dictionary<string, List<ulong>>> neededChunks,
            ulong totalDownloadSize,
            SendPayload.SendCallbackCoroutine callbackCoroutine)
        {
            SendPayloadToOaf(new SendPayload
            {
                requestName = RequestSegmentDownloadLoc,
                requestData = new SendSegmentDownloadRequestPayload
                {
                    package_name = packageName,
                    chunks = neededChunks,
                    total_size = totalDownloadSize,
                },
                OnRecvResponse = callbackCoroutine,
            });
        }

        /// <summary>
        /// These are the request routes used as requestName. Being static, they are set before any
        /// instance sends.
        /// </summary>
        private static readonly string RequestInstallProgressUpdate = "/library/update_librarian_progress";
        private static readonly string RequestSegmentDownloadLoc = "/package/request_package_chunks";
    }

    public class LibrarianRecvPayloadTypes
    {
        /// <summary>
        /// Each type string has the same value as its constant's name.
        /// </summary>
        public const string CHUNK_DOWNLOADED = "CHUNK_DOWNLOADED";
        public const string LIBRARIAN_CANCELLATION_REQUESTED = "LIBRARIAN_CANCELLATION_REQUESTED";
    }

    public class RecvChunkDownloadedData : RecvInnerDataBase
    {
        public string path = string.Empty;
    }

    public class RecvLibrarianCancellationRequestData : RecvInnerDataBase
    {
        public string reason = string.Empty;
    }

    public class SendInstallProgressPayload : SendInnerDataBase
    {
        public string package_name = string.Empty;
        public int done_percent = 0;
        public int step_percent = 0;
        public string step = string.Empty;
    }

    public class SendSegmentDownloadRequestPayload : SendInnerDataBase
    {
        public string package_name = string.Empty;
        /// <summary>
        /// Left null by default, unlike the other fields here. RequestSegmentDownload assigns the
        /// caller's dictionary reference to it.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<ulong>>> chunks;
        public ulong total_size = 0;
    }
}
