/*
 * Reads the bit field layouts and the code-to-text tables. Each .fld file becomes one list of
 * fields, keyed by its file name without extension. Each .cod file can hold several named tables,
 * and all of them go into one dictionary keyed by table name. In both formats, lines whose first
 * column starts with ';' are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QzLibraries.QzPozL1sLibrary.L1sDefinition {
  /// <summary>
  /// L1インフォメーションフィールド定義一つを管理するクラス
  /// </summary>
  public class L1sFields {
    public int StartBit = 0;            //フィールド開始ビット位置
    public int BitLength = 0;           //フィールドビット長
    public string ParamName = "";       //パラメータ名
    public string Description1 = "";    //説明文１
    public string Description2 = "";    //説明文２
    public string CodeDefinition = "";  //コード定義名

    /// <summary>
    /// For StartBit 0, BitLength 8, Description1 "X", an empty Description2 and ParamName "p", the
    /// result is "0:8 X(p)".
    /// </summary>
    public override string ToString() {
      var s = StartBit.ToString() + ":" + BitLength.ToString() + " " + Description1;
      if (Description2.Length>0) {
        s += "_" + Description2;
      }
      s += "(" + ParamName + ")";
      return s;
    }
  }

  /// <summary>
  /// 定義を読込んで、ビットレベルのフィールドを分解するクラス
  /// </summary>
  public class L1sFieldsDefinitions : List<L1sFields> {
    public string DefinitionName;

    /// <summary>
    /// 定義ファイルの読込み
    /// </summary>
    public L1sFieldsDefinitions(string FileName) {
      DefinitionName = Path.GetFileNameWithoutExtension(FileName);
      Load(FileName);
    }

    /// <summary>
    /// Each row is StartBit, BitLength, ParamName and Description1, then an optional Description2
    /// and CodeDefinition. Rows with fewer than four columns are ignored, and a non-numeric start
    /// or length makes int.Parse throw. Fields keep their file order, which the match rules rely
    /// on.
    /// </summary>
    public void Load(string FileName) {
      using (FileStream fs = new FileStream(FileName, FileMode.Open,FileAccess.Read,FileShare.ReadWrite)) {
        using(StreamReader sr = new StreamReader(fs,Encoding.GetEncoding("sjis"))) {
          while (sr.Peek() >= 0) {
            var columns = sr.ReadLine().Split(',');
            if (columns.Length <= 0) continue;
            var s = columns[0].Trim();
            if (s.Length > 0 && s[0] == ';') continue;

            if (columns.Length >= 4) {
              L1sFields f = new L1sFields();
              f.StartBit = int.Parse(columns[0]);
              f.BitLength = int.Parse(columns[1]);
              f.ParamName = columns[2].Trim();
              f.Description1 = columns[3].Trim();
              if (columns.Length >= 5) {
                f.Description2 = columns[4].Trim();
              }
              if (columns.Length >= 6) {
                f.CodeDefinition = columns[5].Trim();
              }
              Add(f);
            }
          }
        }
      }
    }
    public override string ToString() {
      return DefinitionName;
    }

  }

  /// <summary>
  /// フィールド定義名とフィールド定義の辞書
  /// </summary>
  public class L1sFieldsDefinitionsList : Dictionary<string, L1sFieldsDefinitions> {
    public L1sFieldsDefinitionsList(string DefinitionFolderPath) {
      foreach (var f in Directory.GetFiles(DefinitionFolderPath, "*.fld")) {
        Add(Path.GetFileNameWithoutExtension(f), new L1sFieldsDefinitions(f));
      }
    }
  }

  /// <summary>
  /// Holds the tables from all .cod files under one set of names, so a table name used in two files
  /// throws just as one repeated within a single file does.
  /// </summary>
  public class L1sCodeDefinitionsList : Dictionary<string, L1sCodeDefinition> {
    public L1sCodeDefinitionsList(string DefinitionFolderPath) {
      foreach (var f in Directory.GetFiles(DefinitionFolderPath, "*.cod")) {
        Load(f);
      }
    }
    /// <summary>
    /// A row whose first column is "*" opens a new table named by its second column. Following rows
    /// with an empty first column add the key and value from the second and third columns to the
    /// table opened most recently. Rows with any other first column are ignored.
    /// </summary>
    public void Load(string FileName) {
      L1sCodeDefinition c = null;
      using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
        using (StreamReader sr = new StreamReader(fs, Encoding.GetEncoding("sjis"))) {
          while(true) {
            //１行読込み
            var line = sr.ReadLine();
            if (line == null) break;
            var fields = CoreDroid.Tools.ParseCsv(line); //CSV形式で解析

            if (fields.Length<=0) continue;
            var s = fields[0].Trim();
            if (s.Length > 0 && s[0] == ';') continue;

            //定義開始検出
            if (s == "*") {
              //定義名が無いものは処理しない
              if (fields.Length < 2) continue;
              fields[1] = fields[1].Trim();
              //定義名が重複するものはエラー
              if (ContainsKey(fields[1])) {
                throw new ApplicationException("コード定義の読込みでエラーが発生しました。\n定義名 \"" + fields[1] + "\" は重複しています。");
              }
              
              //辞書を作成して登録
              c = new L1sCodeDefinition(FileName);
              Add(fields[1], c);
              continue;
            }

            //定義検出
            if (s == "") {
              //キーか値が無いものは処理しない
              if (fields.Length < 3) continue;
              //両端のスペースを除去
              fields[1] = fields[1].Trim();
              fields[2] = fields[2].Trim();
              // A row with an empty key is dropped; an empty value is kept.
              if (fields[1].Length == 0) continue;

              //定義が重複したらエラー
              if (c.ContainsKey(fields[1])) { 
                throw new ApplicationException("コード定義の読込みでエラーが発生しました。\n定義 \"" + fields[1] + "=" + fields[2] + "\" は重複しています。");
              }

              //定義を登録
              c.Add(fields[1], fields[2]);  
              continue;
            }
          }
        }
      }

    }
  } 
  /// <summary>
  /// Maps each key from the second column to the text in the third, and records the file the table
  /// came from.
  /// </summary>
  public class L1sCodeDefinition : Dictionary<string,string> {
    public string FileName;
    public L1sCodeDefinition(string FileName) {
      this.FileName = FileName;
    }
  }

}
