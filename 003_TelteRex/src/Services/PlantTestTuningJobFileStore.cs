/*
 * Reads and writes tuning job data as JSON. Whole files are replaced through a temporary file, and
 * records are appended one per line, with enums as strings and property names matched without
 * regard to case.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Services
{
    internal static class PlantTestTuningJobFileStore
    {
        internal static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Compact output keeps each appended record on a single line, which the
        /// one-record-per-line format needs.
        /// </summary>
        private static readonly JsonSerializerOptions JsonLineOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
            Converters = { new JsonStringEnumConverter() }
        };

        internal static T Read<T>(string path)
        {
            var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
            // A file whose JSON deserializes to null, such as a literal null, is rejected rather
            // than returned.
            return value ?? throw new InvalidDataException($"'{path}' is empty or invalid.");
        }

        internal static void WriteAtomic<T>(string path, T value)
        {
            var fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // The temporary file sits next to the target, so the move stays within one directory
            // and readers see either the old file or the complete new one.
            var temporary = fullPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false));
                File.Move(temporary, fullPath, overwrite: true);
            }
            finally
            {
                // The temporary file only remains if writing or moving failed, so it is removed
                // and nothing is left behind.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        internal static void AppendJsonLine<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var line = JsonSerializer.Serialize(value, JsonLineOptions) + Environment.NewLine;
            // FileShare.Read lets readers follow the file while it is written but keeps other
            // writers out during the append.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(line);
            writer.Flush();
            // Flushing to disk makes each appended record durable before the method returns.
            stream.Flush(flushToDisk: true);
        }
    }
}
