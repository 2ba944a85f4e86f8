/*
 * Plain data classes for documents, their content versions, folder access entries, document types
 * and tags, plus a data-area record with display formatting. EDocXDocument and EDocXDocType each
 * carry a member marked Write(false), which Dapper.Contrib leaves out of inserts and updates: a
 * trash-aware display path and an input-item list. TryGetInputItem looks up that list by Id.
 * EDocXAclComparer supplies an equality that ignores Id, so two sets of access entries can be
 * compared by who holds which level.
 */
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EDocConvert.Models
{
    /// <summary>
    /// A flat record pairing a product and a data area (code, name, term, description) with a
    /// document Id and description; CompanyTerm is a string here, unlike the int in
    /// TormetoDataAreaInfo.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("ProductName = {ProductName}, CompanyCode = {CompanyCode}, CompanyName = {CompanyName}, CompanyTerm = {CompanyTerm}, CompanyDescription = {CompanyDescription}, DocumentId = {DocumentId}, Description = {Description}")]
    class EDocXLinkDocument
    {
        // 商品名
        public string ProductName { get; set; }

        // データエリアのコード
        public string CompanyCode { get; set; }

        // データエリアの名称
        public string CompanyName { get; set; }

        // データエリアの会計期
        public string CompanyTerm { get; set; }

        // データエリアの説明
        public string CompanyDescription { get; set; }

        // ドキュメントId
        public int DocumentId { get; set; }

        // 摘要
        public string Description { get; set; }
    }

    /// <summary>
    /// A data-area descriptor whose term dates are IntDate values; each Format method renders them
    /// according to CompanyKoyomi, so the same dates print differently per calendar mode.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Name = {Name}, UnitId = {UnitId}, CompanyCode = {CompanyCode}, CompanyName = {CompanyName}, CompanyTerm = {CompanyTerm}, CompanyTermStart = {CompanyTermStart}, CompanyTermEnd = {CompanyTermEnd}, CompanyKoyomi = {CompanyKoyomi}")]
    public class TormetoDataAreaInfo
    {
        // データエリア名
        public string Name { get; set; }

        // データエリアID
        public string UnitId { get; set; }
        
        // データエリアコード
        public string CompanyCode { get; set; }

        // データエリア名前
        public string CompanyName { get; set; }

        // データエリアの会計年度
        public int CompanyTerm { get; set; }

        // データエリアの会計期開始年月日
        public TORMETO.BaseFramework.IntDate CompanyTermStart { get; set; }

        // データエリアの会計期終了年月日
        public TORMETO.BaseFramework.IntDate CompanyTermEnd { get; set; }

        // カレンダモード
        public TORMETO.BaseFramework.KoyomiMode CompanyKoyomi { get; set; }

        // CompanyTermStart を表示用文字列にフォーマットする
        public string FormatTermStart(TORMETO.BaseFramework.IntDateDisplayStyle style = TORMETO.BaseFramework.IntDateDisplayStyle.Slash)
        {
            // The display style defaults to Slash, while the calendar mode always comes from
            // CompanyKoyomi rather than from the caller.
            return CompanyTermStart.ToDisplayString(CompanyKoyomi, style);
        }

        // CompanyTermEnd を表示用文字列にフォーマットする
        public string FormatTermEnd(TORMETO.BaseFramework.IntDateDisplayStyle style = TORMETO.BaseFramework.IntDateDisplayStyle.Slash)
        {
            // Mirrors FormatTermStart for the end date, so both ends of the term share one
            // calendar mode and the same style default.
            return CompanyTermEnd.ToDisplayString(CompanyKoyomi, style);
        }

        // 給与会計期表示文字列にフォーマットする
        public string FormatKyuyoTerm()
        {
            // Only Seireki and Wareki produce text; any other KoyomiMode value yields an empty
            // string rather than an exception.
            switch (CompanyKoyomi)
            {
                case TORMETO.BaseFramework.KoyomiMode.Seireki: // 西暦
                    // Example: CompanyTerm 2023 gives "2023年度".
                    return $"{CompanyTerm}年度";
                case TORMETO.BaseFramework.KoyomiMode.Wareki: // 和暦
                    // CompanyTerm is passed as the first IntDate constructor argument, followed by
                    // 1 and 1, so the Wareki formatter has a full date to render with the ggyy年度
                    // pattern.
                    return new TORMETO.BaseFramework.IntDate(CompanyTerm, 1, 1).ToWarekiString("ggyy年度");
                default:
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// ドキュメント
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id = {Id}, DocumentId = {DocumentId}, FileName = {FileName}, Length = {Length}, Version = {Version}")]
    public class EDocXContentLink
    {
        /// <summary>
        /// コンテンツリンクID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// ドキュメントID
        /// </summary>
        public int DocumentId { get; set; }

        /// <summary>
        /// コンテンツ名
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// コンテンツサイズ
        /// </summary>
        public long Length { get; set; }

        /// <summary>
        /// バージョン
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// コンテンツ作成日時
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// コンテンツ作成者
        /// </summary>
        public int CreationUserId { get; set; }

        /// <summary>
        /// ストレージ上のコンテンツへのURL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// ストレージ上のサムネイルへのURL
        /// </summary>
        public string ThumbnailUrl { get; set; }

        /// <summary>
        /// ストレージ上の署名情報へのURL
        /// </summary>
        public string SigInfoUrl { get; set; }

        /// <summary>
        /// タイムスタンプID
        /// </summary>
        public int? TimeStampId { get; set; }

        /// <summary>
        /// コンテンツ状態
        /// </summary>
        public ContentState ContentState { get; set; }

        /// <summary>
        /// 用紙規格
        /// </summary>
        public string PaperStandard { get; set; }

        /// <summary>
        /// 用紙幅
        /// </summary>
        public float PaperWidth { get; set; }

        /// <summary>
        /// 用紙高さ
        /// </summary>
        public float PaperHeight { get; set; }

        /// <summary>
        /// ハッシュ値
        /// </summary>
        public byte[] Hash { get; set; }
    }

    /// <summary>
    /// テーブル
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id = {Id}, FolderId = {FolderId}, Name = {Name}, OriginalName = {OriginalName}, FullPath = {FullPath}, LastVersion = {LastVersion}")]
    public class EDocXDocument
    {
        /// <summary>
        /// ドキュメントID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// フォルダID
        /// </summary>
        public int FolderId { get; set; }

        /// <summary>
        /// ドキュメント名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 元ドキュメント名
        /// </summary>
        public string OriginalName { get; set; }

        /// <summary>
        /// フルパス
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// フルパス表示
        /// </summary>
        [Write(false)]
        public string DisplayFullpath
        {
            // A document that is not trashed shows its stored FullPath unchanged; otherwise a
            // rewritten copy is returned, and FullPath itself is never modified.
            get
            {
                if (!Trashed) return FullPath;
                // When Trashed is true, FullPath must be non-null, because Split is called on it
                // directly.
                var values = FullPath.Split('/');
                if (values.Length > 0) values[0] = "ごみ箱";
                // With two or more segments, the first becomes the trash label and the last
                // becomes OriginalName. Example: "Root/Invoices/doc_1" with OriginalName "a.pdf"
                // shows as "ごみ箱/Invoices/a.pdf". A single-segment path becomes just the trash
                // label.
                if (values.Length > 1) values[values.Length - 1] = OriginalName;
                return string.Join("/", values);
            }
        }

        /// <summary>
        /// ドキュメントタイプID
        /// </summary>
        public int DocTypeId { get; set; }

        /// <summary>
        /// 最終バージョン
        /// </summary>
        public int LastVersion { get; set; }

        /// <summary>
        /// ドキュメント作成者
        /// </summary>
        public int CreationUserId { get; set; }

        /// <summary>
        /// ドキュメント作成日時
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// ドキュメント最終更新者
        /// </summary>
        public int LastModifyUserId { get; set; }

        /// <summary>
        /// ドキュメント最終更新日時
        /// </summary>
        public DateTime LastModifyTime { get; set; }

        /// <summary>
        /// ドキュメントごみ箱
        /// </summary>
        public bool Trashed { get; set; }

        /// <summary>
        /// ドキュメントコメント
        /// </summary>
        public string Comment { get; set; }
    }

    /// <summary>
    /// アクセス権
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id = {Id}, FolderId = {FolderId}, UserOrGroupType = {UserOrGroupType}, UserOrGroupId = {UserOrGroupId}, Name = {Name}, Level = {Level}")]
    public class EDocXAcl
    {
        /// <summary>
        /// アクセス権ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// フォルダID
        /// </summary>
        public int FolderId { get; set; }

        /// <summary>
        /// アクセス対象タイプ
        /// </summary>
        public UserOrGroupType UserOrGroupType { get; set; }

        /// <summary>
        /// アクセス対象タイプのID
        /// </summary>
        public int UserOrGroupId { get; set; }

        /// <summary>
        /// アクセス対象タイプの名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// アクセスレベル
        /// </summary>
        public AccessControlLevel Level { get; set; }
    }

    /// <summary>
    /// アクセス権の差分をとるための比較用クラス
    /// </summary>
    public static class EDocXAclComparer
    {
        /// <summary>
        /// IDなしEqualityComparer
        /// </summary>
        public static IEqualityComparer<EDocXAcl> WidthoutId { get; } = new WidthoutIdEqualityComparer();

        /// <summary>
        /// IDなし比較クラス
        /// </summary>
        private class WidthoutIdEqualityComparer : IEqualityComparer<EDocXAcl>
        {
            /// <summary>
            /// Entries are equal when type, user-or-group Id and level all match; Id, FolderId and
            /// Name are ignored. With the null-conditional reads, two nulls compare equal, while a
            /// null against a real entry compares unequal, because the lifted comparison sees null
            /// versus a value.
            /// </summary>
            public bool Equals(EDocXAcl x, EDocXAcl y)
            {
                if (x?.UserOrGroupType != y?.UserOrGroupType) return false;
                if (x?.UserOrGroupId != y?.UserOrGroupId) return false;
                if (x?.Level != y?.Level) return false;
                return true;
            }
            public int GetHashCode(EDocXAcl obj)
            {
                // Hashes exactly the three fields that Equals compares, using an anonymous type's
                // value-based hash, so equal entries fall into the same bucket for Except,
                // Distinct or a HashSet. A null entry hashes as three nulls instead of throwing.
                return new { a = obj?.UserOrGroupType, b = obj?.UserOrGroupId, c = obj?.Level }.GetHashCode();
            }
        }
    }

    /// <summary>
    /// ドキュメントタイプ
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id = {Id}, Code = {Code}, Name = {Name}")]
    public class EDocXDocType
    {
        /// <summary>
        /// May stay null; the InputItems getter substitutes an empty array, so readers and
        /// TryGetInputItem never see null.
        /// </summary>
        private EDocXInputItem[] m_InputItems;

        /// <summary>
        /// ドキュメントタイプID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// ドキュメントタイプコード
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// ドキュメントタイプ名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 入力項目一覧
        /// </summary>
        [Write(false)]
        public EDocXInputItem[] InputItems { get => m_InputItems ?? Array.Empty<EDocXInputItem>(); set => m_InputItems = value; }

        /// <summary>
        /// 入力項目を抜き出すメソッド
        /// </summary>
        /// <param name="inputItemId"></param>
        /// <param name="inputItem"></param>
        /// <returns></returns>
        public bool TryGetInputItem(int inputItemId, out EDocXInputItem inputItem)
        {
            // A linear scan by Id: when Ids repeat, the first match wins, and an unknown Id leaves
            // the out value null and returns false.
            inputItem = InputItems.FirstOrDefault(item => item.Id == inputItemId);
            return inputItem != null;
        }
    }

    /// <summary>
    /// ドキュメントタグ
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("DocumentId = {DocumentId}, OrderNo　= {OrderNo}, InputItemId = {InputItemId}, Value = {Value}")]
    public class EDocXDocumenTag
    {
        /// <summary>
        /// ドキュメントID
        /// </summary>
        public int DocumentId { get; set; }

        /// <summary>
        /// 順序
        /// </summary>
        public int OrderNo { get; set; }

        /// <summary>
        /// 入力項目ID
        /// </summary>
        public int InputItemId { get; set; }

        /// <summary>
        /// 値
        /// </summary>
        public string Value { get; set; }
    }
}
