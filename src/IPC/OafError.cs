/*
 * Holds an error's numeric code, title, description and stack trace. The parameterless constructor
 * describes an error from this interface itself with code 0. The other constructor takes the code
 * and text from received notification data, then PopulateFromErrorCode maps recognised codes to
 * string keys for the title and description. Unrecognised codes fall back to the description
 * supplied by the caller.
 */
using System;
using System.Collections.Generic;

namespace Daybreak.IPC
{
    public class OafError
    {
        public enum Code
        {
            Unknown = 0,
            Platform_Oops = 1,
            OAF_ResponseParseFailed = 2
        }

        public int ErrorCode;
        public string Title;
        public string Description;
        public string StackTrace;

        /// <summary>
        /// Any integer not declared in Code, for example 42, maps to Unknown.
        /// </summary>
        private Code ErrorType =>
            Enum.IsDefined(typeof(Code), ErrorCode)
                ? (Code) ErrorCode
                : Code.Unknown;

        /// <summary>
        /// OAF_ResponseParseFailed has no entry here, so its title comes from the Unknown fallback
        /// below.
        /// </summary>
        private static readonly Dictionary<Code, string> ErrorTitleKeys = new Dictionary<Code, string>
        {
            {Code.Unknown, "error_generic_title"},
            {Code.Platform_Oops, "error_generic_title"},
        };

        private static readonly Dictionary<Code, string> ErrorMessageKeys = new Dictionary<Code, string>
        {
            {Code.Unknown, "error_generic"},
            {Code.Platform_Oops, "error_generic"},
            {Code.OAF_ResponseParseFailed, "error_generic"},
        };

        public OafError()
        {
            Title = "";
            Description = "Tryst-embedded OAF Interface";
            StackTrace = "";
            ErrorCode = 0; // <--- Not an error made by Platform, error by Tryst Interface Implementation
        }
        
        public override string ToString()
        {
            return $"<Error: {Title}, {Description}, {ErrorCode}>";
        }

        public OafError(RecvNotificationInnerData innerData)
        {
            StackTrace = innerData.stackTrace;

            // If the error code parsed as expected, set it in the error, otherwise, just leave it as 0
            int.TryParse(innerData.errorCode, out var parsedErrCode);
            ErrorCode = parsedErrCode;

            PopulateFromErrorCode(innerData.description);
        }

        public void PopulateFromErrorCode(string defaultDescription)
        {
            if (ErrorTitleKeys.ContainsKey(ErrorType))
            {
                Title = ErrorTitleKeys[ErrorType];
            }
            else
            {
                Title = ErrorTitleKeys[Code.Unknown];
            }

            // Unknown is excluded even though it has a message key, so code 0 and unrecognised
            // codes keep defaultDescription. Example: code 2 gives Title "error_generic_title" and
            // Description "error_generic (2)"; code 7 gives the same title and the caller's
            // description.
            if (ErrorMessageKeys.ContainsKey(ErrorType) && ErrorType != Code.Unknown)
            {
                Description = ErrorMessageKeys[ErrorType];
                if (ShouldAppendErrorCodeToMessage())
                {
                    Description += $" ({ErrorCode})";
                }
            }
            else
            {
                Description = defaultDescription;
            }
        }

        private bool ShouldAppendErrorCodeToMessage()
        {
            return true;
        }
    }
}
