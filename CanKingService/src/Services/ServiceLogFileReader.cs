using System;
using System.Threading;
using CanKingService.Misc;
using Kvaser.KvlcLib;
using Kvaser.Sdk.LogFile;
using Microsoft.Extensions.Logging;

namespace CanKingService.Services;

/// <summary>
/// Service-side implementation of the GRPC log-file reader contract.
/// </summary>
public sealed class ServiceLogFileReader : LogFileReader
{
    private readonly ILogger _logger;
    private FileHandle? _fileHandle;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceLogFileReader"/> class.
    /// </summary>
    /// <param name="logger">The logger used for file handling diagnostics.</param>
    public ServiceLogFileReader(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceLogFileReader"/> class and opens a log file.
    /// </summary>
    /// <param name="filePath">Absolute path to the source log file.</param>
    /// <param name="format">The source file format.</param>
    /// <param name="logger">The logger used for file handling diagnostics.</param>
    public ServiceLogFileReader(string filePath, Kvlclib.FileFormat format, ILogger logger,
        CancellationToken cancellationToken = default, IProgress<FileCopyProgress>? copyProgress = null)
        : this(logger)
    {
        if (!Open(filePath, format, cancellationToken, copyProgress))
        {
            throw new InvalidOperationException("Failed to open the log file.");
        }
    }

    /// <inheritdoc />
    public override bool Open(string filePath, Kvlclib.FileFormat format)
    {
        return Open(filePath, format, CancellationToken.None);
    }

    /// <summary>
    /// Opens a log file, cancellable and reporting progress for large transfers.
    /// Uses <see cref="FileHandle"/> with copy enabled so the source file remains readable after transfer.
    /// </summary>
    public bool Open(string filePath, Kvlclib.FileFormat format, CancellationToken cancellationToken,
        IProgress<FileCopyProgress>? copyProgress = null)
    {
        if (IsOpen)
        {
            throw new InvalidOperationException("A log file is already open.");
        }

        // IsOpen was false here, yet a handle may remain from an earlier open that never finished,
        // so it is released before a new one is made.
        _fileHandle?.Dispose();
        _fileHandle = null;

        // The base reader opens the path the handle gives back, which is the copy, not the path
        // the caller passed in.
        _fileHandle = new FileHandle(filePath, _logger, false, cancellationToken, copyProgress);
        var opened = base.Open(_fileHandle.FilePath, format);
        // On failure the handle is released at once, so a failed open leaves nothing behind and
        // the reader can be opened again.
        if (!opened)
        {
            _fileHandle.Dispose();
            _fileHandle = null;
        }

        return opened;
    }

    /// <inheritdoc />
    public override bool Close()
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException("No log file is open.");
        }

        // The base reader is closed before the handle is disposed, so the file is never taken away
        // while it is still open.
        var closed = base.Close();
        _fileHandle?.Dispose();
        _fileHandle = null;

        return closed;
    }


    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // The base is disposed first, so it lets go of the file before the handle does.
        base.Dispose(disposing);

        if (disposing)
        {
            _fileHandle?.Dispose();
            _fileHandle = null;
        }
    }
}
