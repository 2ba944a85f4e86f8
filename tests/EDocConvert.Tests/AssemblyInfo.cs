using Xunit;

// テストクラスを並行させない。テストはプロセスで共有する状態（静的な状態、環境変数 XDG_CONFIG_HOME、実行フォルダーの設定ファイル、
// レジストリ）を使い、Mono では System.Web の型の初期化と構成の読み込みが別々のスレッドで同時に始まるとデッドロックする
// （HttpUtility の初回使用と SOAP プロキシの初回生成）。
[assembly: CollectionBehavior( DisableTestParallelization = true )]
