/*
 * Prepares the definition folder and loads every definition set from it. Initialize first copies
 * the embedded .cod, .asn, .fld and .anc resources into the folder. It then builds the field
 * layouts, match rules, code tables and announcement texts from the files found there.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace QzLibraries.QzPozL1sLibrary.L1sDefinition {
  using CoreDroid;
  /// <summary>
  /// L1S定義を管理するクラス
  /// </summary>
  public class L1sDefinitionManager {
    public L1sFieldsDefinitionsList FieldDefinitions;
    public L1sMatchDefinitionList MatchDefinitions;
    public L1sCodeDefinitionsList CodeDefinitions;
    public L1sAnnouceDefinitionList AnnouceDefinitions;

    /// <summary>
    /// The order matters: the match rules look up field layouts through this manager, so
    /// FieldDefinitions must be loaded before MatchDefinitions.
    /// </summary>
    public void Initialize(string ConfigPath) {
      ExtractResources(ConfigPath);
      FieldDefinitions = new L1sFieldsDefinitionsList(ConfigPath);
      MatchDefinitions = new L1sMatchDefinitionList(ConfigPath,this);
      CodeDefinitions = new L1sCodeDefinitionsList(ConfigPath);
      AnnouceDefinitions = new L1sAnnouceDefinitionList(ConfigPath);
    }

    private void ExtractResources(string ConfigPath) {
      Directory.CreateDirectory(ConfigPath);
      string[] ext = { ".cod", ".asn", ".fld", ".anc" };
      var resources = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
      foreach (var fileName in resources) {
        var ex = Path.GetExtension(fileName).ToLower();
        bool f = false;
        foreach (var a in ext) {
          if (a==ex) {
            f = true;
            break;
          }
        }
        if (f) {
          var name = Path.GetFileNameWithoutExtension(fileName);
          // For a resource named "A.B.foo.fld" the extension is dropped and only the text after
          // the last dot is kept, giving "foo.fld"; a name with no remaining dot is skipped.
          var i = name.LastIndexOf('.');
          if (i != -1) {
            name = name.Substring(i + 1) + ex;
            var outName = Path.Combine(ConfigPath, name);
            // An existing file is never overwritten, so a file already in the folder is the one
            // that gets loaded.
            if (! File.Exists(outName)) {
              using (Stream inStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName)) {
                using (Stream outStream = new FileStream(outName, FileMode.Create, FileAccess.Write, FileShare.Read)) {
                  inStream.CopyTo(outStream);
                }
              }
            }
          }
        }
      }
    }

    public int OffsetHourFromUtc = 9;

  }
}
