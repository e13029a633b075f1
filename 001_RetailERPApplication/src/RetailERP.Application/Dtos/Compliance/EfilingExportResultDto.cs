/*
 * Pairs an output directory with a read-only list of files written.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record EfilingExportResultDto(
    string OutputDirectory,
    IReadOnlyList<string> FilesWritten);
