/*
 * Writes and reads .measura projects as an in-memory zip with two entries: the JSON manifest and
 * the source document bytes stored unchanged. ToBytes and FromBytes do the packing; Save and Load
 * only add whole-file reads and writes around them.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace Measura.Windows;

// Save/open `.measura` project files: a versioned zip container holding
// a manifest (pages, annotations, per-page calibration) plus the embedded,
// unchanged source document — no third-party dependency.
public static class ProjectIO
{
    public const string Extension = ".measura";
    private const string ManifestEntry = "project.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static byte[] ToBytes(ProjectManifest manifest, byte[] sourceBytes)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal has to
        // come before ToArray so the archive's directory is written into the buffer.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var stream = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal).Open())
                JsonSerializer.Serialize(stream, manifest, JsonOptions);
            // The entry name carries the source type; for example, ".pdf" gives "source.pdf".
            var sourceEntry = "source" + manifest.SourceExtension;
            using (var stream = zip.CreateEntry(sourceEntry, CompressionLevel.Optimal).Open())
                stream.Write(sourceBytes, 0, sourceBytes.Length);
        }
        return ms.ToArray();
    }

    public static (ProjectManifest manifest, byte[] sourceBytes) FromBytes(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);

        // A missing manifest entry throws InvalidDataException; bytes that are not a zip at all
        // fail earlier, in the ZipArchive constructor.
        var manifestEntry = zip.GetEntry(ManifestEntry)
            ?? throw new InvalidDataException("Not a Measura project: missing project.json.");
        ProjectManifest manifest;
        using (var stream = manifestEntry.Open())
            manifest = JsonSerializer.Deserialize<ProjectManifest>(stream, JsonOptions)
                ?? throw new InvalidDataException("Measura project manifest is empty.");

        // Takes the first entry whose name starts with "source" in any case, without checking the
        // extension; the manifest's SourceExtension records the type.
        var sourceEntry = zip.Entries.FirstOrDefault(e => e.FullName.StartsWith("source", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Measura project is missing its embedded source.");
        byte[] source;
        using (var stream = sourceEntry.Open())
        using (var copy = new MemoryStream())
        {
            // The whole entry is copied into a byte array while the archive and its stream are
            // still open.
            stream.CopyTo(copy);
            source = copy.ToArray();
        }

        return (manifest, source);
    }

    public static void Save(string path, ProjectManifest manifest, byte[] sourceBytes) =>
        File.WriteAllBytes(path, ToBytes(manifest, sourceBytes));

    public static (ProjectManifest manifest, byte[] sourceBytes) Load(string path) =>
        FromBytes(File.ReadAllBytes(path));
}
