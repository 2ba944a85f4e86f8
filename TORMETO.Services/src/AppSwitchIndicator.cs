/*
 * Records which contract-user switch folder an application points at, by keeping a copy of that
 * folder's config file in a per-application folder under the common application data directory.
 * IndicateTo copies a source's config in and Reset deletes it; each returns a new indicator for
 * the same AppId. Match compares this folder's Guid with a source's Guid.
 */
using System;
using System.IO;
using TORMETO.BaseFramework;

namespace TORMETO.Services
{
    public class AppSwitchIndicator : SwitchableSource
    {
        public string AppId { get; }

        /// <summary>
        /// Resolves the app's folder under the common application data directory; a null or empty
        /// id is rejected before the base constructor runs.
        /// </summary>
        static string MakeAppDataPath(string appId)
        {
            if (string.IsNullOrEmpty(appId))
            {
                throw new ArgumentNullException("appId");
            }
            return Tool.GetCustomAppDataPath(appId, Environment.SpecialFolder.CommonApplicationData);
        }

        public AppSwitchIndicator(string appId)
            : base(MakeAppDataPath(appId))
        {
            AppId = appId;
        }

        /// <summary>
        /// Always reports false, and trying to set it throws, so this object can never become the
        /// default source.
        /// </summary>
        public override bool IsDefault
        {
            get { return false; }
            internal set
            {
                throw new InvalidOperationException("AppSwitchIndicator オブジェクトを主たる契約ユーザー設定にすることは想定していません。");
            }
        }

        /// <summary>
        /// Throws when the source has no valid configuration. Otherwise it returns true only when
        /// this indicator's Guid is non-empty and equal to the source's Guid, so an indicator with
        /// an empty Guid matches nothing.
        /// </summary>
        public bool Match(SwitchableSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (source.Validate() == false)
            {
                throw new InvalidOperationException("契約ユーザーの切り替え設定フォルダ '" + source.Directory + "' には有効な設定ファイルがありません。");
            }
            if (this.Guid == Guid.Empty)
            {
                return false;
            }
            return (this.Guid == source.Guid);
        }

        public AppSwitchIndicator IndicateTo(SwitchableSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (source.Validate() == false)
            {
                throw new InvalidOperationException("契約ユーザーの切り替え設定フォルダ '" + source.Directory + "' には有効な設定ファイルがありません。");
            }
            // Overwrites this folder's config file with the source's copy, then returns a new
            // indicator for the same AppId that is constructed after the copy.
            var sourcePath = Path.Combine(source.Directory, ConfigName);
            var destPath = Path.Combine(Directory, ConfigName);
            Tool.ActionWithAggregatedException(() => File.Copy(sourcePath, destPath, true));
            return new AppSwitchIndicator(AppId);
        }

        public AppSwitchIndicator Reset()
        {
            var configPath = Path.Combine(Directory, ConfigName);
            Tool.ActionWithAggregatedException(() =>
            {
                var file = new FileInfo(configPath);
                if (file.Exists)
                {
                    // The read-only flag is cleared first because deleting a read-only file fails.
                    // A missing file is left alone, and a new indicator is returned either way.
                    file.Attributes = file.Attributes & ~FileAttributes.ReadOnly;
                    file.Delete();
                }
            });
            return new AppSwitchIndicator(AppId);
        }

    }
}
