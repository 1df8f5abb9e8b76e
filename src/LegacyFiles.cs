/*
 * Holds fixed names and copies a file only when the source exists and the destination does not.
 */
using System.IO;
namespace FishGrazingAsImGoing;
internal static class LegacyFiles {
 internal const string PluginGuid="lanvara.FishGrazingAsImGoing";
 internal const string FilletsFileName="FishGrazingAsImGoing.Fillets.yaml";
 internal static bool CopyIfMissing(string source,string destination) {
  if(File.Exists(destination)||!File.Exists(source)) return false;
  // The full path keeps a bare file name from yielding an empty directory.
  Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!); File.Copy(source,destination,false); return true;
 }
}
