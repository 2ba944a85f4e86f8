/*
 * Per-machine settings kept as JSON in the common application data folder, shared by every Windows
 * user of the machine. Load falls back to default values when the file is missing, unreadable or
 * blank; Save creates the folder and overwrites the whole file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace EDocConvert
{
    class UserSettings
    {
        /// <summary>
        /// ログインユーザーごとの前回選択 APP-ID
        /// </summary>
        public Dictionary<string, string> LastLogOnUserId = new Dictionary<string, string>();

        public string LastSelectAppId { get; set; }
        public string LastSelectAppAlias { get; set; }
        public string RewriteUrlSourceFileName { get; set; }

        public static string FileName { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"TORMETO\EDocConvert\user.json");

        public static UserSettings Load()
        {
            var text = string.Empty;
            if (File.Exists(FileName))
            {
                try { text = File.ReadAllText(FileName); }
                catch (Exception) { }
            }
            return JsonConvert.DeserializeObject<UserSettings>(!string.IsNullOrWhiteSpace(text) ? text : "{}");
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            File.WriteAllText(FileName, JsonConvert.SerializeObject(this));
        }
    }
}
