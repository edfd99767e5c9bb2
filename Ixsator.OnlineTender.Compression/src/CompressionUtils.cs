/*
 * Packs a map of entry names to bytes into a ZIP archive and unpacks an archive back into such a
 * map, either on a caller's stream or through in-memory byte arrays; the caller's stream is left
 * open.
 */
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Ixsator.OnlineTender.Compression {
  public static class CompressionUtils {
    public static byte[] CreateZip(IDictionary<string, byte[]> files) {
      using (MemoryStream ms = new MemoryStream()) {
        CreateZip(files, ms);
        return ms.ToArray();
      }
    }
    public static void CreateZip(IDictionary<string, byte[]> files, Stream stream) {
      // Without IsStreamOwner set to false, disposing the ZIP stream would close the caller's
      // stream, and the byte-array overload could not then call ToArray.
      using (ZipOutputStream output = new ZipOutputStream(stream) { IsStreamOwner = false }) {
        foreach (KeyValuePair<string, byte[]> file in files) {
          ZipEntry entry = new ZipEntry(file.Key);
          output.PutNextEntry(entry);
          output.Write(file.Value, 0, file.Value.Length);
          output.CloseEntry();
        }
        // Close writes the archive's central directory, so the archive is complete only after
        // this.
        output.Close();
      }
    }
    public static IDictionary<string, byte[]> ExtractZip(Stream stream) {
      IDictionary<string, byte[]> files = new Dictionary<string, byte[]>();
      using (ZipInputStream input = new ZipInputStream(stream) { IsStreamOwner = false }) {
        ZipEntry entry;
        while ((entry = input.GetNextEntry()) != null) {
          MemoryStream output = new MemoryStream();
          byte[] buffer = new byte[4096];
          int size;
          // Read returns 0 at the end of the current entry, not at the end of the whole archive.
          while ((size = input.Read(buffer, 0, buffer.Length)) > 0) {
            output.Write(buffer, 0, size);
          }
          // If an entry name is repeated, the later entry's bytes replace the earlier ones.
          files[entry.Name] = output.ToArray();
        }
      }
      return files;
    }
    public static IDictionary<string, byte[]> ExtractZip(byte[] zipBytes) {
      using (MemoryStream stream = new MemoryStream(zipBytes)) {
        return ExtractZip(stream);
      }
    }
  }
}
