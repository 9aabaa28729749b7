/*
 * Describes a download by its URI and its size in bytes.
 */
using System;

namespace Daybreak.Bootstrap
{
    public interface ISetupFile
    {
        Uri Uri { get; }
        long FileSize { get; }
    }
}
