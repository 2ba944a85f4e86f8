/*
 * Loads the data for a wizard page that maps area users to TORMETO Hub users. When the page loads,
 * it reads folders and access lists from the selected data area's SQL Server database and rebuilds
 * the folder tree with its previous check states. It then stages the folder IDs in temporary
 * tables, which are used to find the documents, users and groups the import touches. The results
 * go into the shared ImportFilesContext collections, together with Hub users and groups fetched
 * from the client. Auto mapping assigns each area user the first Hub user whose names match, and
 * Next only proceeds once every user is mapped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Dapper;
using EDocConvert.Models;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Ookii.Dialogs.Wpf;
using TORMETO.Hub.EDoc.Models;

namespace EDocConvert.ImportFiles
{
    /// <summary>
    /// ユーザーマッピング ページの ViewModel です。
    /// </summary>
    public class UsersMappingViewModel : PageViewModelBase
    {
        /// <summary>
        /// Backing field for IsBusy; true while RefreshItemsSourceAsync is loading, which disables
        /// every command.
        /// </summary>
        private bool m_IsBusy;

        public UsersMappingViewModel(Page page)
          : base(page)
        {
            this.AutoMappingCommand = new RelayCommand<string>(ExecuteAutoMapping, _ => !this.IsBusy, false);
            this.NextCommand = new RelayCommand(ExecuteNext, () => !this.IsBusy, false);
            this.BackCommand = new RelayCommand(ExecuteBack, () => !this.IsBusy, false);
            this.CancelCommand = new RelayCommand(ExecuteCancel, () => !this.IsBusy, false);
        }

        public bool IsBusy
        {
            get { return m_IsBusy; }
            set
            {
                // Set returns true only on an actual change, so the cursor and command states
                // refresh only on transitions. Raising CanExecuteChanged is required because each
                // command's predicate reads IsBusy, and the buttons would otherwise keep a stale
                // enabled state.
                if (this.Set(ref m_IsBusy, value, false, nameof(IsBusy)))
                {
                    this.Page.Cursor = (value ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow);
                    this.AutoMappingCommand.RaiseCanExecuteChanged();
                    this.NextCommand.RaiseCanExecuteChanged();
                    this.BackCommand.RaiseCanExecuteChanged();
                    this.CancelCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Both collections live in the ImportFilesContext singleton, so mappings survive
        /// navigating away and back; that is also why RefreshItemsSourceAsync skips reloading when
        /// ItemsSource is not empty.
        /// </summary>
        public ObservableCollection<UserMapViewModel> ItemsSource
        {
            get { return ImportFilesContext.Instance.UserMaps; }
        }

        public ObservableCollection<ResponseUser> HubUsers
        {
            get { return ImportFilesContext.Instance.HubUsers; }
        }

        public RelayCommand<string> AutoMappingCommand { get; }

        /// <summary>
        /// The parameter must name a UserMappingType member (case-sensitive); text that does not
        /// parse returns without showing a prompt.
        /// </summary>
        private void ExecuteAutoMapping(string parameter)
        {
            UserMappingType mappingType;
            if (!Enum.TryParse(parameter, out mappingType))
            {
                return;
            }

            string message;
            switch (mappingType)
            {
            case UserMappingType.login_name:
                message = "領域ユーザーIDに類似するログイン名の TORMETO Hub ユーザーを自動的に割り当てます。\nよろしいですか？";
                break;
            case UserMappingType.preferred_username:
                message = "領域ユーザー名に類似する表示名の TORMETO Hub ユーザーを自動的に割り当てます。\nよろしいですか？";
                break;
            case UserMappingType.family_given_name:
                message = "領域ユーザー名に類似する姓・名の TORMETO Hub ユーザーを自動的に割り当てます。\nよろしいですか？";
                break;
            default:
                throw new NotSupportedException();
            }
            using (var dialog = new TaskDialogWrapper(message, "ユーザーの自動割り当て", new[] { new TaskDialogButton(ButtonType.Yes), new TaskDialogButton(ButtonType.No) }))
            {
                // Index 0 is the Yes button, the first in the array; any other result, including
                // closing the dialog, leaves the mappings untouched.
                if (dialog.ShowDialogAsIndex(this.Window) != 0)
                {
                    return;
                }
                // Every mapping is overwritten, including manual choices; a user with no match
                // gets null, which ExecuteNext then refuses.
                foreach (var vm in this.ItemsSource)
                {
                    vm.HubUser = FindMatchHubUser(vm, mappingType);
                }
            }
        }

        public RelayCommand NextCommand { get; }

        private void ExecuteNext()
        {
            // 領域ユーザーに TORMETO Hub ユーザーを割り当てていない場合は続行しない
            if (ImportFilesContext.Instance.UserMaps.Any(map => map.HubUser == null))
            {
                this.ShowInfomationMessageBox("すべての領域ユーザーに TORMETO Hub ユーザーを割り当ててください。");
                return;
            }

            var page = new GroupsMappingPage();
            this.Page.NavigationService.Navigate(page);
        }

        public RelayCommand BackCommand { get; }

        private void ExecuteBack()
        {
            // ClearAllBindings runs after GoBack and detaches this page's bindings from the view
            // model.
            this.Page.NavigationService.GoBack();
            System.Windows.Data.BindingOperations.ClearAllBindings(this.Page);
        }

        public RelayCommand CancelCommand { get; }

        private void ExecuteCancel()
        {
            // Closing is left to whichever recipient is registered on the default Messenger for
            // string messages.
            Messenger.Default.Send("close");
        }

        /// <summary>
        /// The returned task is discarded, but every failure is caught inside
        /// RefreshItemsSourceAsync, so no exception escapes unobserved.
        /// </summary>
        public void OnLoaded(object sender, EventArgs e)
        {
            // NOTE 非同期メソッドであり、使われることがない Task を返します。
            this.RefreshItemsSourceAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// DataGrid.ItemsSource を更新します。
        /// </summary>
        private async Task RefreshItemsSourceAsync()
        {
            Logger logger = Logger.GetImportFilesLogger();
            try
            {
                // ユーザー名、ユーザーグループを取得、DataGrid.ItemsSource に設定
                if (this.ItemsSource.Any()) return;
                // Set before any query; both the success path and the catch block reset it.
                this.IsBusy = true;
                var context = ImportFilesContext.Instance;
                var query = string.Empty;
                // The connection is kept open on the context because SQL Server temporary tables
                // such as #FolderId and #ImportDocument belong to this session, so every query
                // that reads them must use this same connection.
                var connection = context.Connection = new SqlConnection(context.GetConnectionString(context.SelectedDataArea.Name, true));
                connection.Open();

                // フォルダー
                query =
@"
SELECT Folder.Id, Folder.ParentId, Folder.Name, TrashEntry.OriginalName, Folder.FullPath, Folder.Trashed
FROM Folder
LEFT OUTER JOIN TrashEntry ON TrashEntry.FolderOrDocumentType = 0 AND TrashEntry.FolderOrDocumentId = Folder.Id
ORDER BY Trashed, FullPath;";
                // Live folders sort before trashed ones, then by path.
                var xFolders = await connection.QueryAsync<EDocXFolderTr>(query);

                // フォルダーアクセス権
                query =
@"
SELECT Acl.Id, Acl.FolderId, Acl.UserOrGroupType, Acl.UserOrGroupId, ISNULL(AreaUser.NameCache, UserGroup.Name) AS Name, Level FROM Acl
LEFT OUTER JOIN UserGroup ON Acl.UserOrGroupType = 0 AND Acl.UserOrGroupId = UserGroup.Id
LEFT OUTER JOIN Common_App_AreaUser AS AreaUser ON Acl.UserOrGroupType = 1 AND Acl.UserOrGroupId = AreaUser.Id
ORDER BY FolderId;";
                // Name comes from the area user cache when UserOrGroupType is 1 and from the group
                // name when it is 0.
                var acls = await connection.QueryAsync<EDocXAcl>(query);

                // フォルダー、アクセス権構造の構築
                EDocXFolderTree.BuildFolderTrTree(xFolders, acls);

                // アクセス権ツリーの状態を復元
                var checkMap = context.XFolders.Flatten(f => f.Children).ToDictionary(f => f.Model.Id, f => f.IsChecked);
                // checkMap holds the check states from the previous tree, keyed by folder Id; the
                // state of folder Id 2 is read as isRootChecked.
                var isRootChecked = checkMap.TryGetValue(2, out var isChecked) ? isChecked : false;
                foreach (var folderTr in xFolders)
                {
                    // Folders missing from the previous tree start unchecked. For example, with
                    // previous states {2: true, 7: false}, folder 7 stays false, and a trashed
                    // folder 9 that is not in the map becomes false, then true because
                    // isRootChecked is true.
                    folderTr.IsChecked = checkMap.TryGetValue(folderTr.Id, out isChecked) ? isChecked : false;
                    if (folderTr.Trashed && isRootChecked == true)
                    {
                        folderTr.IsChecked = true;
                    }
                }

                context.XFoldersAll.Clear();
                context.XFoldersAll.AddRange(xFolders);

                await connection.ExecuteAsync("CREATE TABLE #FolderId (Id INT NOT NULL, IsChecked BIT NULL);");
                // Copies each folder's Id and IsChecked into #FolderId; this must happen before
                // the next batch, which filters on that table.
                await connection.BulkInsertAsync(xFolders, "#FolderId", new[] { "Id", "IsChecked" }, (row, f) =>
                {
                    row["Id"] = f.Id;
                    row["IsChecked"] = f.IsChecked;
                });

                // インポート対象ファイル
                query =
@"
-- インポート対象 Document を一時テーブル #ImportDocument に格納
SELECT Doc.Id, Doc.FolderId, Doc.Name, TrashEntry.OriginalName, Folder.FullPath + Doc.Name AS FullPath, Doc.DocTypeId, Doc.LastVersion, Doc.CreationUserId, Doc.CreationTime, Doc.LastModifyUserId, Doc.LastModifyTime, Doc.Trashed, Doc.Comment
INTO #ImportDocument
FROM Document Doc
INNER JOIN Folder ON Doc.FolderId = Folder.Id
LEFT OUTER JOIN TrashEntry ON FolderOrDocumentType = 1 AND FolderOrDocumentId = Doc.Id
WHERE FolderId IN (SELECT Id FROM #FolderId WHERE IsChecked = 1)
ORDER BY Trashed, FullPath;

-- インポート対象フォルダ、ドキュメント、コンテントリンクで使用している領域ユーザー情報を一時テーブル #UserId に格納。
SELECT UserId AS Id INTO #UserId FROM
(
	SELECT UserOrGroupId AS UserId FROM Acl WHERE FolderId IN (SELECT Id FROM #FolderId WHERE IsChecked = 1 OR IsChecked IS NULL) AND UserOrGroupType = 1 -- UserOrGroupType.User
	UNION
	SELECT CreationUserId AS UserId FROM #ImportDocument
	UNION
	SELECT LastModifyUserId AS UserId FROM #ImportDocument
	UNION
	SELECT CreationUserId AS UserId FROM ContentLink WHERE DocumentId IN (SELECT Id FROM #ImportDocument)
) AS UNITED;

-- インポート対象フォルダで使用しているユーザーグループ情報を一時テーブル #GroupId に格納。
SELECT DISTINCT UserOrGroupId AS Id INTO #GroupId
FROM Acl
WHERE FolderId IN (SELECT Id FROM #FolderId WHERE IsChecked = 1 OR IsChecked IS NULL) AND UserOrGroupType = 0; -- UserOrGroupType.Group
";
                // Creates #ImportDocument, #UserId and #GroupId in one batch. Documents come only
                // from folders with IsChecked = 1, while ACL users and groups also come from
                // folders whose state is null. UNION drops duplicates, so a user who both created
                // and modified a document appears once.
                await connection.ExecuteAsync(query);

                context.ImportFolderCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM #FolderId WHERE IsChecked = 1;");
                // Only content links whose ContentState is not 0 are counted.
                context.ImportContentCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ContentLink WHERE DocumentId IN (SELECT Id FROM #ImportDocument) AND ContentState <> 0;");

                // ユーザー情報
                query =
@"SELECT * FROM Common_App_AreaUser WHERE Id IN (SELECT Id FROM #UserId) ORDER BY UserId, NameCache;";
                var users = await connection.QueryAsync<EDocXAreaUser>(query);

                // The mapping list is rebuilt from scratch, which is safe only because this point
                // is reached when ItemsSource was empty.
                context.UserMaps.Clear();
                context.UserMaps.AddRange(users.Select(user => new UserMapViewModel(user)));

                // ユーザー グループ情報
                query =
@"SELECT * FROM UserGroup WHERE Id IN (SELECT Id FROM #GroupId) ORDER BY GroupId;";
                var userGroups = await connection.QueryAsync<EDocXUserGroup>(query);

                context.GroupMaps.Clear();
                context.GroupMaps.AddRange(userGroups.Select(g => new GroupMapViewModel(g)));

                // TORMETOHub のユーザー情報を取得
                var client = context.ConvertClient;
                client.HubClient.ResetAuthorizeCanceled();
                // The default token means the Hub requests cannot be cancelled from here.
                var hubUsers = await client.GetUsersAsync(default(CancellationToken), true);
                var hubGroups = await client.GetHubGroupsAsync(default(CancellationToken), true);
                context.HubUsers.Clear();
                context.HubGroups.Clear();
                // This order matters: FindMatchHubUser returns the first matching user, so when
                // several match, the one earliest by preferred_username and then email wins.
                context.HubUsers.AddRange(hubUsers.OrderBy(user => user.preferred_username).ThenBy(user => user.email));
                context.HubGroups.AddRange(hubGroups.OrderBy(g => g.name));

                this.IsBusy = false;
            }
            catch (Exception ex)
            {
                // On any failure the error is logged and shown, and the page navigates back;
                // collections filled before the failure keep their contents.
                this.IsBusy = false;
                logger.Error(ex);
                this.ShowErrorMessageBox("ユーザーの一覧が取得できませんでした。\n\n" + ex.Message);
                this.Page.NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Scans HubUsers in their sorted order. GetMatchNames chooses the pair of names to compare
        /// for the mode, and NameMatcher decides whether they match. Returns the first match, or
        /// null when none matches.
        /// </summary>
        private ResponseUser FindMatchHubUser(UserMapViewModel item, UserMappingType mappingType)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            foreach (var user in this.HubUsers)
            {
                item.GetMatchNames(user, mappingType, out var inputName, out var targetName);
                if (NameMatcher.IsMatch(inputName, targetName))
                {
                    return user;
                }
            }
            return null;
        }
    }
}
