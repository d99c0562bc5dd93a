/*
 * Loads announcement texts: every .anc file is read whole as one string and stored under its file
 * name without extension.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QzLibraries.QzPozL1sLibrary.L1sDefinition {
  public class L1sAnnounceDefiniton {
    public string AnnouceMessage { get; private set; } = "";
    public L1sAnnounceDefiniton(string FileName) {
      this.Load(FileName);
    }

    public void Load(string FileName) {
      using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
        using (StreamReader sr = new StreamReader(fs, Encoding.GetEncoding("sjis"))) {
          // The entire file, line breaks included, becomes the message; nothing is parsed or
          // skipped.
          this.AnnouceMessage = sr.ReadToEnd();
        }
      }
    }
  }
  public class L1sAnnouceDefinitionList : Dictionary<string ,L1sAnnounceDefiniton> {
    public L1sAnnouceDefinitionList(string DefinitionFolderPath) {
      foreach (var file in Directory.GetFiles(DefinitionFolderPath, "*.anc")) {
        this.Add(Path.GetFileNameWithoutExtension(file),new L1sAnnounceDefiniton(file));
      }
    }
  }
}
