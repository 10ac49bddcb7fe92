/*
 * Converts a log file in a given input format into a KME50 file through the Kvlclib converter. The
 * input is first copied to a temp file unless it already sits under the temp directory. The
 * converter is then fed event by event until it returns a status other than OK, and overrun and
 * truncation details are logged if conversion stopped early. Finally the converter and any temp
 * copy made here are deleted.
 */
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.KvlcLib;
using Kvaser.Sdk;
using Microsoft.Extensions.Logging;


namespace CanKingService.Misc;

public static class LogFileConverter
{
    /// <summary>
    /// fileFormat is cast straight to Kvlclib.FileFormat, so its numeric value alone selects the
    /// input format.
    /// </summary>
    public static bool ConvertToKmeFile<T>(string outputFilename, string inputFile, LogFileFormat fileFormat, ILogger<T> logger, StringsService stringsService)
    {
        try
        {
            // Set up a converter object
            var status = Kvlclib.CreateConverter(out var converter, outputFilename, Kvlclib.FileFormat.KME50);
            if (status.HasError("CreateConverter", null, out var error))
            {
                logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", error);
                return false;
            }

            // Check if file is a temp file or a file selected by the user
            bool tempFileCreated = false;
            // A plain prefix test against the temp directory. A file already there is converted in
            // place and never deleted. Otherwise GetTempFileName creates an empty file that the
            // copy below overwrites.
            string tempFilePath = inputFile.StartsWith(Path.GetTempPath())
                ? inputFile
                : Path.GetTempFileName();

            // If file is not a temp file, create it and copy the contents.
            if (!inputFile.StartsWith(Path.GetTempPath()))
            {
                tempFileCreated = true;
                var tempFileBytes = FileSystemHelper.ReadAllBytes(inputFile);
                File.WriteAllBytes(tempFilePath, tempFileBytes);
            }

            // Set the file we want to convert
            status = Kvlclib.SetInputFile(converter, tempFilePath, (Kvlclib.FileFormat)fileFormat);
            if (status != Kvlclib.Status.OK)
            {
                logger.LogError(AppLogEvents.Error, "{ErrorDescription}", stringsService["CouldNotSetInputFile"]);
                // Only a copy made here is removed, and delete failures are swallowed so the false
                // result still reaches the caller.
                if (tempFileCreated)
                {
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch
                    {
                        // ignored
                    }
                }

                return false;
            }

            // Start the conversion
            do
            {
                // Keep calling ConvertEvent until it reaches EndOfFile
                status = Kvlclib.ConvertEvent(converter);
            }
            while (status == Kvlclib.Status.OK);

            // EOF is the only status that counts as a full conversion. TooManyDLCsChanged still
            // ends the loop early but is not logged as incomplete.
            if (status != Kvlclib.Status.EOF)
            {
                if (status != Kvlclib.Status.TooManyDLCsChanged)
                    logger.LogError(AppLogEvents.Error, "{ErrorDescription}", stringsService["FileConversionIncomplete"]);

                // Check the overrun status
                status = Kvlclib.IsOverrunActive(converter, out var isOverrunActive);
                if (status != Kvlclib.Status.OK)
                    logger.LogError(AppLogEvents.Error, "{ErrorDescription}", stringsService["CouldNotGetOverrunStatus"]);

                // A value of 1 marks an overrun; it is logged as information, not as an error.
                if (isOverrunActive == 1)
                    logger.LogInformation(AppLogEvents.Information, stringsService["DataContainedOverrun"]);

                // Check for truncated data
                status = Kvlclib.IsDataTruncated(converter, out var isDataTruncated);
                if (isDataTruncated == 1)
                    logger.LogInformation(AppLogEvents.Information, stringsService["DataTruncated"]);
            }

            // Clean up
            Kvlclib.DeleteConverter(converter);

            if (tempFileCreated)
            {
                try
                {
                    File.Delete(tempFilePath);
                }
                catch
                {
                    // ignored
                }
            }

            // Returns true even when conversion stopped before EOF; that case shows only in the
            // log.
            return true;
        }
        catch (Exception e)
        {
            // Reached by any exception, such as failing to read the input or write the temp copy.
            logger.LogError(AppLogEvents.Error, e, "Failed to read file: {error}", e.Message);
            return false;
        }
    }
}
