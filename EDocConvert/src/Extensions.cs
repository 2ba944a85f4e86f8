/*
 * Gathers extension helpers used across the tool: lazy depth-first walks of WPF logical and visual
 * trees, Interlocked wrappers for shared 64-bit counters, IDataReader readers, a SqlBulkCopy
 * upload, CsvHelper and JSON error text, and small string, URL and time formatters. Several
 * helpers build on others, as FindDefaultButton filters FlattenLogicalTree and
 * FocusListViewItemAsync searches FlattenVisualTree. The only shared state is one compiled
 * name-splitting regex, which is only read. Methods written with yield return run nothing, not
 * even their null checks, until the caller starts enumerating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TORMETO.Hub.EDoc.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using TORMETO.Hub;
using TORMETO.Hub.Core;
using TORMETO.Hub.EDoc;
using TORMETO.Hub.Models;

namespace EDocConvert
{
    /// <summary>
    /// 独自拡張メソッド集です。
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// 氏名を姓と名に分割する正規表現。
        /// </summary>
        private static readonly Regex rxSplitName = new Regex(@"^(?<family>[^\s]+)(?<given>.*)", RegexOptions.Compiled);

        /// <summary>
        /// コレクションの末尾に要素のコレクションを追加します。
        /// </summary>
        /// <typeparam name="T">要素の型。</typeparam>
        /// <param name="collection">対象のコレクション。</param>
        /// <param name="items">追加する要素。</param>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            // A null target throws, but a null items sequence is a no-op, so callers can pass
            // optional results straight through.
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));

            if (items == null)
                return;

            // Items go in one at a time through ICollection.Add, so the concrete collection's own
            // per-item behaviour, such as a set ignoring duplicates, applies to each.
            foreach (var item in items)
                collection.Add(item);
        }

        /// <summary>
        /// 子要素を深度で展開するシーケンスを返します。
        /// </summary>
        /// <param name="parent">基点。</param>
        /// <returns>子要素を深度で展開するシーケンス。</returns>
        public static IEnumerable<DependencyObject> FlattenLogicalTree(this DependencyObject parent)
        {
            // Because this is an iterator, the check fires on the first MoveNext rather than when
            // FlattenLogicalTree is called.
            if (parent == null)
                throw new ArgumentNullException(nameof(parent));

            // Logical children can be plain content such as strings; the as-cast below drops
            // those. The walk is pre-order, so each child is yielded before its own descendants
            // and before its next sibling.
            foreach (var childObject in LogicalTreeHelper.GetChildren(parent))
            {
                var child = childObject as DependencyObject;
                if (child != null)
                {
                    yield return child;

                    foreach (var item in child.FlattenLogicalTree())
                        yield return item;
                }
            }
        }

        /// <summary>
        /// 親要素を順にたどるシーケンスを返します。
        /// </summary>
        /// <param name="obj">基点。</param>
        /// <returns>親要素を順にたどるシーケンス。</returns>
        public static IEnumerable<DependencyObject> EnumerateLogicalAncestor(this DependencyObject obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            // Climbs with VisualTreeHelper.GetParent until it returns null, yielding each parent
            // nearest first; the start object itself is never yielded.
            while ((obj = VisualTreeHelper.GetParent(obj)) != null)
                yield return obj;
        }

        /// <summary>
        /// 子要素を深度で展開するシーケンスを返します。
        /// </summary>
        /// <param name="parent">基点。</param>
        /// <returns>子要素を深度で展開するシーケンス。</returns>
        public static IEnumerable<DependencyObject> FlattenVisualTree(this DependencyObject parent)
        {
            if (parent == null)
                throw new ArgumentNullException(nameof(parent));

            // Pre-order by child index: a child and then its whole subtree are yielded before
            // index i + 1 is visited.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                yield return child;
                foreach (var item in child.FlattenVisualTree())
                    yield return item;
            }
        }

        /// <summary>
        /// ページ内の IsDefault プロパティが true に設定された最初のボタンを取得します。
        /// </summary>
        /// <param name="page">対象ページ。</param>
        /// <returns>ページ内の IsDefault プロパティが true に設定された最初のボタン。</returns>
        public static Button FindDefaultButton(this Page page)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));

            // Only the logical tree is searched, so template parts are not examined; null comes
            // back when no button has IsDefault set, and the first in pre-order wins when several
            // do.
            return page.FlattenLogicalTree()
                .Where(obj => obj is Button btn && btn.IsDefault)
                .Select(obj => obj as Button)
                .FirstOrDefault();

        }

        /// <summary>
        /// 行と列で形成される CsvHelper の例外情報の文字列を返します。
        /// </summary>
        /// <param name="ex">CsvHelper の例外情報。</param>
        /// <returns>行と列で形成される CsvHelper の例外情報の文字列。</returns>
        public static string RowInfo(this CsvHelper.CsvHelperException ex)
        {
            // Row is nullable because Context or Parser may be absent; a missing or negative row
            // gives an empty suffix, otherwise row 12 yields " (12行目)" with a leading space for
            // appending to a message.
            var row = ex.Context?.Parser?.Row;
            if (row == null || row < 0)
                return string.Empty;

            return $" ({ex.Context?.Parser.Row}行目)";
        }

        /// <summary>
        /// 親要素から派生した、特定の型の子孫要素 FrameworkElement を深さ優先検索で取得します。
        /// </summary>
        /// <param name="parentElement">親要素。</param>
        /// <returns>親要素から派生した、特定の型の子孫要素 FrameworkElement。</returns>
        public static IEnumerable<FrameworkElement> FindChildren(this DependencyObject parentElement)
        {
            // There is no null check here, and children that are not FrameworkElement are left out
            // of the output but still descended into, so FrameworkElements beneath them are found.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parentElement); ++i)
            {
                var child = VisualTreeHelper.GetChild(parentElement, i);

                if (child is FrameworkElement findChild)
                    yield return findChild;

                foreach (var item in FindChildren(child))
                    yield return item;
            }
        }

        /// <summary>
        /// 基点となるコレクションの子コレクションをフラットにします。
        /// </summary>
        /// <typeparam name="T">コレクションの要素の型。</typeparam>
        /// <param name="collection">コレクション。</param>
        /// <param name="childSelector">子コレクションを取得するラムダ式。</param>
        /// <returns>基点となるコレクションの子コレクションをフラットにしたコレクション。</returns>
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> collection, Func<T, IEnumerable<T>> childSelector)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));

            if (childSelector == null)
                throw new ArgumentNullException(nameof(childSelector));

            // Pre-order: each item precedes its descendants. childSelector must return a sequence,
            // not null, because the recursive call throws ArgumentNullException for a null
            // collection when enumerated; the child graph must be acyclic, since nothing tracks
            // visited items.
            foreach (var item in collection)
            {
                yield return item;

                foreach (var child in childSelector(item).Flatten(childSelector))
                    yield return child;
            }
        }

        /// <summary>
        /// 基点となる辞書内のキーを指定して値を取得し、存在しない場合は既定値を返します。
        /// </summary>
        /// <typeparam name="TKey">キーの型。</typeparam>
        /// <typeparam name="TValue">値の型。</typeparam>
        /// <param name="dic">辞書。</param>
        /// <param name="key">キー。</param>
        /// <param name="defaultValue">存在しない場合の既定値。</param>
        /// <returns>指定したキーを持っていた場合は値、存在しない場合は既定値。</returns>
        public static TValue ValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key, TValue defaultValue = default(TValue))
        {
            TValue value;

            // A missing key returns defaultValue, which is default(TValue) unless given, so a
            // stored value equal to it looks the same as absence.
            if (dic.TryGetValue(key, out value) == false)
                return defaultValue;

            return value;
        }

        /// <summary>
        /// 基点となる値が true の場合にアクションを実行します。
        /// </summary>
        /// <param name="value">値。</param>
        /// <param name="action">アクション。</param>
        public static void IfTrue(this bool value, Action action)
        {
            // action is invoked, and so only needs to be non-null, when value is true.
            if (value)
                action();
        }

        /// <summary>
        /// 氏名を姓名に分割します。
        /// </summary>
        /// <param name="fullName">対象の氏名。</param>
        /// <returns>[0]=姓、[1]=名が格納された 2 つの要素の配列。</returns>
        public static string[] SplitFullName(this string fullName)
        {
            // The first run of non-whitespace becomes the family name and the rest the given name,
            // each trimmed: "山田 太郎" gives ["山田", "太郎"], "山田太郎" gives ["山田太郎", ""], and null or
            // blank input fails to match, whose empty groups give ["", ""].
            var match = rxSplitName.Match(fullName?.Trim() ?? string.Empty);
            return new[] { match.Groups["family"].Value.Trim(), match.Groups["given"].Value.Trim() };
        }

        /// <summary>
        /// value を 64 ビット整数として atomic 操作でアトミックに読み取ります。
        /// </summary>
        /// <param name="value">読み取る値。</param>
        /// <returns>value の値。</returns>
        public static long ReadSafe(this ref long value)
        {
            // Interlocked.Read keeps a 64-bit read from tearing in 32-bit processes, where a plain
            // long load takes two operations; the ref receiver lets callers write
            // field.ReadSafe().
            return Interlocked.Read(ref value);
        }

        /// <summary>
        /// value をアトミックにインクリメントします。
        /// </summary>
        /// <param name="value">インクリメントする値。</param>
        /// <returns>インクリメントした結果。</returns>
        public static long IncrementSafe(this ref long value)
        {
            // Returns the value after incrementing, so a field holding 4 becomes 5 and 5 is
            // returned.
            return Interlocked.Increment(ref value);
        }

        /// <summary>
        /// value をアトミックにデクリメントします。
        /// </summary>
        /// <param name="value">デクリメントする値。</param>
        /// <returns>デクリメントした結果。</returns>
        public static long DecrementSafe(this ref long value)
        {
            // Returns the decremented value, so a caller can test for reaching zero without a
            // second read.
            return Interlocked.Decrement(ref value);
        }

        /// <summary>
        /// add を value に 64 ビット整数として atomic 操作でアトミックに追加し、合計を格納します。
        /// </summary>
        /// <param name="value">加算先の値。</param>
        /// <param name="add">追加する値。</param>
        /// <returns>加算後の値。</returns>
        public static long AddSafe(this ref long value, long add)
        {
            // Returns the new sum; a negative add subtracts, and overflow wraps around instead of
            // throwing.
            return Interlocked.Add(ref value, add);
        }

        /// <summary>
        /// value をアトミックに newValue に置き換えます。
        /// </summary>
        /// <param name="value">置き換える値。</param>
        /// <param name="newValue">新しい値。</param>
        /// <returns>元の値。</returns>
        public static long ExchangeSafe(this ref long value, long newValue)
        {
            // Unlike the other wrappers this returns the previous value: exchanging 7 into a field
            // holding 3 returns 3.
            return Interlocked.Exchange(ref value, newValue);
        }

        /// <summary>
        /// データソースのデータを指定された接続を使用して、宛先テーブルに効率的に一括でコピーします。
        /// </summary>
        /// <typeparam name="T">IEnumerable の型。</typeparam>
        /// <param name="conn">SqlConnection。</param>
        /// <param name="source">データの一括コピー操作に使用されるデータソース。</param>
        /// <param name="tableName">宛先テーブル名。</param>
        /// <param name="columnNames">DataTable に作成される列名。</param>
        /// <param name="rowSetter">DataTable へレコードを追加するセッター。</param>
        public static async Task BulkInsertAsync<T>(this SqlConnection conn, IEnumerable<T> source, string tableName, IEnumerable<string> columnNames, Action<DataRow, T> rowSetter)
        {
            // Every argument is checked before any row is built or the server is contacted.
            if (conn == null)
                throw new ArgumentNullException(nameof(conn));
            if (string.IsNullOrEmpty(tableName))
                throw new ArgumentException($"{nameof(tableName)} を NULL または空にすることはできません。", nameof(tableName));
            if (columnNames == null)
                throw new ArgumentNullException(nameof(columnNames));

            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (rowSetter == null)
                throw new ArgumentNullException(nameof(rowSetter));

            // Columns added by name alone are typed as string, and the whole source is held in
            // this table in memory before a single bulk write.
            var dt = new DataTable();
            foreach (var name in columnNames)
                dt.Columns.Add(name);

            // rowSetter fills each new row in place and must address it by the names given in
            // columnNames or by index.
            foreach (var src in source)
            {
                var row = dt.NewRow();
                rowSetter(row, src);
                dt.Rows.Add(row);
            }

            // With no ColumnMappings, SqlBulkCopy matches columns by ordinal, so columnNames must
            // follow the destination table's column order; conn must already be open.
            using (var bcp = new SqlBulkCopy(conn))
            {
                bcp.DestinationTableName = tableName;

                // ConfigureAwait(false) lets the rest of the method, including disposal of the
                // bulk copy, run off the caller's synchronization context.
                await bcp.WriteToServerAsync(dt).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 権限レベルの日本語表記を取得します。
        /// </summary>
        /// <param name="level">権限レベル。</param>
        /// <returns>権限レベルの日本語表記。</returns>
        public static string Name(this AccessLevelType level)
        {
            // Values other than these five members fall through to the "(不明)" label.
            if (level == AccessLevelType.owner)
                return "所有者";

            if (level == AccessLevelType.editor)
                return "編集者";

            if (level == AccessLevelType.reader)
                return "読者";

            if (level == AccessLevelType.previewer)
                return "プレビュー";

            if (level == AccessLevelType.deny)
                return "拒否";

            return "(不明)";
        }

        /// <summary>
        /// TORMETO.BaseFramework.CryptManager.DecryptTripleDES メソッドをリフレクションで呼び出し、 encrypted を復号化します。
        /// </summary>
        /// <param name="encrypted">暗号化された パスワード文字列。</param>
        /// <returns>復号化された パスワード文字列。</returns>
        public static string CryptManager_DecryptTripleDES(this string encrypted)
        {
            // The type is found by name in the assembly that defines Tool, and its static
            // DecryptTripleDES(string, string) overload is invoked by reflection with null as the
            // second argument; a result that is not a string comes back as null.
            var method = typeof(TORMETO.BaseFramework.Tool).Assembly.GetType("TORMETO.BaseFramework.CryptManager")
                .GetMethod("DecryptTripleDES", new[] { typeof(string), typeof(string) });
            var param = new string[] { encrypted, null };
            return method.Invoke(null, param) as string;
        }

        /// <summary>
        /// 指定した index の列の値を取得します。列が DB NULL の場合は null を返し、返却する文字列の末尾に空白がある場合は削除します。
        /// </summary>
        /// <param name="reader">DataReader。</param>
        /// <param name="index">列の索引。</param>
        /// <returns>指定した index の列の値、または Null。</returns>
        public static string GetStringTrimEnd(this IDataReader reader, int index)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            // DB NULL maps to null, not an empty string; otherwise trailing whitespace is cut, so
            // "abc   " becomes "abc".
            if (reader.IsDBNull(index))
                return null;

            return reader.GetString(index)?.TrimEnd();
        }

        /// <summary>
        /// 指定した index の列の値を列挙体に変換して取得します。列が DB NULL または enum の範囲外の場合は defaultValue を返します。
        /// </summary>
        /// <typeparam name="TEnum">列挙型。</typeparam>
        /// <param name="reader">DataReader。</param>
        /// <param name="index">列の索引。</param>
        /// <param name="defaultValue">指定した index の列の値列挙体に変換できない場合に返される既定値。</param>
        /// <returns>指定した index の列の値列挙体に変換した値。または 既定値。</returns>
        public static TEnum GetEnum<TEnum>(this IDataReader reader, int index, TEnum defaultValue = default(TEnum)) where TEnum : struct
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            if (reader.IsDBNull(index))
                return defaultValue;

            // The value is converted to Int32 first, so any numeric column type works; a number
            // with no named member, such as 9 for an enum defining 0 to 3, yields defaultValue.
            var value = Convert.ToInt32(reader.GetValue(index));
            if (Enum.IsDefined(typeof(TEnum), value) == false)
                return defaultValue;

            return (TEnum)Enum.ToObject(typeof(TEnum), value);
        }

        /// <summary>
        /// 指定した index の列のバイト配列またはバイナリストリームを取得して、その結果を byte[] として返します。列が DB NULL の場合は 長さ 0 の byte[] を返し、 maxLength を超える場合は例外を発生させます。
        /// </summary>
        /// <remarks>
        /// このメソッドはチャンクで読み取り、長さを検証します。
        /// </remarks>
        /// <param name="reader">DataReader。</param>
        /// <param name="index">列の索引。</param>
        /// <param name="maxLength">最大容量。</param>
        /// <returns>指定した index の列のバイト配列。</returns>
        public static byte[] GetBytes(this IDataReader reader, int index, int maxLength)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            // DB NULL gives an empty array, never null.
            if (reader.IsDBNull(index))
                return new byte[0];

            using (var stream = new System.IO.MemoryStream())
            {
                var read = 0;
                var buff = new byte[1024 * 512]; // 512 KB

                // stream.Length doubles as the field offset, so each call continues where the last
                // chunk ended; the loop stops when GetBytes reports zero bytes read.
                while ((read = (int)reader.GetBytes(index, stream.Length, buff, 0, buff.Length)) > 0)
                {
                    stream.Write(buff, 0, read);

                    // The limit is checked after each 512 KB chunk, so up to one chunk past
                    // maxLength is buffered before throwing: with maxLength 600,000, a 1 MB field
                    // passes the first chunk of 524,288 bytes and throws at 1,048,576.
                    if (stream.Length > maxLength)
                        throw new InvalidOperationException("バイトストリームフィールドは大きすぎます。");
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// 指定した文字列が、指定したオブジェクトと等しいかどうかを判断します。(大文字、小文字は無視する)
        /// </summary>
        /// <param name="value">このインスタンスと比較する文字列。</param>
        /// <param name="obj">value と比較するオブジェクト。</param>
        /// <returns>value パラメーターの値が、現在の文字列と等しい場合は true。それ以外の場合は false。</returns>
        public static bool EqualsOrdinalIgnoreCase(this string value, string obj)
        {
            // Compares ordinally, ignoring case, with no culture rules; obj may be null, giving
            // false, but value must not be.
            return value.Equals(obj, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// リストビューアの項目にフォーカスを設定します。
        /// </summary>
        /// <param name="listView">対象のリストビューア。</param>
        public static async Task FocusListViewItemAsync(this ListView listView)
        {
            // Queued at ApplicationIdle so layout and item container generation can finish first;
            // the await completes after the focus attempt has run, which does nothing if no
            // ListViewItem exists yet.
            await listView?.Dispatcher.BeginInvoke(new Action(() =>
            {
                (listView.FlattenVisualTree().FirstOrDefault(obj => obj is ListViewItem) as ListViewItem)?.Focus();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// 対象の文字列から特定のクエリ文字列を取り除きます。
        /// </summary>
        /// <param name="url">対象の文字列。</param>
        /// <param name="name">取り除くクエリ文字列。</param>
        /// <returns>特定のクエリ文字列を取り除いた文字列。</returns>
        public static string RemoveQuery(this string url, string name)
        {
            // Relative or unparsable strings are returned untouched.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) == false)
                return url;

            // Splits scheme and host, path, and an optional query that also keeps any fragment
            // after it; an absolute URI whose scheme is not http or https fails this match and is
            // returned as is.
            var match = Regex.Match(
                url,
                @"^(?<siteurl>https?://[^/]+)(?<path>.*?)(?<query>\?.*)?$",
                RegexOptions.IgnoreCase |
                RegexOptions.Compiled);

            if (!match.Success)
                return url;

            var siteUrl = match.Groups["siteurl"].Value;
            var path = match.Groups["path"].Value;
            var query = match.Groups["query"].Value;

            var nc = System.Web.HttpUtility.ParseQueryString(query);
            nc.Remove(name);
            query = nc.ToString();

            var result = siteUrl + path;
            if (!string.IsNullOrEmpty(query))
                result += "?" + query;

            return result;
        }

        /// <summary>
        /// 時間を短い文字列表現に変換します。
        /// </summary>
        /// <param name="value">System.TimeSpan オブジェクト。</param>
        /// <returns>value の書式設定された文字列表現。</returns>
        public static string ToShortString(this TimeSpan value)
        {
            // TotalHours, not Hours, is used so whole days fold into the hour field: 45 min 7 s
            // gives "45:07", 1 h 2 min 3 s gives "01:02:03" and 26 h gives "26:00:00".
            if ((int)Math.Floor(value.TotalHours) <= 0)
                return $"{value.Minutes:D02}:{value.Seconds:D02}";

            return $"{(int)Math.Floor(value.TotalHours):D02}:{value.Minutes:D02}:{value.Seconds:D02}";
        }

        /// <summary>
        /// CsvHelper の MissingFieldException の英語メッセージを日本語に変換して返します。
        /// </summary>
        /// <param name="exception">例外オブジェクト。</param>
        /// <returns>日本語に変換されたメッセージ。対応しないメッセージの場合は exception.Message の文字列。</returns>
        public static string TranslateMessage(this CsvHelper.MissingFieldException exception)
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            // The three CsvHelper message shapes are tried in order and the first match wins, so
            // "Field with name 'Email' does not exist." becomes "'Email' 列が見つかりません。"; any other
            // message passes through unchanged.
            var m = Regex.Match(
                exception.Message,
                @"Field with name '(?<name>.*?)' does not exist",
                RegexOptions.IgnoreCase);

            if (m.Success)
                return "'" + m.Groups["name"].Value + "' 列が見つかりません。";

            m = Regex.Match(
                exception.Message,
                @"Field at index '(?<index>.*?)' does not exist.",
                RegexOptions.IgnoreCase);

            if (m.Success)
                return "インデックス " + m.Groups["index"].Value + " の列が見つかりません。";

            m = Regex.Match(
                exception.Message,
                @"Field containing names '(?<names>.*?)' at field index '(?<index>.*?)' does not exist.",
                RegexOptions.IgnoreCase);

            if (m.Success)
                return m.Groups["names"].Value + " (インデックス " + m.Groups["index"].Value + ") の列が見つかりません。";

            return exception.Message;
        }

        /// <summary>
        /// HttpContent にヘッダーを追加します。
        /// </summary>
        /// <typeparam name="T">HttpContent を派生するコンテンツ型。</typeparam>
        /// <param name="content">対象のコンテンツ。</param>
        /// <param name="name">ヘッダー名。</param>
        /// <param name="value">ヘッダー値。</param>
        /// <returns>元の HttpContent オブジェクト。</returns>
        public static T WithHeader<T>(this T content, string name, string value) where T : HttpContent
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));

            // HttpContentHeaders.Add validates the name and value and throws when it rejects them;
            // the same instance is returned so calls can be chained onto a new content object.
            content.Headers.Add(name, value);
            return content;
        }

        /// <summary>
        /// ResponseJob のメッセージからエラー情報を取り出します。
        /// </summary>
        /// <param name="res">レスポンス結果が格納された インスタンス。</param>
        /// <param name="error">利用できるエラー情報。</param>
        /// <returns>JSON のデシリアライズが成功した場合は true、失敗した場合は false。</returns>
        public static bool TryGetErrorMessage(this ResponseJob res, out TormetoErrorResponse error)
        {
            if (res == null)
                throw new ArgumentNullException(nameof(res));

            try
            {
                // Any exception from DeserializeObject, such as for malformed JSON, is reported as
                // false, and input that deserialises to null also gives false; error is non-null
                // only when true is returned.
                error = JsonConvert.DeserializeObject<TormetoErrorResponse>(res.message);
                return error != null;
            }
            catch (Exception)
            {
                error = null;
                return false;
            }
        }
    }
}
