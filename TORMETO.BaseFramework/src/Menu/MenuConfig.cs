/*
 * Holds the icon path for MenuConfig and loads the icon as a disposable wrapper. GetAppIcon opens
 * the file again on each call, and the caller owns the AppIcon it returns and must dispose it.
 */
using System;
using System.Drawing;

namespace TORMETO.BaseFramework.Menu
{
    /// <summary>
    /// メニュー構成（<c>TORMETO.Menu.config</c>）のアプリケーション情報です。
    /// </summary>
    public partial class MenuConfig
    {
        /// <summary>
        /// アプリケーションのアイコン ファイル（.ico）のパスを取得または設定します。
        /// </summary>
        public string Graphics { get; set; }

        /// <summary>
        /// アプリケーションのアイコンを読み込みます。
        /// </summary>
        public AppIcon GetAppIcon() => new AppIcon(new Icon(Graphics));

        /// <summary>
        /// 読み込んだアプリケーションのアイコンです。
        /// </summary>
        public sealed class AppIcon : IDisposable
        {
            private readonly Icon m_Icon;

            internal AppIcon(Icon icon)
            {
                // The wrapper takes ownership of the loaded icon and releases it in Dispose; code
                // that needs the icon after disposal uses the clone returned by the Icon property.
                m_Icon = icon;
            }

            /// <summary>
            /// フォームなどに渡すアイコンの複製を取得します（このオブジェクトの破棄後も使えます）。
            /// </summary>
            public Icon Icon => (Icon)m_Icon.Clone();

            /// <summary>
            /// 読み込んだアイコンを破棄します。
            /// </summary>
            public void Dispose() => m_Icon.Dispose();
        }
    }
}
