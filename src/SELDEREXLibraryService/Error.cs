/*
 * Result codes for library operations, returned as the service's exit code. Members after Success
 * take consecutive values, so GenericFailure is 1 and ErrorCreatingTransaction is 2. Inserting or
 * reordering members changes the exit code of every later one, so callers that compare numbers
 * would then read wrong results.
 */
namespace Daybreak.SELDEREXLibraryService
{
    /// <summary>
    /// Result of a library operation; the service exits with it, so Success is 0.
    /// </summary>
    public enum Error
    {
        Success = 0,
        GenericFailure,
        ErrorCreatingTransaction,
        ErrorCommittingTransaction,
        ErrorRollingBackTransaction,
        ErrorPackageDoesNotExist,
        ErrorInvalidPackage,
        ErrorInvalidManifest,
        ErrorInvalidLibraryType,
        ErrorInvalidPackageSignature,
        ErrorInvalidRedistSignature,
        ErrorBadSignatureFile,
        ErrorComputingChecksum,
        ErrorAcquiringPackage,
        ErrorExtractingPackage,
        ErrorDeletingTempDirectory,
        ErrorDeletingPackageContents,
        ErrorDeletingPackageManifest,
        ErrorInstallingPackageContents,
        ErrorInstallingPackageManifest,
        ErrorStartingHotSwap,
        ErrorMovingRedistributable,
        ErrorMovingSignature,
        ErrorMigratingSoftware,
        ErrorDuplicateFileName,
        ErrorFindingExistingChunks,
        ErrorFixingStagingFiles,
        ErrorAllocatingFiles,
        ErrorDeflatingSegment,
        ErrorValidatingSegment,
        ErrorWrtingSegment,
        ErrorExtractingIcons,
        ErrorWritingIcons,
        ErrorInstallCancelled,
        ErrorConnectionLost,
        ErrorDownloadingSegment
    }
}
