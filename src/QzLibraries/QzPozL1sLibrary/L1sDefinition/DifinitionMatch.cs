/*
 * Picks the field layout that fits a received message by comparing the message's leading bits with
 * rules read from .asn files. Each rule row names a layout and lists expected values for its
 * fields in order. The constructor turns these into a byte mask and expected bytes, laid out most
 * significant bit first. GetFieldsDefinitionName then returns the layout of the first rule whose
 * masked bytes agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace QzLibraries.QzPozL1sLibrary.L1sDefinition {
  /// <summary>
  /// 照合設定を管理するクラス
  /// </summary>
  public class L1sMatchDefinition {
    public string FileName;
    public uint?[] MatchFieldValues;
    public byte[] BitMask;
    public byte[] MatchValue;

    /// <summary>
    /// フィールド定義名
    /// </summary>
    public L1sFieldsDefinitions FieldsDefinitions;

    /// <summary>
    /// Values correspond to Fields by position, and the fields are packed one after another from
    /// bit 0 using BitLength; StartBit is not consulted.
    /// </summary>
    public L1sMatchDefinition(string FileName,L1sFieldsDefinitions Fields, uint?[] Values) { 
      #region "定義ファイルから設定を作成"
      FieldsDefinitions = Fields;
      this.FileName = FileName;

      MatchFieldValues = Values;
      List<byte> bitmask = new List<byte>();
      List<byte> matchvalue = new List<byte>();

      int fieldEndPos; //照合設定の終わりのフィールドの位置
      // Trailing blank values are trimmed, so the mask ends after the last field given; if every
      // value is blank, the mask is empty and the rule matches any message.
      for (fieldEndPos = Values.Length - 1; fieldEndPos >= 0; fieldEndPos--) { 
        if (Values[fieldEndPos].HasValue) break;
      }
      fieldEndPos++;

      //フィールドのビットマップを作る.値が無いフィールドは照合しないようにする。
      for (int i = 0; i < fieldEndPos; i++) {
        int bitLen = Fields[i].BitLength;
        var a = 1 << (bitLen - 1);
        //照合するフィールドが無い場合は全部照合しないようにする
        if (! Values[i].HasValue) {
          for (int j = 0; j < bitLen; j++) {
            bitmask.Add((byte)0);
            matchvalue.Add((byte)0);
          }
        } else {
          //照合するフィールドの照合には全部ビットを立てる
          for (int j = 0; j < bitLen; j++) {
            bitmask.Add((byte)1);
            // Only the low bitLen bits of a value are used. Example: lengths 8 and 6 with values
            // {blank, 5} give eight unmasked bits, then mask bits 111111 and value bits 000101.
            matchvalue.Add((byte)((Values[i] & (a >> j)) > 0 ? 1 : 0));
          }
        }
      }
      #endregion

      #region "照合設定の作成"
      //ビットの数
      int bitCount = bitmask.Count;

      //バイト数
      int byteCount = bitmask.Count / 8+ (bitmask.Count % 8 >0 ? 1 :0);

      //照合設定領域（bitmask領域）とその値(BitMatch領域）を作成
      this.BitMask = new byte[byteCount];
      this.MatchValue = new byte[byteCount];
      for (int i = 0; i < byteCount; i++) {
        this.BitMask[i] = 0;
        this.MatchValue[i] = 0;
      }
      // Continuing the example, 14 bits take two bytes: BitMask {0x00, 0xFC} and MatchValue {0x00,
      // 0x14}.
      for (int i = 0; i < bitCount; i++) {
        int bytePos = i / 8;
        int bitPos = i % 8;

        //照合する設定
        this.BitMask[bytePos] |= (byte)(bitmask[i] != 0 ? 0x80 >> bitPos : 0);
        this.MatchValue[bytePos] |= (byte)(matchvalue[i] != 0 ? 0x80 >> bitPos : 0);
      }
      #endregion
    }

    /// <summary>
    /// A message shorter than the mask never matches; bytes beyond the mask are ignored.
    /// </summary>
    public bool IsMatch(byte[] Message) {
      if (Message.Length < this.BitMask.Length) return false;
      for (int a = 0; a < this.BitMask.Length; a++) {
        if ((Message[a] & this.BitMask[a]) != this.MatchValue[a]) return false;
      }
      return true;
    }
  }

  /// <summary>
  /// フィールド定義名と照合定義のリスト
  /// </summary>
  public class L1sMatchDefinitionList : List<L1sMatchDefinition> {
    private L1sDefinitionManager Definitions;

    /// <summary>
    /// 定義ファイルを指定したフォルダーから読込む
    /// </summary>
    /// <param name="DefinitionFolderPath"></param>
    public L1sMatchDefinitionList(string DefinitionFolderPath, L1sDefinitionManager Definitions) {
      this.Definitions = Definitions;
      foreach (string f in Directory.GetFiles(DefinitionFolderPath, "*.asn")) {
        Load(f);
      }
    }
    public void Load(string FileName) {
      using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
        using (StreamReader sr = new StreamReader(fs, Encoding.GetEncoding("sjis"))) {
          //行内容を一行ずつ検出していく
          while (sr.Peek() >= 0) {
            var columns = sr.ReadLine().Split(','); //カンマで分割

            //列がない時は処理しない
            if (columns.Length <= 0) continue;
            //コメントは処理しない
            var s = columns[0].Trim();
            if (s.Length > 0 && s[0] == ';') continue;

            if (columns.Length >= 2) {
              //照合するフィールド名を取得する
              var s1 = columns[0].Trim();
              // The first column must name an already loaded .fld layout, otherwise loading stops
              // with an exception. Later columns are values: a blank one means that field is not
              // compared, and a non-numeric one makes uint.Parse throw.
              if (! Definitions.FieldDefinitions.ContainsKey(s1)) {
                throw new ApplicationException("対応するフィールド定義の照合キーの読み込みにおいて、\"" + s1 + "\" が見つかりません。");
              }
              var flds = Definitions.FieldDefinitions[s1];
              var lst = new List<uint?>();
              for (int i = 1; i < columns.Length; i++) {
                s = columns[i].Trim();
                if (s.Length == 0) {
                  lst.Add(null);
                } else {
                  lst.Add(uint.Parse(s));
                }
              }
              Add(new L1sMatchDefinition(FileName, flds, lst.ToArray()));
            }
          }
        }
      }
    }

    /// <summary>
    /// メッセージのフィールドを照合してフィールド定義名を得る
    /// </summary>
    /// <param name="Message"></param>
    /// <returns></returns>
    public L1sFieldsDefinitions GetFieldsDefinitionName(byte[] Message) {
      // Rules are tried in the file order returned by Directory.GetFiles, then in line order, so
      // an earlier, broader rule hides later ones; null means no rule matched.
      foreach (L1sMatchDefinition d in this) {
        if (d.IsMatch(Message)) {
          return d.FieldsDefinitions;
        }
      }
      return null;
    }
  }
}
